/*
 * Uploads firmware over the serial port held by Device.port, from a WPF window. Connect opens the
 * port and asks whether the device is already in bootloader mode. A 200 ms timer then echoes
 * whatever the device sends into the output box. Writing stops that timer, reads the application
 * address, section size and packet size through GetInfo, and has CheckHexFile turn the chosen
 * Intel HEX file into WriteData frames with a CRC16. A BackgroundWorker sends the frames one by
 * one with retries, and PagesWrittenCounter lets Continue resume at the first frame the device has
 * not acknowledged.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Input;
using Microsoft.Win32;
using System.ComponentModel;
using System.Windows.Threading;
using System.Windows.Media.Effects;

namespace PG_411_Configurator
{
    /// <summary>
    /// Логика взаимодействия для Bootloader.xaml
    /// </summary>

    public partial class Bootloader
    {
        /// <summary>
        /// One write frame for the device. GetBytesFromStruct lays it out as WriteCmd, then Address
        /// (4 bytes), CountBytes (2 bytes), Data and CheckSum (2 bytes), with each number in
        /// BitConverter's machine byte order. CheckHexFile fills one entry per packet of HEX
        /// records.
        /// </summary>
        public struct DataStruct
        {
            public byte[] WriteCmd;
            public uint Address;
            public ushort CountBytes;
            public byte[] Data;
            public ushort CheckSum;
        };

        /// <summary>
        /// Fields of one decoded Intel HEX line: byte count, 16-bit in-record address, record type,
        /// data bytes and the trailing two's-complement checksum byte.
        /// </summary>
        public struct HexStrStruct
        {           
            public byte CountBytes;
            public ushort Address;
            public byte RecType;
            public byte[] Data;
            public byte CheckSum;       
        };


        
        OpenFileDialog ofd;
        MainWindow main;
        BackgroundWorker BgWorker_communication = new BackgroundWorker();
        /// <summary>
        /// Serial settings are copied from the main window in the constructor. portName is taken
        /// from the combo box on each Connect.
        /// </summary>
        public static string portName;
        public static int baudRate;
        public static int dataBits;
        public static Parity parity;
        public static StopBits stopBits;

        private DispatcherTimer timerCheckComPort = new DispatcherTimer();
        private readonly int column_width = 40;

        /// <summary>
        /// Index of the next frame to send. DoWork starts its loop here and raises it on each OK
        /// reply, so after a failed or cancelled run Continue resends from the first unacknowledged
        /// frame. It is reset to zero only after a successful run and at the start of a new write.
        /// </summary>
        int PagesWrittenCounter = 0;
        /// <summary>
        /// Packet size, section size and application address, all set by GetInfo. CheckHexFile
        /// rejects a zero packet or section size and uses these values to size and bound the
        /// frames, so GetInfo must succeed before it runs.
        /// </summary>
        uint packsize;
        uint sectsize;
        uint app_addr;
        /// <summary>
        /// Number of frames to send. It is set by CheckHexFile when it reaches the end-of-file
        /// record, and it is read by DoWork and the progress handler.
        /// </summary>
        int pages_count;
        string filepath;
        /// <summary>
        /// Whole text of the HEX file, read in btnWriteFlash_Click just before CheckHexFile parses
        /// it.
        /// </summary>
        string flash_data_str;
        string pages_counts_str;
        /// <summary>
        /// Firmware path recorded by Stop. Continue compares it with the file box and refuses to
        /// resume when they differ.
        /// </summary>
        string pathFirmware = "";

        /// <summary>
        /// Outcome set by DoWork on the worker thread. RunWorkerCompleted reads it after DoWork
        /// returns to choose what to report.
        /// </summary>
        WritingResult result = new WritingResult();
        enum WritingResult
        {
            OK,
            Failed,
            NoResponse,
            Cancelled
        }
        /// <summary>
        /// Ticks once a second during a write run, adding to SecondsCounter. The completion handler
        /// prints the total as minutes and seconds, then zeroes it.
        /// </summary>
        DispatcherTimer timerWritingFlash = new DispatcherTimer();
        int SecondsCounter = 0;

        /// <summary>
        /// Frames built by CheckHexFile. When the end-of-file record opens a new packet, the array
        /// holds one more entry than pages_count, and that entry's Data stays null.
        /// </summary>
        DataStruct[] WriteData = new DataStruct[0];

        /// <summary>
        /// Passed to AES.SetKey as a 128-bit key in the constructor, and to AES.XOR_bytes for each
        /// frame's data in CheckHexFile.
        /// </summary>
        byte[] key_bytes = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        private readonly string FAIL_str = "FAIL\r";
        private readonly string DONE_str = "DONE\r";
        private readonly string CANC_str = "CANCELLED\r";
        private readonly string BLOFF_str = "Bootloader mode is off\r";

        private readonly string cmd_make_flash_crc = "#MAKEFLASHCRC\r";
        private readonly string cmd_erase_flash = "#ERASEFLASH\r";
        private readonly string cmd_start_app = "#STARTAPP\r";
        private readonly string cmd_reset_mc = "#SYSRESET\r";
        private readonly string cmd_write = "#WRITE\r";
        private readonly string cmd_writx = "#WRITX\r";
        private readonly string cmd_info = "#INFO\r";
        private readonly string cmd_mode = "#BLMODE?\r";
        private readonly string cmd_bootlmode = "#BOOTLMODE\r";
        private readonly string response_crc_err = "CRC ERROR\r";
        private readonly string response_failed = "FAIL\r";
        
        /// <summary>
        /// Public and static, so it is reachable without an instance. DoWork treats any reply
        /// containing it as acceptance of a frame.
        /// </summary>
        public static string response_ok = "OK\r";

        /// <summary>
        /// Output colours: grey for host messages, black for device text, green for DONE, and red
        /// for FAIL and CANCELLED.
        /// </summary>
        private readonly Brush color_PC = new SolidColorBrush(Color.FromRgb(200, 200, 200));
        private readonly Brush color_MC = new SolidColorBrush(Color.FromRgb(0, 0, 0));
        private readonly Brush color_done = new SolidColorBrush(Color.FromRgb(0, 120, 0));
        private readonly Brush color_fail = new SolidColorBrush(Color.FromRgb(150, 0, 0));


        /// <summary>
        /// Takes the serial line settings from the main window, sets the AES key, starts in
        /// disconnected mode, wires the worker and both timers, and fills the port list. When the
        /// main window's action requests an update, it connects at once.
        /// </summary>
        public Bootloader(MainWindow mainWindow)
        {
            InitializeComponent();
            AppendText(richTextBoxOutput, "Output:\r", color_PC);

            main = mainWindow;

            baudRate = main.pg.baudrate;
            dataBits = main.pg.databits;
            parity = main.pg.parity;
            stopBits = main.pg.stopBits;

            // The key must be set before CheckHexFile runs, because that method decrypts records
            // with AES.Decrypt.
            AES.SetKey(key_bytes, AES.KeyLengthType._128);

            SwitchMode(0);
           
            BgWorker_communication.DoWork += BgWorker_communication_DoWork;
            BgWorker_communication.ProgressChanged += BgWorker_communication_ProgressChanged;
            BgWorker_communication.RunWorkerCompleted += BgWorker_communication_RunWorkerCompleted;
            // Both switches are required, or ReportProgress in DoWork and CancelAsync in
            // btnStop_Click would throw InvalidOperationException.
            BgWorker_communication.WorkerReportsProgress = true;
            BgWorker_communication.WorkerSupportsCancellation = true;

            // The 200 ms poll is stopped around direct request/reply exchanges, so its reads do
            // not take the reply that the exchange is waiting for.
            timerCheckComPort.Interval = TimeSpan.FromMilliseconds(200);
            timerCheckComPort.Tick += Timer_Tick;
            timerWritingFlash.Interval = TimeSpan.FromMilliseconds(1000);
            timerWritingFlash.Tick += TimerWriting_Tick;

            cBoxPorts.Items.Clear();
            foreach (string port in SerialPort.GetPortNames())
            {
                cBoxPorts.Items.Add(port);
            }

            // Copies the main window's selected index. The same port is selected only when both
            // lists hold the ports in the same order.
            if (main.cbPort.SelectedIndex != -1) cBoxPorts.SelectedIndex = main.cbPort.SelectedIndex;
            
            // With this action the port is opened and bootloader mode is queried without the user
            // pressing Connect.
            if (main.action == "UpdatePO") Connect();
        }

        private void AppendText(RichTextBox box, string text, Brush brush)
        {
            AppendText(box, text, brush, FontWeights.Normal);
        }
        /// <summary>
        /// Appends text at the end of the box's document in the given colour and weight. The
        /// three-argument overload uses normal weight.
        /// </summary>
        private void AppendText(RichTextBox box, string text, Brush brush, FontWeight FontWeight)
        {
            box.SelectionBrush = brush;
            // Colour and weight apply to the appended text only.
            TextRange range = new TextRange(box.Document.ContentEnd, box.Document.ContentEnd);
            range.Text = text;
            range.ApplyPropertyValue(TextElement.ForegroundProperty, brush);
            range.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeight);
        }

        /// <summary>
        /// Sets which controls can be used. Mode 0 is disconnected, with all action buttons off.
        /// Mode 1 is connected and idle. Mode 2 is writing, with only Stop on. Mode 3 is checking a
        /// file, with all action buttons off. Modes 2 and 3 leave the port box and the Connect
        /// caption unchanged. Mode 1 leaves Continue unchanged, so a failed run can still be
        /// resumed.
        /// </summary>
        private void SwitchMode(Int32 Mode)
        {
            switch(Mode)
            {
                case 0:
                    {
                        cBoxPorts.IsEnabled = true;
                        btnConnect.Content = "Подключить";
                        btnWriteFlash.IsEnabled = false;
                        btnResetMC.IsEnabled = false;
                        btnStop.IsEnabled = false;
                        btnContinue.IsEnabled = false;
                        btnStartBootMode.IsEnabled = false;
                        break;
                    }
                case 1:
                    {
                        cBoxPorts.IsEnabled = false;
                        btnConnect.Content = "Отключить";
                        btnWriteFlash.IsEnabled = true;
                        btnResetMC.IsEnabled = true;
                        btnStop.IsEnabled = false;
                        btnStartBootMode.IsEnabled = true;
                        break;
                    }
                case 2:
                    {
                        btnWriteFlash.IsEnabled = false;
                        btnResetMC.IsEnabled = false;
                        btnStartBootMode.IsEnabled = false;
                        btnStop.IsEnabled = true;
                        btnContinue.IsEnabled = false;
                        break;
                    }
                case 3:
                    {
                        btnWriteFlash.IsEnabled = false;
                        btnResetMC.IsEnabled = false;
                        btnStop.IsEnabled = false;
                        btnStartBootMode.IsEnabled = false;
                        break;
                    }
            }
        }

        /// <summary>
        /// Counts elapsed write time in seconds while timerWritingFlash runs.
        /// </summary>
        void TimerWriting_Tick(object sender, EventArgs e)
        {
            SecondsCounter++;
        }

        /// <summary>
        /// Runs every 200 ms. While the port is open and bytes are waiting, it reads them and
        /// echoes the text. A chunk containing DONE or FAIL is shown bold in green or red; any
        /// other chunk is shown in black.
        /// </summary>
        void Timer_Tick(object sender, EventArgs e)
        {
            if (Device.port.Port != null)
            {
                if (Device.port.Port.IsOpen)
                {
                    int count = Device.port.Port.BytesToRead;

                    if (count > 0)
                    {
                        Device.port.ReadPort();

                        string str = Device.port.Buffer_str;

                        if (str.Contains(DONE_str))
                        {
                            AlignColumn();
                            AppendText(richTextBoxOutput, str, color_done, FontWeights.Bold);
                        }
                        else if (str.Contains(FAIL_str))
                        {
                            AlignColumn();
                            AppendText(richTextBoxOutput, str, color_fail, FontWeights.Bold);
                        }
                        else
                        {
                            AppendText(richTextBoxOutput, str, color_MC);
                        }


                    }
                }
            }
        }

        /// <summary>
        /// Sends the info request and waits up to 200 ms for a reply. From the reply it takes three
        /// 32-bit values at byte offsets 0, 4 and 8: application address, section size and packet
        /// size, read in BitConverter's machine order. Returns false and prints a message when no
        /// reply arrives.
        /// </summary>
        private bool GetInfo()
        {
            AppendText(richTextBoxOutput, "\rGetting bootloader info ... ", color_PC);
            Device.SendCmd(cmd_info);
            if (Device.port.WaitRX(200))
            {
                Device.port.ReadPort();
                app_addr = BitConverter.ToUInt32(Device.port.Buffer, 0);
                sectsize = BitConverter.ToUInt32(Device.port.Buffer, 4);
                packsize = BitConverter.ToUInt32(Device.port.Buffer, 8);
                Result_Out(Device.OperationResult.Done);
                return true;
            }
            else
            {
                Result_Out(Device.OperationResult.Fail);
                AppendText(richTextBoxOutput, "\rNo response from device", color_fail);
                return false;
            }
        }

        /// <summary>
        /// Prints the status word for a result, bold and in its colour. Any other result value
        /// prints an empty string.
        /// </summary>
        private void Result_Out(Device.OperationResult result)
        {
            string str = "";
            Brush color = color_PC;
            switch (result)
            {
                case Device.OperationResult.Fail:
                    {
                        str = FAIL_str;
                        color = color_fail;
                        break;
                    }
                case Device.OperationResult.Done:
                    {
                        str = DONE_str;
                        color = color_done;
                        break;
                    }
                case Device.OperationResult.Cancelled:
                    {
                        str = CANC_str;
                        color = color_fail;
                        break;
                    }
            }
            AlignColumn();
            AppendText(richTextBoxOutput, str, color, FontWeights.Bold);
        }

        private void AlignColumn()
        {
        }

        /// <summary>
        /// Parses flash_data_str into WriteData frames, each collecting packsize / 16 consecutive
        /// HEX lines. Returns 0 on success, -1 on a line checksum error, -2 on a zero packet or
        /// section size, and -3 on an address at or beyond app_addr + sectsize. It prints DONE or
        /// FAIL itself for 0, -1 and -3. It relies on GetInfo and the AES key being set beforehand.
        /// </summary>
        private Int32 CheckHexFile()
        {
            if (packsize == 0)
            {
                AppendText(richTextBoxOutput, "Pack size = 0", color_PC);
                return -2;
            }
            if (sectsize == 0)
            {
                AppendText(richTextBoxOutput, "Section size = 0", color_PC);
                return -2;
            }
            // Starts from an empty array so frames left from an earlier file are not reused.
            WriteData = new DataStruct[0];
            uint PacketSize = packsize;
            uint strSize = 16;
            int iter = 0;
            int lines = 0;
            int count = 0;
            bool previous_packet_encrypted = false;
            bool end_of_file = false;
            bool encryption_mode = false;
            bool encryption_checked = false;
            // Counts ':' characters as an upper bound on the line count. This bounds the outer
            // loop, and each outer pass adds one frame entry.
            while ((count = flash_data_str.IndexOf(':', count)) != -1)
            {
                ++count;
                ++lines;
            } 

            // Record slots per frame, assuming 16 data bytes per record. For example, a packet
            // size of 256 gives 16 slots, or up to 256 data bytes per frame.
            uint PacketsInPage_byAddressFF = PacketSize / strSize;
            int PackCounter = 0;
            int page = 0;
            // Set after a type-2 or unrecognised record, so that record does not use up one of the
            // frame's record slots.
            bool extAddrNeedToAdd = false;
            for (int i = 0; i < lines; i++)
            {
                Array.Resize(ref WriteData, WriteData.Length + 1);
                for (int pack_count = 0; pack_count < PacketsInPage_byAddressFF; pack_count++)
                {
                    // Stepping pack_count back lets the next record take the slot that the
                    // non-data record used. Example with 4 slots: data, data, then a type-2 record
                    // at slot 2. pack_count becomes 3, is stepped back to 2, and the frame still
                    // collects four data records.
                    if (extAddrNeedToAdd)
                    {
                        extAddrNeedToAdd = false;
                        if (pack_count > 0) pack_count--;
                        else pack_count = (int)PacketsInPage_byAddressFF - 1;
                    }

                    // A line ends with LF or CR LF; the last one may have no end.
                    int LineEnd = flash_data_str.IndexOf('\n', iter);
                    // iter points at the ':' of the current line, and LineLength includes its line
                    // end, so iter += LineLength lands on the next line. Example:
                    // ":00000001FF\r\n" at iter 0 gives LineEnd 12, LineLength 13 and tmpStr
                    // "00000001FF".
                    int LineLength = (LineEnd == -1 ? flash_data_str.Length : LineEnd + 1) - iter;
                    string tmpStr = flash_data_str.Substring(iter + 1, LineLength - 1).TrimEnd('\r', '\n');
                    byte[] ReceivedNoHexArr = ConvertHexStringToByteArray(0, tmpStr, 0);
                    // Data is everything between the 4 header bytes and the final checksum byte,
                    // so its length is the decoded length minus 5. The file stores the address
                    // big-endian; Swap_16 turns bytes 12 34 into 0x1234.
                    HexStrStruct StrStruct = new HexStrStruct()
                    {
                        CountBytes = ReceivedNoHexArr[0],
                        Address = Swap_16(BitConverter.ToUInt16(ReceivedNoHexArr, 1)),
                        RecType = ReceivedNoHexArr[3],
                        CheckSum = ReceivedNoHexArr[ReceivedNoHexArr.Length - 1],
                        Data = new byte[ReceivedNoHexArr.Length - 5]
                    };
                    Array.Copy(ReceivedNoHexArr, 4, StrStruct.Data, 0, StrStruct.Data.Length);

                    // Encryption is decided once, from the first record with 16 data bytes. If its
                    // checksum already matches, the file is treated as plain. Otherwise the data
                    // is decrypted, and if the checksum then matches, the whole file is treated as
                    // encrypted. If neither matches, plain mode is kept with the decrypted bytes
                    // left in the record.
                    if (!encryption_checked)
                    {
                        if (StrStruct.Data.Length == 16)
                        {
                            if (CheckSumIsOk(ref ReceivedNoHexArr, StrStruct.CheckSum))
                            {
                                encryption_mode = false;
                            }
                            else
                            {
                                StrStruct.Data = AES.Decrypt(StrStruct.Data);
                                // Decrypted bytes are copied back into the raw record so that
                                // CheckSumIsOk checks them rather than the ciphertext.
                                Array.Copy(StrStruct.Data, 0, ReceivedNoHexArr, 4, StrStruct.Data.Length);

                                if (CheckSumIsOk(ref ReceivedNoHexArr, StrStruct.CheckSum))
                                {
                                    encryption_mode = true;
                                    previous_packet_encrypted = true;
                                }
                            }
                            encryption_checked = true;
                        }
                    }
                    

                    if (encryption_mode)
                    {
                        // The record that the detection step already decrypted is skipped once
                        // here, so it is not decrypted a second time.
                        if (previous_packet_encrypted)
                        {
                            previous_packet_encrypted = false;
                        }
                        else
                        {
                            // In encrypted mode only 16-byte records are decrypted. Shorter
                            // records pass through as read.
                            if (StrStruct.Data.Length == 16)
                            {
                                StrStruct.Data = AES.Decrypt(StrStruct.Data);
                                Array.Copy(StrStruct.Data, 0, ReceivedNoHexArr, 4, StrStruct.Data.Length);
                            }
                        }
                    }


                    // Applied to each record before its type is examined, using only its 16-bit
                    // in-record address. Example: app_addr 0x4000 with sectsize 0x8000 rejects any
                    // record at 0xC000 or above.
                    if (StrStruct.Address >= app_addr + sectsize)
                    {
                        Result_Out(Device.OperationResult.Fail);
                        return -3;
                    }

                    // Each type-2 record raises page by one. page supplies bits 16 and up of later
                    // frame addresses.
                    if (StrStruct.RecType == 2)
                    {
                        extAddrNeedToAdd = true;
                        page++;
                    }
                    else if (StrStruct.RecType == 1)
                    {
                        // The end-of-file record stops the inner loop. The outer pass then closes
                        // the current frame and parsing ends.
                        end_of_file = true;
                        break;
                    }
                    else if (StrStruct.RecType == 0)
                    {
                        // Data records are added to the frame only after their checksum matches.
                        // Other record types are not checksum-checked here.
                        if (CheckSumIsOk(ref ReceivedNoHexArr, StrStruct.CheckSum))
                        {
                            // The first data record of a frame creates its Data array and sets the
                            // #WRITX command. Later records are appended to that array.
                            if (WriteData[PackCounter].Data == null)
                            {
                                WriteData[PackCounter].Data = new byte[0];

                                WriteData[PackCounter].WriteCmd = Encoding.ASCII.GetBytes(cmd_writx);
                            }
                            int beforeConcatLength = WriteData[PackCounter].Data.Length;
                            Array.Resize(ref WriteData[PackCounter].Data, WriteData[PackCounter].Data.Length + StrStruct.Data.Length);
                            StrStruct.Data.CopyTo(WriteData[PackCounter].Data, beforeConcatLength);

                            // Sums the records' declared byte counts. It equals Data.Length when
                            // each declared count matches the record's actual data length.
                            WriteData[PackCounter].CountBytes += StrStruct.CountBytes;
                            if (pack_count == 0)
                            {
                                // Only the record in slot 0 sets the frame address: its 16-bit
                                // address ORed with page shifted left by 16. For example, page 1
                                // and address 0x1200 give 0x11200. Address starts at 0, so += acts
                                // as an assignment.
                                WriteData[PackCounter].Address += (UInt32)(StrStruct.Address | (page << 16));
                            }
                        }
                        else
                        {
                            // Restores connected mode and restarts polling itself; the caller then
                            // does the same on a nonzero return.
                            Result_Out(Device.OperationResult.Fail);
                            AppendText(richTextBoxOutput, "\rFile checksum error", color_PC);
                            SwitchMode(1);
                            timerCheckComPort.Start();
                            return -1;
                        }
                    }
                    else
                    {
                        // Any other record type, such as 4 or 5, is not stored and, like type 2,
                        // gives back its slot.
                        extAddrNeedToAdd = true;
                    }
                    iter += LineLength;
                }
                // A frame with no data is not counted. Its entry is filled by the next pass,
                // because PackCounter stays the same.
                if (WriteData[PackCounter].Data != null)
                {
                    // Data goes through AES.XOR_bytes with key_bytes before the CRC is taken, so
                    // the CRC covers the transformed bytes that are sent.
                    AES.XOR_bytes(ref WriteData[PackCounter].Data, ref key_bytes);
                    byte[] main_arr = GetBytesFromStruct(ref WriteData[PackCounter]);

                    // CRC16 over the serialized frame except its last two bytes, which covers the
                    // command, address, count and data.
                    UInt16 CRC = Calculate_CRC16(ref main_arr, main_arr.Length);

                    main_arr[main_arr.Length - 2] = BitConverter.GetBytes(CRC)[1];
                    main_arr[main_arr.Length - 1] = BitConverter.GetBytes(CRC)[0];
                    // DoWork later serializes this CheckSum with GetBytesFromStruct into the
                    // frame's last two bytes.
                    WriteData[PackCounter].CheckSum = CRC;
                    PackCounter++;
                }
                if (end_of_file)
                {
                    // pages_count is assigned only here, on reaching the end-of-file record.
                    pages_count = PackCounter;
                    break;
                }
            }
            // Suffix shown after the frame count in the progress label.
            pages_counts_str = " из " + pages_count.ToString();
            Result_Out(Device.OperationResult.Done);
            return 0;
        }

        /// <summary>
        /// Verifies an Intel HEX line checksum: the sum of all bytes except the last, negated
        /// modulo 256. Example: bytes 02 00 00 04 08 00 sum to 0x0E, and 256 - 0x0E = 0xF2. A sum
        /// of 0 gives 0, because (byte)256 is 0.
        /// </summary>
        private bool CheckSumIsOk(ref byte[] arr, byte CheckSum)
        {
            byte sum = 0;
            for (int i = 0; i < arr.Length - 1; i++)
            {
                sum += arr[i];
            }
            sum = (byte)(256 - sum);

            if (sum == CheckSum)
            {
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Turns hex digit pairs into bytes. sourceIndex counts bytes, at two characters each, and
        /// destIndex leaves that many zero bytes at the front of the result. Returns null for a
        /// null or odd-length string or an odd sourceIndex. A non-hex pair makes Convert.ToByte
        /// throw FormatException. Example: "0A1B" with both indexes 0 gives {0x0A, 0x1B}.
        /// </summary>
        public static byte[] ConvertHexStringToByteArray(int destIndex, string sourse, int sourceIndex)
        {
            if (sourse == null)
            {
                return null;
            }
            if (sourse.Length % 2 != 0)
            {
                return null;
            }
            if (sourceIndex % 2 != 0)
            {
                return null;
            }
            byte[] result = new byte[sourse.Length / 2 + destIndex];

            for (int i = destIndex; i < result.Length; i++)
            {
                string tmp;
                tmp = sourse.Substring(sourceIndex * 2, 2);
                result[i] = Convert.ToByte(tmp, 16);
                sourceIndex += 1;
            }

            return result;
        }

        private UInt16 Calculate_CRC16(ref byte[] arr, Int32 size)
        {
            // CRC16 with start value 0xFFFF and the reflected polynomial 0xA001, processed one bit
            // at a time from the least significant bit, with no final XOR. The last two of the
            // first size bytes are excluded because they hold the checksum slot.
            UInt16 crc = 0xFFFF;
            //очищаем crc
            for (int i = 0; i < size - 2; i++)
            {
                crc ^= arr[i];
                for (int j = 0; j < 8; j++)
                {
                    if ((crc & 0x1) == 1)
                    {
                        crc >>= 1;
                        crc ^= 0xA001;
                    }
                    else
                    {
                        crc >>= 1;
                    }
                }
            }
            return crc;
        }

        /// <summary>
        /// Serializes a frame in field order. The size allows the length of cmd_write plus 8 bytes
        /// for address, count and checksum, so WriteCmd must be as long as cmd_write (#WRITX is).
        /// Example: 256 data bytes give 7 + 4 + 2 + 256 + 2 = 271 bytes.
        /// </summary>
        private byte[] GetBytesFromStruct(ref DataStruct str)
        {
            Int32 size = str.Data.Length + 8 + cmd_write.Length;

            byte[] arr = new byte[size];

            Int32 shift = 0;

            str.WriteCmd.CopyTo(arr, shift); //CMD
            shift += str.WriteCmd.Length;

            BitConverter.GetBytes(str.Address).CopyTo(arr, shift); //Адрес
            shift += 4;

            BitConverter.GetBytes(str.CountBytes).CopyTo(arr, shift);  //Кол-во байт данных
            shift += 2;

            str.Data.CopyTo(arr, shift); //данные
            shift += str.Data.Length;

            BitConverter.GetBytes(str.CheckSum).CopyTo(arr, shift); //Контрольная сумма

            return arr;
        }

        /// <summary>
        /// Swaps the two bytes of a 16-bit value, so 0x3412 becomes 0x1234. CheckHexFile uses it to
        /// read the big-endian HEX address through BitConverter on a little-endian machine.
        /// </summary>
        UInt16 Swap_16(UInt16 val_in)
        {
            byte[] arr = BitConverter.GetBytes(val_in);
            arr[0] = BitConverter.GetBytes(val_in)[1];
            arr[1] = BitConverter.GetBytes(val_in)[0];
            return BitConverter.ToUInt16(arr, 0);
        }

        private void StackPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        /// <summary>
        /// Closes the serial port before closing the window.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Device.port.ClosePort();
            this.Close();
        }
        private void Minim_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Requests cancellation. DoWork sees it at the start of its next pass, after the frame in
        /// flight has been answered or has timed out. The current path is stored so Continue can
        /// check that the file has not changed.
        /// </summary>
        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            BgWorker_communication.CancelAsync();
            pathFirmware = tBoxFile.Text;
            // While the worker is still finishing, RunWorkerCompleted switches the mode.
            if (!BgWorker_communication.IsBusy) SwitchMode(1);
        }

        /// <summary>
        /// Runs on the worker thread and sends frames from PagesWrittenCounter up to pages_count,
        /// waiting up to 1000 ms for each reply. An OK reply advances the count and clears the
        /// error count. Any other reply, a read exception or a timeout resends the same frame. The
        /// run ends once the shared error count exceeds 3 after a reply error, or exceeds 2 after a
        /// timeout. The outcome goes to RunWorkerCompleted through the result field.
        /// </summary>
        void BgWorker_communication_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            int error = 0;

            for (int i = PagesWrittenCounter; i < pages_count; i++)
            {
                // Once cancellation is requested, the remaining passes send nothing, so the loop
                // ends quickly and the check after it reports Cancelled.
                if (BgWorker_communication.CancellationPending)
                {
                    e.Cancel = true;
                }
                else
                {
                    byte[] arr = GetBytesFromStruct(ref WriteData[i]);
                    Int32 size = WriteData[i].Data.Length + 8 + cmd_write.Length;

                    // size equals the length of the array that GetBytesFromStruct builds.
                    Device.port.Transmit(arr, size);
                    if (Device.port.WaitRX(1000))
                    {
                        try
                        {
                            Device.port.ReadPort();
                            string RXstr = Device.port.Buffer_str;

                            // Checked in this order, so a reply holding both OK and a failure
                            // string counts as OK.
                            if (RXstr.Contains(response_ok))
                            {
                                error = 0;
                                PagesWrittenCounter++;
                            }
                            else if (RXstr.Contains(response_failed))
                            {
                                // Stepping i back makes the loop resend the same frame. Only an OK
                                // reply clears error, so failures on one frame add up across its
                                // retries.
                                error++;

                                if (error > 3)
                                {
                                    result = WritingResult.Failed;
                                    return;
                                }
                                else i--;
                            }
                            else if (RXstr.Contains(response_crc_err))
                            {
                                error++;

                                if (error > 3)
                                {
                                    result = WritingResult.Failed;
                                    return;
                                }
                                else i--;
                            }
                            else
                            {
                                error++;

                                if (error > 3)
                                {
                                    result = WritingResult.NoResponse;
                                    return;
                                }
                                else i--;
                            }
                        }
                        catch
                        {
                            error++;

                            if (error > 3)
                            {
                                result = WritingResult.NoResponse;
                                return;
                            }
                            else i--;
                        }
                    }
                    else
                    {
                        // A missing reply is tolerated less often: the run ends once the shared
                        // count exceeds 2.
                        error++;

                        if (error > 2)
                        {
                            result = WritingResult.NoResponse;
                            return;
                        }
                        else i--;
                    }

                    // Reports the number of frames acknowledged so far. After an OK at i = 5 it
                    // reports 6; after a retry, i was stepped back, so it still reports 5.
                    worker.ReportProgress(i+1);
                }
            }
            // A cancellation requested after the last frame was sent also ends as Cancelled.
            if(BgWorker_communication.CancellationPending)
            {
                result = WritingResult.Cancelled;
            }
            else
            {
                result = WritingResult.OK;
            }
            
        }

        /// <summary>
        /// Runs on the UI thread after DoWork returns and reports the stored result. On OK it
        /// prints the elapsed time, asks the device to build its flash CRC with a 3000 ms timeout,
        /// and starts the application unless that request failed. Failed and NoResponse enable
        /// Continue. Cancelled resets the device. Polling restarts afterwards in every case.
        /// </summary>
        void BgWorker_communication_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            timerWritingFlash.Stop();

            switch(result)
            {
                case WritingResult.OK:
                    {
                        Result_Out(Device.OperationResult.Done);
                        // Example: 125 seconds print as 2:05.
                        AppendText(richTextBoxOutput, "\rFirmware loaded in " + (SecondsCounter / 60).ToString() + ":" + (SecondsCounter % 60).ToString("00") + " minutes", color_PC);

                        AppendText(richTextBoxOutput, "\rMaking Flash CRC ...", color_PC);

                        if (Device.SendCmd(cmd_make_flash_crc, 3000) == Device.OperationResult.Fail)
                        {
                            Result_Out(Device.OperationResult.Fail);
                        }
                        else
                        {
                            Device.SendCmd(cmd_start_app);
                        }

                        // Errors while auto-disconnecting are swallowed, and the mode then stays
                        // as it was.
                        if (checkBoxAutodisconnect.IsChecked.Value)
                        {
                            try
                            {
                                Device.port.ClosePort();
                                SwitchMode(0);
                            }
                            catch
                            {

                            }
                        }
                        // Only a successful run resets the resume point and disables Continue.
                        PagesWrittenCounter = 0;
                        btnContinue.IsEnabled = false;
                        break;
                    }
                case WritingResult.Failed:
                    {
                        Result_Out(Device.OperationResult.Fail);
                        AppendText(richTextBoxOutput, "\rError occured while writing flash", color_PC);
                        // PagesWrittenCounter is kept, so Continue resends from the frame that
                        // failed.
                        btnContinue.IsEnabled = true;
                        break;
                    }
                case WritingResult.NoResponse:
                    {
                        Result_Out(Device.OperationResult.Fail);
                        AppendText(richTextBoxOutput, "\rNo response from device", color_PC); 
                        btnContinue.IsEnabled = true;
                        break;
                    }
                case WritingResult.Cancelled:
                    {
                        // The bar is cleared, but the written count is kept for Continue, and the
                        // device is then reset.
                        progressBarWriting.Value = 0;
                        Result_Out(Device.OperationResult.Cancelled);
                        Device.SendCmd(cmd_reset_mc);
                        btnContinue.IsEnabled = true;
                        SwitchMode(1);
                        break;
                    }
            }
            SecondsCounter = 0;
            timerCheckComPort.Start();
        }

        /// <summary>
        /// ProgressPercentage carries DoWork's frame count, not a percentage. The bar value is
        /// derived here: 37 of 150 frames gives 37 * 100 / 150 = 24 with integer division.
        /// </summary>
        void BgWorker_communication_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            labelPagesCount.Content = e.ProgressPercentage.ToString() + pages_counts_str;
            progressBarWriting.Value = e.ProgressPercentage * 100 / pages_count;
        }
 
        /// <summary>
        /// Toggles the connection. When the port is closed, it opens the chosen port with the
        /// stored settings, sets a 3 ms read timeout, switches to connected mode, queries
        /// bootloader mode and restarts polling. When the port is open, it closes it and returns to
        /// disconnected mode.
        /// </summary>
        private void Connect()
        {
           timerCheckComPort.Stop();

            if(!Device.port.Port.IsOpen)
            {
                if (cBoxPorts.SelectedItem == null)
                {
                    MessageBox.Show("Выберите порт");
                }
                else
                {
                    portName = cBoxPorts.SelectedItem.ToString();
                   
                    try
                    {
                        Device.port.OpenPort(portName, baudRate, parity, dataBits, stopBits);
                        if (Device.port.Port.IsOpen)
                        {
                            Device.port.Port.ReadTimeout = 3;
                            SwitchMode(1);
                        }
                    }
                    catch(Exception exc)
                    {
                        MessageBox.Show(exc.Message);
                        return;
                    }
                    BootloaderMode();
                    timerCheckComPort.Start();
                }
            }
            else
            {
                try
                {
                    Device.port.ClosePort();
                    SwitchMode(0);
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Resumes an interrupted write from PagesWrittenCounter using the frames already in
        /// WriteData, without rereading the file or erasing flash. It requires that the file box
        /// still holds the path Stop recorded and that the device reports bootloader mode.
        /// </summary>
        private void btnContinue_Click(object sender, RoutedEventArgs e)
        {
            if (pathFirmware == tBoxFile.Text)
            {
                timerCheckComPort.Stop();

                if (!BootloaderMode())
                {
                    timerCheckComPort.Start();
                }
                else
                {
                    AppendText(richTextBoxOutput, "\rWriting flash ... ", color_PC);
                    SwitchMode(2);
                    timerWritingFlash.Start();
                    BgWorker_communication.RunWorkerAsync();
                }
            }
            else
            {
                MessageBox.Show("Путь к прошивке изменился продолжить запись не получится", "Внимание", MessageBoxButton.OK, MessageBoxImage.Hand);
                SwitchMode(1);
            }
        }

        /// <summary>
        /// Queries the device mode and waits up to 500 ms. Returns true only when the reply
        /// contains "Bootloader start", which is then echoed. The reply is consumed here, so the
        /// poll timer does not show it again.
        /// </summary>
        private bool BootloaderMode()
        {
            Device.SendCmd(cmd_mode);

            if (Device.port.WaitRX(500))
            {
                Device.port.ReadPort();

                if (Device.port.Buffer_str.Contains("Bootloader start"))
                {
                    AppendText(richTextBoxOutput, Device.port.Buffer_str, color_MC);
                    return true;
                }
                else
                {
                    AppendText(richTextBoxOutput, BLOFF_str, color_PC);
                    return false;
                }
            }
            else
            {
                AppendText(richTextBoxOutput, BLOFF_str, color_PC);
                return false;
            }
        }

        /// <summary>
        /// Resets the device only when it reports bootloader mode. Polling restarts either way.
        /// </summary>
        private void btnResetMC_Click(object sender, RoutedEventArgs e)
        {
            timerCheckComPort.Stop();

            if (!BootloaderMode())
            {
                timerCheckComPort.Start();
            }
            else
            {
                Device.SendCmd(cmd_reset_mc);
                timerCheckComPort.Start();
            }
        }

        /// <summary>
        /// Asks the device to enter bootloader mode unless it already reports that mode. An address
        /// of 0 or 255 sends the bare command. Any other number is prefixed as '#' plus the address
        /// text as typed, so "12" sends "#12" followed by cmd_bootlmode, and "007" keeps its zeros.
        /// A non-numeric address makes Int32.Parse throw, and the exception message is shown.
        /// </summary>
        private void btnStartBootMode_Click(object sender, RoutedEventArgs e)
        {
            if (Device.port.Port == null)
            {
                MessageBox.Show("Порт закрыт");
            }
            else
            {
                if (!Device.port.Port.IsOpen)
                {
                    MessageBox.Show("Порт закрыт");
                }
                else
                {
                    timerCheckComPort.Stop();

                    if (BootloaderMode())
                    {
                        timerCheckComPort.Start();
                    }
                    else
                    {
                        string addr_str;

                        try
                        {
                            if (tBoxAddress.Text == "")
                            {
                                MessageBox.Show("Введите адрес устройства");
                                timerCheckComPort.Start();
                                return;
                            }

                            Int32 addr = Int32.Parse(tBoxAddress.Text);

                            if (addr == 0 || addr == 255)
                            {
                                addr_str = cmd_bootlmode;
                            }
                            else
                            {
                                addr_str = "#" + tBoxAddress.Text + cmd_bootlmode;
                            }

                            Device.SendCmd(addr_str);
                        }
                        catch(Exception exc)
                        {
                            MessageBox.Show(exc.Message);
                            timerCheckComPort.Start();
                            return;
                        }

                        timerCheckComPort.Start();
                    }
                }
            }
        }

        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            richTextBoxOutput.Document.Blocks.Clear();
            AppendText(richTextBoxOutput, "Очищено\rOutput:\r", color_PC);
            progressBarWriting.Value = 0;
            labelPagesCount.Content = "0";
        }

        private void btnReview_Click(object sender, RoutedEventArgs e)
        {
            // Shows a dialog filtered to .hex files. ofd_Ok puts the chosen path into the file
            // box.
            ofd = new OpenFileDialog { Filter = "hex files (*.hex)|*.hex" };
            ofd.FileOk += ofd_Ok;
            ofd.ShowDialog();
        }

        void ofd_Ok(object sender, System.ComponentModel.CancelEventArgs e)
        {
            filepath = ofd.FileName;
            tBoxFile.Foreground = new SolidColorBrush(Color.FromRgb(0, 0, 0));
            tBoxFile.Text = filepath;
        }

        /// <summary>
        /// Rebuilds the port list on each click, before the list opens, so ports attached since the
        /// window opened appear.
        /// </summary>
        private void cBoxPorts_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            cBoxPorts.Items.Clear();

            foreach (string port in SerialPort.GetPortNames())
            {
                cBoxPorts.Items.Add(port);
            }
        }

        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            Connect();
        }

        /// <summary>
        /// Clears the fixed prompt text on click so a path can be typed.
        /// </summary>
        private void tBoxFile_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (tBoxFile.Text == "Выберите файл и нажмите 'Запись'") tBoxFile.Text = "";
        }

        /// <summary>
        /// Starts a full write. It checks that the port is open, stops polling, reads bootloader
        /// info, reads and parses the HEX file, and optionally erases flash with a 2000 ms timeout.
        /// It then starts the worker from the first frame. Each step that fails after the port
        /// check returns to connected mode and restarts polling.
        /// </summary>
        private void btnWriteFlash_Click(object sender, RoutedEventArgs e)
        {
            if (Device.port.Port == null)
            {
                AppendText(richTextBoxOutput, "Port is closed", color_PC);
            }
            else
            {
                if (!Device.port.Port.IsOpen)
                {
                    AppendText(richTextBoxOutput, "Port is closed", color_PC);
                }
                else
                {
                    timerCheckComPort.Stop();
                    // Mode 3 disables the action buttons while the file is read and parsed on the
                    // UI thread.
                    SwitchMode(3);

                    if (!GetInfo())
                    {
                        SwitchMode(1);
                        timerCheckComPort.Start();
                    }
                    else
                    {
                        AppendText(richTextBoxOutput, "\rChecking file... ", color_PC);

                        filepath = tBoxFile.Text;
                        try
                        {
                            flash_data_str = System.IO.File.ReadAllText(@filepath);
                        }
                        catch (Exception exc)
                        {
                            MessageBox.Show(exc.Message);
                            SwitchMode(1);
                            Result_Out(Device.OperationResult.Fail);
                            timerCheckComPort.Start();
                            return;
                        }

                        if (CheckHexFile() != 0)
                        {
                            SwitchMode(1);
                            timerCheckComPort.Start();
                        }
                        else
                        {
                            // WriteData.Length counts entries, including a trailing empty one left
                            // by the end-of-file record; fewer than two is reported as a failure.
                            if (WriteData.Length < 2)
                            {
                                Result_Out(Device.OperationResult.Fail);
                                SwitchMode(1);
                                timerCheckComPort.Start();
                                return;
                            }

                            if (checkBoxEraseFlash.IsChecked.Value)
                            {
                                AppendText(richTextBoxOutput, "\rErasing flash ... ", color_PC);
                                if (Device.SendCmd(cmd_erase_flash, 2000) == Device.OperationResult.Fail)
                                {
                                    SwitchMode(1);
                                    timerCheckComPort.Start();
                                    return;
                                }
                            }

                            AppendText(richTextBoxOutput, "\rWriting flash ... ", color_PC);
                            SwitchMode(2);
                            timerWritingFlash.Start();
                            // A new write starts from the first page; btnContinue keeps the count.
                            PagesWrittenCounter = 0;
                            // The worker and its completion handler take over from here. Polling
                            // stays stopped until RunWorkerCompleted restarts it.
                            BgWorker_communication.RunWorkerAsync();
                        }
                    }
                }
            }
        }


    }
}
