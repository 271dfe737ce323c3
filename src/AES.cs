/*
 * Keeps one static key, set by SetKey, and uses it for two transforms. Decrypt runs AES in ECB
 * mode without padding, and XOR_bytes mixes data in place with a repeating key. SetKey must run
 * before Decrypt, which reads the shared field.
 */
using System.Security.Cryptography;

namespace PG_411_Configurator
{
    /// <summary>
    /// Шифрование файла прошивки
    /// </summary>
    public static class AES
    {
        public enum KeyLengthType
        {
            _128
        }

        static byte[] key;

        public static void SetKey(byte[] key, KeyLengthType length)
        {
            AES.key = key;
        }

        /// <summary>
        /// Расшифровка одного блока AES-128 (ECB, без дополнения)
        /// </summary>
        public static byte[] Decrypt(byte[] block)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    // With no padding, the input must be a whole number of 16-byte blocks.
                    return decryptor.TransformFinalBlock(block, 0, block.Length);
                }
            }
        }

        /// <summary>
        /// XOR данных с ключом, ключ повторяется
        /// </summary>
        public static void XOR_bytes(ref byte[] data, ref byte[] key)
        {
            for (int i = 0; i < data.Length; i++)
            {
                // The key index wraps: with a 4-byte key, data byte 5 uses key byte 1.
                data[i] ^= key[i % key.Length];
            }
        }
    }
}
