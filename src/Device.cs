using System;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace PG_411_Configurator
{
    /// <summary>
    /// Связь с загрузчиком прибора
    /// </summary>
    public static class Device
    {
        public enum OperationResult
        {
            Fail,
            Done,
            Cancelled
        }

        public static ComPort port = new ComPort();

        /// <summary>
        /// Отправка команды
        /// </summary>
        public static void SendCmd(string cmd)
        {
            byte[] data = Encoding.ASCII.GetBytes(cmd);
            port.Transmit(data, data.Length);
        }

        /// <summary>
        /// Отправка команды с ожиданием ответа
        /// </summary>
        /// <returns>Done, если ответ содержит DONE или OK</returns>
        public static OperationResult SendCmd(string cmd, int timeout)
        {
            SendCmd(cmd);
            if (!port.WaitRX(timeout)) return OperationResult.Fail;
            port.ReadPort();
            if (port.Buffer_str.Contains("DONE") || port.Buffer_str.Contains("OK")) return OperationResult.Done;
            return OperationResult.Fail;
        }

        /// <summary>
        /// Последовательный порт загрузчика
        /// </summary>
        public class ComPort
        {
            public SerialPort Port = new SerialPort();
            public byte[] Buffer = new byte[0];
            public string Buffer_str = "";

            public void OpenPort(string name, int baudRate, Parity parity, int dataBits, StopBits stopBits)
            {
                Port.PortName = name;
                Port.BaudRate = baudRate;
                Port.Parity = parity;
                Port.DataBits = dataBits;
                Port.StopBits = stopBits;
                Port.Open();
            }

            public void ClosePort()
            {
                if (Port.IsOpen) Port.Close();
            }

            public void Transmit(byte[] data, int size)
            {
                Port.Write(data, 0, size);
            }

            /// <summary>
            /// Ожидание ответа
            /// </summary>
            /// <returns>true, если за ms пришли байты</returns>
            public bool WaitRX(int ms)
            {
                DateTime end = DateTime.Now.AddMilliseconds(ms);
                while (Port.BytesToRead == 0)
                {
                    if (DateTime.Now > end) return false;
                    Thread.Sleep(5);
                }
                // Lets the rest of the reply arrive before it is read.
                Thread.Sleep(20);
                return true;
            }

            /// <summary>
            /// Чтение принятых байт
            /// </summary>
            public void ReadPort()
            {
                Buffer = new byte[Port.BytesToRead];
                Port.Read(Buffer, 0, Buffer.Length);
                Buffer_str = Encoding.ASCII.GetString(Buffer);
            }
        }
    }
}
