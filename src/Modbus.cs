using System;
using System.IO.Ports;

namespace PG_411_Configurator
{
    /// <summary>
    /// Modbus RTU мастер на последовательном порту
    /// </summary>
    public class Modbus
    {
        SerialPort serialPort = new SerialPort();

        /// <summary>
        /// Requests sent and valid replies received; the footer shows Er = tx - rx.
        /// </summary>
        public int tx = 0;
        public int rx = 0;
        /// <summary>
        /// Text of the last outcome, appended to the callers' error messages.
        /// </summary>
        public string modbusStatus = "";

        /// <summary>
        /// Открытие порта
        /// </summary>
        /// <returns>Результат открытия порта</returns>
        public bool Open(string portName, int baudRate, int dataBits, Parity parity, StopBits stopBits, bool dtrRts)
        {
            try
            {
                if (serialPort.IsOpen) serialPort.Close();
                serialPort.PortName = portName;
                serialPort.BaudRate = baudRate;
                serialPort.DataBits = dataBits;
                serialPort.Parity = parity;
                serialPort.StopBits = stopBits;
                serialPort.DtrEnable = dtrRts;
                serialPort.RtsEnable = dtrRts;
                // The reply must start within about half a second.
                serialPort.ReadTimeout = 500;
                serialPort.WriteTimeout = 500;
                serialPort.Open();
                modbusStatus = "Порт " + portName + " открыт";
                return true;
            }
            catch (Exception ex)
            {
                modbusStatus = "Не удалось открыть порт " + portName + ": " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Закрытие порта
        /// </summary>
        public void Close()
        {
            if (serialPort.IsOpen) serialPort.Close();
        }

        /// <summary>
        /// Чтение регистров хранения (функция 3), значения со знаком
        /// </summary>
        public bool SendFc3(byte address, ushort start, ushort registers, ref short[] values)
        {
            ushort[] words = new ushort[registers];
            if (!SendFc3Ushort(address, start, registers, ref words)) return false;
            if (values.Length < registers) values = new short[registers];
            for (int i = 0; i < registers; i++)
            {
                values[i] = (short)words[i];
            }
            return true;
        }

        /// <summary>
        /// Чтение регистров хранения (функция 3)
        /// </summary>
        public bool SendFc3Ushort(byte address, ushort start, ushort registers, ref ushort[] values)
        {
            byte[] request = { address, 3, (byte)(start >> 8), (byte)start, (byte)(registers >> 8), (byte)registers, 0, 0 };
            byte[] reply = Transfer(request, 5 + 2 * registers);
            if (reply == null) return false;
            // The buffer is shared and may have been shrunk by an earlier write.
            if (values.Length < registers) values = new ushort[registers];
            for (int i = 0; i < registers; i++)
            {
                values[i] = (ushort)(reply[3 + 2 * i] << 8 | reply[4 + 2 * i]);
            }
            return true;
        }

        /// <summary>
        /// Запись одного регистра (функция 6)
        /// </summary>
        public bool SendFc6(byte address, ushort register, ushort value)
        {
            byte[] request = { address, 6, (byte)(register >> 8), (byte)register, (byte)(value >> 8), (byte)value, 0, 0 };
            return Transfer(request, 8) != null;
        }

        /// <summary>
        /// Запись нескольких регистров (функция 16)
        /// </summary>
        public bool SendFc16Ushort(byte address, ushort start, ushort registers, ushort[] values)
        {
            byte[] request = new byte[9 + 2 * registers];
            request[0] = address;
            request[1] = 16;
            request[2] = (byte)(start >> 8);
            request[3] = (byte)start;
            request[4] = (byte)(registers >> 8);
            request[5] = (byte)registers;
            request[6] = (byte)(2 * registers);
            for (int i = 0; i < registers; i++)
            {
                request[7 + 2 * i] = (byte)(values[i] >> 8);
                request[8 + 2 * i] = (byte)values[i];
            }
            return Transfer(request, 8) != null;
        }

        /// <summary>
        /// Отправка запроса и прием ответа
        /// </summary>
        /// <param name="request">Запрос, два последних байта под CRC</param>
        /// <param name="replyLength">Длина нормального ответа с CRC</param>
        /// <returns>Ответ или null</returns>
        byte[] Transfer(byte[] request, int replyLength)
        {
            if (!serialPort.IsOpen)
            {
                modbusStatus = "Порт закрыт";
                return null;
            }
            ushort crc = CRC16(request, request.Length - 2);
            request[request.Length - 2] = (byte)crc;
            request[request.Length - 1] = (byte)(crc >> 8);
            try
            {
                // Stale bytes, such as a late reply to an earlier request, are dropped.
                serialPort.DiscardInBuffer();
                serialPort.Write(request, 0, request.Length);
                tx++;
                byte[] reply = new byte[replyLength];
                Read(reply, 0, 2);
                // An exception reply is address, function | 0x80, code and CRC.
                int length = (reply[1] & 0x80) != 0 ? 5 : replyLength;
                Read(reply, 2, length - 2);
                if (CRC16(reply, length - 2) != (reply[length - 2] | reply[length - 1] << 8))
                {
                    modbusStatus = "Ошибка CRC в ответе";
                    return null;
                }
                if (reply[0] != request[0] || (reply[1] & 0x7F) != request[1])
                {
                    modbusStatus = "Ответ не на этот запрос";
                    return null;
                }
                if ((reply[1] & 0x80) != 0)
                {
                    modbusStatus = "Прибор ответил исключением " + reply[2];
                    return null;
                }
                rx++;
                modbusStatus = "Успешно";
                return reply;
            }
            catch (TimeoutException)
            {
                modbusStatus = "Прибор не отвечает";
                return null;
            }
            catch (Exception ex)
            {
                modbusStatus = "Ошибка порта: " + ex.Message;
                return null;
            }
        }

        void Read(byte[] buffer, int offset, int count)
        {
            // Each Read waits up to ReadTimeout for more bytes and throws TimeoutException after.
            while (count > 0)
            {
                int read = serialPort.Read(buffer, offset, count);
                offset += read;
                count -= read;
            }
        }

        /// <summary>
        /// CRC-16 Modbus: полином 0xA001, начальное значение 0xFFFF
        /// </summary>
        static ushort CRC16(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                {
                    if ((crc & 1) != 0) crc = (ushort)((crc >> 1) ^ 0xA001);
                    else crc >>= 1;
                }
            }
            return crc;
        }
    }
}
