// Stand-in for the gas detector, a device these machines lack. It opens a serial port path and
// answers on a background thread as the device does: a Modbus RTU slave over a table of holding
// registers, register 0x07 read as status bits and written as commands, and after the Archive
// command the raw archive protocol that starts with 0x23. Every answer is computed from the table,
// the archive records and the request.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace GasDetector
{
    public class Detector : IDisposable
    {
        const ushort StatusRegister = 0x07;
        const ushort ArchiveCommand = 8995;

        /// <summary>
        /// Holding registers 0x00..0x7F; a register outside them gets exception 2.
        /// </summary>
        public ushort[] Registers = new ushort[0x80];
        /// <summary>
        /// What reading register 0x07 gives.
        /// </summary>
        public ushort Status;
        /// <summary>
        /// Values written to register 0x07, in order.
        /// </summary>
        public List<ushort> Commands = new List<ushort>();
        /// <summary>
        /// 16-byte archive records: bytes 1..3 ID, 4..7 date in seconds since 1970, little-endian.
        /// The last ones, as many as registers 0x30/0x31 count, are the unread ones.
        /// </summary>
        public List<byte[]> Records = new List<byte[]>();
        public byte Address = 1;
        /// <summary>
        /// Test faults: replies with a broken CRC, or no replies at all.
        /// </summary>
        public bool BadCrc;
        public bool Silent;

        readonly SerialPort port;
        readonly Thread thread;
        volatile bool running = true;
        bool archiveMode;

        public Detector(string portName)
        {
            port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);
            // A frame ends when the line stays quiet this long.
            port.ReadTimeout = 20;
            port.Open();
            thread = new Thread(Run) { IsBackground = true };
            thread.Start();
        }

        public void Dispose()
        {
            running = false;
            thread.Join();
            port.Close();
        }

        void Run()
        {
            List<byte> frame = new List<byte>();
            while (running)
            {
                try
                {
                    frame.Add((byte)port.ReadByte());
                }
                catch (TimeoutException)
                {
                    if (frame.Count > 0) Answer(frame.ToArray());
                    frame.Clear();
                }
            }
        }

        void Answer(byte[] request)
        {
            if (Silent) return;
            if (archiveMode && request[0] == 0x23)
            {
                AnswerArchive(request);
                return;
            }
            if (request.Length < 4 || Crc(request, request.Length - 2) != (request[request.Length - 2] | request[request.Length - 1] << 8)) return;
            if (request[0] != Address && request[0] != 0xFF) return;
            int start = request[2] << 8 | request[3];
            int count = request[4] << 8 | request[5];
            switch (request[1])
            {
                case 3:
                    if (start + count > Registers.Length)
                    {
                        Send(request[0], 0x83, 2);
                        return;
                    }
                    List<byte> reply = new List<byte> { request[0], 3, (byte)(2 * count) };
                    for (int i = start; i < start + count; i++)
                    {
                        ushort value = i == StatusRegister ? Status : Registers[i];
                        reply.Add((byte)(value >> 8));
                        reply.Add((byte)value);
                    }
                    Send(reply.ToArray());
                    break;
                case 6:
                    if (start >= Registers.Length)
                    {
                        Send(request[0], 0x86, 2);
                        return;
                    }
                    Write(start, (ushort)count);
                    Send(request.Take(6).ToArray());
                    break;
                case 16:
                    if (start + count > Registers.Length)
                    {
                        Send(request[0], 0x90, 2);
                        return;
                    }
                    for (int i = 0; i < count; i++)
                    {
                        Write(start + i, (ushort)(request[7 + 2 * i] << 8 | request[8 + 2 * i]));
                    }
                    Send(request.Take(6).ToArray());
                    break;
                default:
                    Send(request[0], (byte)(request[1] | 0x80), 1);
                    break;
            }
        }

        void Write(int register, ushort value)
        {
            if (register != StatusRegister)
            {
                Registers[register] = value;
                return;
            }
            // Writing the status register is a command; the status bits stay as they are.
            Commands.Add(value);
            if (value == ArchiveCommand) archiveMode = true;
        }

        void AnswerArchive(byte[] request)
        {
            IEnumerable<byte[]> selected;
            switch (request[1])
            {
                case 0x41:
                    selected = Records;
                    break;
                case 0x43:
                    uint first = BitConverter.ToUInt32(request, 2);
                    uint count = BitConverter.ToUInt32(request, 6);
                    selected = Records.Where(r => Id(r) >= first && Id(r) < first + count);
                    break;
                case 0x44:
                    uint from = BitConverter.ToUInt32(request, 2);
                    uint to = BitConverter.ToUInt32(request, 6);
                    selected = Records.Where(r => BitConverter.ToUInt32(r, 4) >= from && BitConverter.ToUInt32(r, 4) <= to);
                    break;
                case 0x55:
                    int unread = Registers[0x30] << 16 | Registers[0x31];
                    selected = Records.Skip(Math.Max(0, Records.Count - unread)).ToList();
                    Registers[0x30] = 0;
                    Registers[0x31] = 0;
                    break;
                case 0x45:
                    archiveMode = false;
                    return;
                default:
                    return;
            }
            byte[] answer = selected.SelectMany(r => r).ToArray();
            port.Write(answer, 0, answer.Length);
        }

        static uint Id(byte[] record)
        {
            return (uint)(record[1] | record[2] << 8 | record[3] << 16);
        }

        void Send(params byte[] frame)
        {
            ushort crc = Crc(frame, frame.Length);
            if (BadCrc) crc ^= 0xFFFF;
            byte[] data = frame.Concat(new[] { (byte)crc, (byte)(crc >> 8) }).ToArray();
            port.Write(data, 0, data.Length);
        }

        static ushort Crc(byte[] data, int length)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? crc >> 1 ^ 0xA001 : crc >> 1;
                }
            }
            return (ushort)crc;
        }
    }
}
