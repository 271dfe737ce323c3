/*
 * Reads and writes a measuring device's Modbus holding registers through the shared Modbus object,
 * and turns raw 16-bit values into the public string and number fields a user interface shows and
 * edits. Identification comes first: it checks the ID register and, from the firmware version,
 * sets newSoft and moves several register addresses that later reads, writes and ReadAll's layout
 * depend on. Scaled values depend on discret, which only ReadEdIzmAndDiscret, ReadConfiguration
 * and ReadAll set, so one of these has to run before other scaled reads or writes. Most read and
 * write methods share the one response array and report whether their exchange succeeded. Mode
 * commands are single writes to the status register, some of them after entering service mode.
 * Archive download closes the Modbus connection, opens the same port raw and collects the reply
 * into buffer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Windows;
using System.Threading;

namespace PG_411_Configurator.HW
{
    //Адреса регистров
    public class PG_411
    {
        /// <summary>
        /// Each constant is a holding-register address on the device; two-register values use
        /// consecutive addresses with the high word first (_HI before _LO), the order ConvertUINT32
        /// expects.
        /// </summary>
        private const ushort   RegAddr_DevID            = 0X00;
        private const ushort RegAddr_SN_HI              = 0x01;
        private const ushort RegAddr_SN_LO              = 0x02;
        /// <summary>
        /// RegAddr_Version and RegAddr_HW share address 0x03, which starts a three-register block:
        /// hardware, boot loader and firmware versions at 0x03 to 0x05.
        /// </summary>
        private const ushort RegAddr_Version            = 0x03;
        private const ushort RegAddr_HW                 = 0x03;
        private const ushort RegAddr_BL                 = 0x04;
        private const ushort RegAddr_FW                 = 0x05;
        private const ushort RegAddr_MB                 = 0x06;
        private const ushort RegAddr_Status             = 0x07;
        private const ushort RegAddr_Er                 = 0x08;
        private const ushort RegAddr_Conc               = 0x09;
        private const ushort RegAddr_Conc_Mg            = 0x0A;
        private const ushort RegAddr_Conc_Calib         = 0x0B;
        private const ushort RegAddr_Formula            = 0x0C;
        private const ushort RegAddr_EdIzm_Discret      = 0x0F;
        private const ushort RegAddr_Molar              = 0x10;
        private const ushort RegAddr_Diap_Izm           = 0x11;
        private const ushort RegAddr_Dead_Zone          = 0x12;
        private const ushort RegAddr_porog1             = 0x13;
        private const ushort RegAddr_porog2             = 0x14;
        private const ushort RegAddr_porog3             = 0x15;
        private const ushort RegAddr_ACP_0              = 0x16;
        private const ushort RegAddr_ACP_D              = 0x17;
        private const ushort RegAddr_ACP_T              = 0x18;
        private const ushort RegAddr_Temp               = 0x19;
        private const ushort RegAddr_Coef_Corr_Temp     = 0x1A;
        private const ushort RegAddr_Moto_Hour          = 0x1B;
        private const ushort RegAddr_Date_HI            = 0x1C;
        private const ushort RegAddr_Date_LO            = 0x1D;
        private const ushort RegAddr_High               = 0x21;
        private const ushort RegAddr_Stel               = 0x22;
        private const ushort RegAddr_Twa                = 0x23;
        private const ushort RegAddr_Day_Pover          = 0x24;
        private const ushort RegAddr_Count_Archive_HI   = 0x26;
        private const ushort RegAddr_Count_Archive_LO   = 0x27;
        /// <summary>
        /// These four are instance fields, not constants. Identification rewrites
        /// RegAddr_Period_Archive, RegAddr_Resource_ACP and RegAddr_Resource_Time for newer
        /// firmware, and until it runs they hold the older layout. RegAddr_ProcentAKB is never
        /// reassigned in this class.
        /// </summary>
        private ushort RegAddr_Period_Archive   = 0x28;
        private ushort RegAddr_ProcentAKB       = 0x28;
        /// <summary>
        /// Written in decimal: 41 is 0x29 and 42 is 0x2A, so both lie inside the 0x01 to 0x31 block
        /// that ReadAll fetches, at response[40] and response[41].
        /// </summary>
        private const ushort RegAddr_Voltage            = 41;
        private const ushort RegAddr_EmkostAKB          = 42;
        private ushort RegAddr_Resource_ACP     = 0X2A;
        private ushort RegAddr_Resource_Time    = 0X2B;
        private const ushort RegAddr_Er_Calib           = 0x2E;
        private const ushort RegAddr_Hysteresis         = 0x2F;
        private const ushort RegAddr_Unread_Archive_HI  = 0x30;
        private const ushort RegAddr_Unread_Archive_LO  = 0x31;
        /// <summary>
        /// Ten temperature points at 0x32 to 0x3B are followed by ten coefficients at 0x3C to 0x45;
        /// the read and write methods move only the first eight of each.
        /// </summary>
        private const ushort RegAddr_Temp1              = 0x32;  //50
        private const ushort RegAddr_Temp2              = 0x33;  //51
        private const ushort RegAddr_Temp3              = 0x34;  //52
        private const ushort RegAddr_Temp4              = 0x35;  //53
        private const ushort RegAddr_Temp5              = 0x36;  //54
        private const ushort RegAddr_Temp6              = 0x37;  //55
        private const ushort RegAddr_Temp7              = 0x38;  //56
        private const ushort RegAddr_Temp8              = 0x39;  //57
        private const ushort RegAddr_Temp9              = 0x3A;  //58
        private const ushort RegAddr_Temp10             = 0x3B;  //59
        private const ushort RegAddr_Coef1              = 0x3C;  //60
        private const ushort RegAddr_Coef2              = 0x3D;  //61
        private const ushort RegAddr_Coef3              = 0x3E;  //62
        private const ushort RegAddr_Coef4              = 0x3F;  //63
        private const ushort RegAddr_Coef5              = 0x40;  //64
        private const ushort RegAddr_Coef6              = 0x41;  //65
        private const ushort RegAddr_Coef7              = 0x42;  //66
        private const ushort RegAddr_Coef8              = 0x43;  //67
        private const ushort RegAddr_Coef9              = 0x44;  //68
        private const ushort RegAddr_Coef10             = 0x45;  //69
        private const ushort RegAddr_Password           = 0x49;
        /// <summary>
        /// Eight concentration points at 0x57 to 0x5E and their eight coefficients at 0x5F to 0x66;
        /// ReadLinear and WriteLinear move them as one 16-register block.
        /// </summary>
        private const ushort RegAddr_Conc1              = 0x57; //87
        private const ushort RegAddr_Conc2              = 0x58;
        private const ushort RegAddr_Conc3              = 0x59;
        private const ushort RegAddr_Conc4              = 0x5A;
        private const ushort RegAddr_Conc5              = 0x5B;
        private const ushort RegAddr_Conc6              = 0x5C;
        private const ushort RegAddr_Conc7              = 0x5D;
        private const ushort RegAddr_Conc8              = 0x5E;
        private const ushort RegAddr_ConcCoef1          = 0x5F;
        private const ushort RegAddr_ConcCoef2          = 0x60;
        private const ushort RegAddr_ConcCoef3          = 0x61;
        private const ushort RegAddr_ConcCoef4          = 0x62;
        private const ushort RegAddr_ConcCoef5          = 0x63;
        private const ushort RegAddr_ConcCoef6          = 0x64;
        private const ushort RegAddr_ConcCoef7          = 0x65;
        private const ushort RegAddr_ConcCoef8          = 0x66;

        /// <summary>
        /// Taken from MainWindow.modbus when the object is created. Every register exchange in this
        /// class goes through it, and OpenPort and ClosePort open and close it.
        /// </summary>
        Modbus modbus = MainWindow.modbus;
        /// <summary>
        /// Shared scratch array for read results and write payloads. Several methods replace it:
        /// ReadAll with 50 entries, ReadInput with 35, WriteDeviceNumber and WriteDate with 2, and
        /// WriteConfiguration with 25. Its length at any moment therefore depends on the last such
        /// call.
        /// </summary>
        ushort[] response = new ushort[25];
        /// <summary>
        /// Target of the SendFc3 reads, whose results are used as signed values: battery capacity
        /// and percent, the acp registers, temperature and the calibration result.
        /// </summary>
        short[] signedResponse = new short[25];
        /// <summary>
        /// Raw archive command bytes. The ReadArchive methods and ExitArchive append to it, and
        /// SendCommandArchive sends it and then clears it.
        /// </summary>
        List<byte> command = new List<byte>();
        /// <summary>
        /// Firmware layout chosen by Identification: 0 for older firmware, 1 or 2 for newer. Any
        /// value above 0 switches voltage to tenths and changes which registers ReadAll takes the
        /// archive period and battery percent from. ReadAll also reads the concentration point
        /// block only when newSoft is above 0.
        /// </summary>
        public byte newSoft = 0;

        /// <summary>
        /// Eight signed temperature points and their eight coefficients. ReadTempAndCoef or ReadAll
        /// fills them, and WriteCoefTemp writes them back in the same order.
        /// </summary>
        public short[] tempetatures = new short[8];
        public ushort[] coef = new ushort[8];

        /// <summary>
        /// Concentration points and their matching coefficients for registers 0x57 to 0x66.
        /// ReadLinear fills them and WriteLinear sends them.
        /// </summary>
        public ushort[] linear = new ushort[8];
        public ushort[] coefLinear = new ushort[8];

        /// <summary>
        /// A separate port object used only for archive download. It is opened on the same portName
        /// after the Modbus connection has been closed.
        /// </summary>
        SerialPort serialPort = new SerialPort();

        //////////////////////////////////////////////////////////////
        //                      Свойства                            //
        //////////////////////////////////////////////////////////////
        public string fullEmkostAKB;
        public string procentAKB;
        public string voltage;
        public string molar;
        public ushort password;
        /// <summary>
        /// Bytes received during archive download. SendCommandArchive only appends to it, so the
        /// caller has to clear it between downloads to keep the replies apart.
        /// </summary>
        public List<byte> buffer = new List<byte>();
        public string calibError;
        public DateTime dateTime;
        public string hysteresis;

        /// <summary>
        /// Display strings for the hardware, boot loader and firmware versions, in that order;
        /// Identification parses version[2].
        /// </summary>
        public string[] version = new string[3];
        /// <summary>
        /// The three formula registers built by ConvertWriteFormula just before WriteFormula or
        /// WriteConfiguration sends them.
        /// </summary>
        public ushort[] writeFormula = new ushort[3];
        /// <summary>
        /// acp[0] and acp[1] mirror registers 0x16 and 0x17, and WriteACP and WriteConfiguration
        /// write them back. acp[2] holds register 0x18; the only place it is written to the device
        /// is WriteCalib0Service, which sends it to 0x16.
        /// </summary>
        public short[] acp = new short[3];
        /// <summary>
        /// Thresholds as display text in the current discreteness. ConvertWriteWithDiscret parses
        /// them back, so entered decimals must use a comma.
        /// </summary>
        public string[] porogs = new string[3];

        /// <summary>
        /// Set by Identification to tell why it returned false.
        /// </summary>
        public string message;
        public uint device_number;
        public string formula;
        public string diap_izm;
        public string unit;
        /// <summary>
        /// Divisor for scaled values: 1, 10 or 100 once ReadEdIzmAndDiscret, ReadConfiguration or
        /// ReadAll has run. While it is still 0, ConvertReadWithDiscret and
        /// ConvertReadWithDiscretPorogs return an empty string for every value.
        /// </summary>
        public byte discret = 0;

        /// <summary>
        /// Sixteen texts, one per bit of the status register; ConvertReadStatus maps bit i to
        /// status[i].
        /// </summary>
        string[] status = new string[] { "Превышение порога", "Превышение порога 1", "Превышение порога 2", "Превышение порога 3", "Превышение диапазона", "Превышение концетрации STEL", "Превышение концетрации TWA", "Ошибка прибора",
                                         "Сервисный режим", "Нестабильные показания АЦП", "Дата/время не установлены", "BIAS включен", "Автокалибровка нуля", "Необходима поверка", "Звук выключен", "Прогрев сенсора" };
        /// <summary>
        /// Sixteen texts, one per bit of the error register; ConvertReadError uses them the same
        /// way.
        /// </summary>
        string[] errors = new string[] {"Ошибка схемы измерения", "Некорректные калибровочные коэффициенты, выполните калибровку", "Ошибка калибровки", "Ошибка сенсора", "Ошибка микросхемы с архивом (Flash-память)", "Ошибка работы дисплея", "Ошибка АЦП", "Превышение диапазона измерений",
                                        "Резерв", "Резерв", "Резерв", "Резерв", "Резерв", "Резерв", "Резерв", "Резерв"};
        /// <summary>
        /// Eight texts that ConvertCalibErr picks from the calibration result code.
        /// </summary>
        string[] calibErrors = new string[] { "Калибровка не выполнена", "Ошибок не возникло", "Показания сенсора не стабилизировались", "Подаваемая концентрация слишком мала", "Ошибка при расчете коэффициентов", "Сенсор неисправен либо отсутствует", "Неисправна схема измерения",
                                                "Неисправен АЦП" };
        public string conc_calib;
        public string dead_zone;
        public string conc; 
        public string concMg; 
        public short temperature;
        public ushort day_pover;
        public ushort day_test;
        public ushort period_archive;
        public ushort moto_hours;
        public ushort  coef_temp;
        public uint count_archive;
        public uint count_unread_archive;
        public byte discretnost; 

        /// <summary>
        /// The Modbus slave address used by every request. It starts at 0xFF, ReadModbus replaces
        /// it, and WriteModbus sends it as the value to store.
        /// </summary>
        public byte modbus_address = 0xFF;
        /// <summary>
        /// These serial settings are not passed anywhere in this class; OpenPort and
        /// OpenPortArchive use fixed values of the same kind.
        /// </summary>
        public int baudrate = 115200;
        public int databits = 8;
        public Parity parity = Parity.None;
        public StopBits stopBits = StopBits.One;
        public string portName;
        /// <summary>
        /// The value register 0x00 must hold for Identification to accept the device.
        /// </summary>
        short ID = 1041;

        /// <summary>
        /// Функция открытия порта  
        /// </summary>
        /// <returns>Результат открытия порта</returns>
        public bool OpenPort()
        {
            // The port name comes from portName. Speed, data bits, parity and stop bits are fixed
            // here, so the baudrate and related fields have no effect. The result is whatever
            // modbus.Open reports.
            return modbus.Open(portName, 115200, 8, Parity.None, StopBits.One, false);
        }
        /// <summary>
        /// Функция закрытия порта
        /// </summary>
        public void ClosePort()
        {
            modbus.Close();
        }

        /// <summary>
        /// Конвертация Uint16 в string согласно дискретности
        /// </summary>
        /// <param name="data">Входное значение</param>
        /// <param name="disc">Дискретность</param>
        /// <returns>Конвертированное значение</returns>
        string ConvertReadWithDiscret(UInt16 data, byte disc)
        {
            // Scales a raw unsigned register by the given divisor. For example, 1234 gives "1234"
            // at 1, "123.4" at 10 and "12.34" at 100, with the current culture's decimal
            // separator. Any other divisor, including 0, misses every case and returns the empty
            // string.
            string str = "";
            switch (disc)
            {
                case 1: str = Convert.ToString(data); break;
                case 10: str = (data / 10.0).ToString("F1"); break;
                case 100: str = (data / 100.0).ToString("F2"); break;
            }
            return str;
        }

        /// <summary>
        /// Конвертация порога (число со знаком) в string согласно текущей дискретности
        /// </summary>
        /// <param name="data">Входное значение</param>
        /// <returns>Конвертированное значение</returns>
        string ConvertReadWithDiscretPorogs(UInt16 data)
        {
            // Works like ConvertReadWithDiscret, but reads the register as a signed 16-bit value
            // and always uses the discret field, so thresholds can be negative. For example,
            // 0xFFF1 is -15 and shows as "-15", "-1.5" or "-0.15".
            string str = "";
            switch (discret)
            {
                case 1: str = Convert.ToString((short)data); break;
                case 10: str = ((short)data / 10.0).ToString("F1"); break;
                case 100: str = ((short)data / 100.0).ToString("F2"); break;
            }
            return str;
        }

        /// <summary>
        /// Конвертация 2 чисел Uint16 в 1 число Uint32
        /// </summary>
        /// <param name="resp1">Старшее число UInt16</param>
        /// <param name="resp2">Младшее чисоло UInt16</param>
        /// <returns>Сконвертация значения</returns>
        uint ConvertUINT32(UInt16 resp1, UInt16 resp2)
        {
            // Joins a high and a low register into one 32-bit value: high 0x0001 and low 0x0002
            // give 0x00010002, which is 65538. The low word must be the second argument;
            // ConvertWriteDeviceNumber and ConvertWriteDate split values back in the same order.
            uint[] number1 = new uint[2];
            number1[0] = Convert.ToUInt32(resp1);
            number1[1] = Convert.ToUInt32(resp2);

            number1[0] = number1[0] << 16; //Смещение на регистр вперед (в начало)            
            number1[0] = number1[0] + number1[1];

            return number1[0];
        }
        
        /// <summary>
        /// Конвертация 3 регистров в версии прибора
        /// </summary>
        /// <param name="resp1">Версия аппаратной части</param>
        /// <param name="resp2">Версия загрузчика</param>
        /// <param name="resp3">Версия прошивки</param>
        void ConvertReadVersion(UInt16 resp1, UInt16 resp2, UInt16 resp3)
        {
            // Each register becomes lowercase hex text without padding (0x0104 gives "104"), and
            // VersionToString then splits that text into two byte values. The results land in
            // version[0] to version[2].
            string[] str = new string[3];            

            str[0] = Convert.ToString(resp1, 16);
            str[1] = Convert.ToString(resp2, 16);
            str[2] = Convert.ToString(resp3, 16);

            version[0] = VersionToString(str[0]);
            version[1] = VersionToString(str[1]);
            version[2] = VersionToString(str[2]);
        }
        
        string VersionToString(string version)
        {
            // 0xFFFF arrives as "ffff" and is shown as absent. Any other value is read as two
            // bytes: the high byte is the major part and the low byte the minor part.
            if (version != "ffff")
            {
                //Разделяем пополам строку
                string[] str1 = new string[2];
                // A shorter hex string gets leading zeros up to four digits, so that the first two
                // digits are the high byte: 0x104 becomes "0104" and 0x5 "0005".
                while (version.Length < 4)
                {
                    version = "0" + version;
                }
                str1[0] = version.Remove(2, 2);
                str1[1] = version.Remove(0, 2);

                //Конвертируем каждую половину считая ее как HEX число
                //Записывая в string результат конвертации
                int num = int.Parse(str1[0], System.Globalization.NumberStyles.HexNumber);
                // Each byte is printed in decimal and padded to two digits, so 0x0A0C becomes
                // "v.10.12" and 0x0104 becomes "v.01.04".
                str1[0] = num.ToString();
                num = int.Parse(str1[1], System.Globalization.NumberStyles.HexNumber);
                str1[1] = num.ToString();

                //Проверка на длину строк
                if (str1[0].Length < 2) str1[0] = "0" + str1[0];
                if (str1[1].Length < 2) str1[1] = "0" + str1[1];

                //Запись результата
                version = "v." + str1[0] + "." + str1[1];
            }
            else
            {
                version = "Отсутствует";
            }
            return version;
        }
        
        //bit.0 и bit.1 – дискретность
	    //bit.2 и bit.3 –зарезервировано
	    //bit.4 и bit.5 – единицы измерения
	    //bit.6 и bit.7 -зарезервировано
        void ConvertReadEdIzmAndDiscret(UInt16 resp, ref byte discr, ref string ed)
        {
            // On a little-endian machine the register's low byte becomes bits 0 to 7 of the
            // BitArray, so bits[i] is bit i of the register. Bits 0 and 1 pick the divisor:
            // neither set gives 1, only bit 0 gives 10, and bit 1 set gives 100 whatever bit 0 is.
            // Bits 4 and 5 pick the unit: only bit 4 and only bit 5 name one unit each, and both
            // set or both clear give "мг/м3". For example, 0x0021 gives divisor 10 and "ppm".
            byte[] buffer = BitConverter.GetBytes(resp);
            BitArray bits = new BitArray(buffer);

            //Определение дискретности
            if (!bits[0] && !bits[1])
            {
                 discr = 1;
            }
            else if (bits[0] && !bits[1])
            {
                discr = 10;
            }
            else
            {
                discr = 100;
            }

            //Определение единиц измерения
            if (!bits[5] && bits[4])
            {
                ed = "%об.д.";
            }
            else if (bits[5] && !bits[4])
            {
                ed = "ppm";
            }
            else
            {
                ed = "мг/м3";
            }
        }

        void ConvertReadFormula(UInt16 resp1, UInt16 resp2, UInt16 resp3, ref string formul)
        {
            // Each register supplies two ASCII characters, low byte first on a little-endian
            // machine, so 0x4241 gives "AB". The six characters are joined and cut at the first
            // zero byte. If no zero byte is present, all six are kept.
            byte[] str1 = BitConverter.GetBytes(resp1);
            byte[] str2 = BitConverter.GetBytes(resp2);
            byte[] str3 = BitConverter.GetBytes(resp3);
            formul = Encoding.ASCII.GetString(str1) + Encoding.ASCII.GetString(str2) + Encoding.ASCII.GetString(str3);
            string[] str = formul.Split('\0'); //Парсим строку до первого 00
            formul = str[0];
        }
        ///////////////////////////////////////////////////////
        //                Функции чтения данных              //
        ///////////////////////////////////////////////////////
        /// <summary>
        /// Идентификация устройства
        /// </summary>
        /// <returns>Результат попытки чтения</returns>
        public bool Identification()
        {
            // Up to three attempts, with a 200 ms pause after each failed exchange. A reply with
            // the wrong ID ends the method at once, without retrying.
            byte repeat = 3;
            while(repeat != 0)
            {
                if (modbus.SendFc3Ushort(modbus_address, RegAddr_DevID, 6, ref response))               //Запрашиваем регистры с 0 по 5
                {
                    if (response[0] != ID)
                    {
                        message = "Вы подключили не ПГ-411";
                     return false;
                    }
                    else
                    {
                        // Registers 0x03 to 0x05 are the version block. version[2], the firmware
                        // text such as "v.04.02", is split on '.', so part [1] is the major number
                        // and part [2] the minor number.
                        ConvertReadVersion(response[3], response[4], response[5]);
                        // A major number of 4 or more selects layout 2, which moves the archive
                        // period to 0x25 and the two resource registers to 0x2B and 0x2C.
                        // Otherwise a minor number above 7 selects layout 1, which moves only the
                        // archive period. For example, "v.03.08" gives newSoft 1 and "v.03.07"
                        // gives 0; newSoft 0 leaves the addresses as they are.
                        if(Convert.ToInt32(version[2].Split('.')[1]) >= 4)
                        {
                            RegAddr_Period_Archive = 0x25;
                            RegAddr_Resource_ACP = 0x2B;
                            RegAddr_Resource_Time = 0x2C;
                            newSoft = 2;
                        }
                        else if (Convert.ToInt32(version[2].Split('.')[1]) > 3 | Convert.ToInt32(version[2].Split('.')[2]) > 7)
                        {
                            RegAddr_Period_Archive = 0x25;
                            newSoft = 1;
                        }
                        else newSoft = 0;
                       
                        return true;
                    }
                }
                else
                {
                    Thread.Sleep(200);
                }
                repeat--;
            }
            // Reached only after three failed exchanges; the Modbus layer's own status text is
            // appended to the message.
            message = "Не удалось подключить устройство.\n" + modbus.modbusStatus;
            return false;
        }
        public bool ReadFullEmkost()
        {
            // SendFc3 fills the signed buffer, so the capacity is shown as a signed number.
            if (modbus.SendFc3(modbus_address, RegAddr_EmkostAKB, 1, ref signedResponse))
            {
                fullEmkostAKB = signedResponse[0].ToString();
                return true;
            }
            else
            {
                return false;
            }
        }
        public bool ReadProcent()
        {
            // Reads register 0x28 through RegAddr_ProcentAKB, an address Identification does not
            // move.
            if (modbus.SendFc3(modbus_address, RegAddr_ProcentAKB, 1, ref signedResponse))
            {
                procentAKB = signedResponse[0].ToString();
                return true;
            }
            else
            {
                return false;
            }
        }
        public bool ReadTempAndCoef()
        {
            // This reads 20 registers from 0x32: 8 signed temperatures, then, past Temp9 and
            // Temp10, the 8 coefficients from response[10], which is register 0x3C.
            if (modbus.SendFc3Ushort(modbus_address, RegAddr_Temp1, 20, ref response))
            {
                for(int i = 0; i < 8; i++){
                    tempetatures[i] = (short)response[i];
                    coef[i] = response[i+10];
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool ReadLinear()
        {
            // Sixteen registers from 0x57: the first eight are concentration points and the next
            // eight their coefficients, copied in pairs by index.
            if (modbus.SendFc3Ushort(modbus_address, RegAddr_Conc1, 16, ref response))
            {
                for (int i = 0; i < 8; i++)
                {
                    linear[i] = response[i];
                    coefLinear[i] = response[i + 8];
                }
                
                return true;
            }
            else
            {
                return false;
            }
        }
        public bool ReadDeviceNumber()
        {
            // Two registers, high word first, which ConvertUINT32 combines into the serial number.
            if (modbus.SendFc3Ushort(modbus_address, RegAddr_SN_HI, 2, ref response))
            {
                device_number = ConvertUINT32(response[0], response[1]);
                return true;
            }
            else
            {
                return false;
            }
        }
        public bool ReadVersion()
        {
            // Three registers from 0x03 with the hardware, boot loader and firmware versions.
            // Unlike Identification, this changes neither newSoft nor any register address.
            if (modbus.SendFc3Ushort(modbus_address, RegAddr_HW, 3, ref response))
            {
                ConvertReadVersion(response[0], response[1], response[2]);
                return true;
            }
            else
            {
                return false;
            }
        }

        public void ConvertReadStatus(UInt16 resp, ref string[] statusList)
        {
            // Sets statusList[i] to the text for each set bit i; entries for clear bits keep
            // whatever the caller put there. The caller's array therefore needs at least 16
            // entries. A zero register changes nothing.
            if (resp != 0)
            {
                byte[] buffer = BitConverter.GetBytes(resp);
                BitArray bits = new BitArray(buffer);
                for (int i = 0; i < bits.Length; i++)
                {
                    if (bits[i])
                    {
                        statusList[i] = status[i];
                    }
                }
            }
        }
        public void ConvertReadError(UInt16 resp, ref string[] errorList)
        {
            // Works like ConvertReadStatus, except that a zero register writes the no-errors text
            // into errorList[0] instead of leaving the array untouched.
            if (resp != 0)
            {
                byte[] buffer = BitConverter.GetBytes(resp);
                BitArray bits = new BitArray(buffer);
                for (int i = 0; i < bits.Length; i++)
                {
                    if (bits[i])
                    {
                        errorList[i] = errors[i];
                    }
                }
            }
            else
                errorList[0] = "Отсутствуют";
        }
        public bool ReadStatus(ref string[] statusList)
        {
            if (modbus.SendFc3Ushort(modbus_address, RegAddr_Status, 1, ref response)) //регистр 7 (0x07) 
            {
                ConvertReadStatus(response[0], ref statusList);
                return true;
            }
            else
                return false;
        }
        public bool ReadError(ref string[] errorList)
        {
            if (modbus.SendFc3Ushort(modbus_address, RegAddr_Er, 1, ref response)) //регистр 8 (0x08) 
            {
                ConvertReadError(response[0], ref errorList);
                return true;
            }
            else
                return false;
        }
        public bool ReadConc()
        {
            // Reads registers 0x09 and 0x0A together and scales both with the current discret;
            // while discret is still 0, both strings come back empty.
            if (modbus.SendFc3Ushort(modbus_address, RegAddr_Conc, 2, ref response))              //Запрашиваем регистры с 9 по 10
            {
                conc = ConvertReadWithDiscret(response[0], discret);
                concMg = ConvertReadWithDiscret(response[1], discret);
                return true;
            }
            else
            {
                return false;
            }
        }
        public bool ReadConcMg()
        {
            // Reads only register 0x0A; ReadConc already fetches it when both values are needed.
            if (modbus.SendFc3Ushort(modbus_address, RegAddr_Conc_Mg, 1, ref response))
            {
                concMg = ConvertReadWithDiscret(response[0], discret);
                return true;
            }
            else
            {
                return false;
            }
        }
        public bool ReadCalibConc()
        {
            if (modbus.SendFc3Ushort(modbus_address, RegAddr_Conc_Calib, 1, ref response))
            {
                conc_calib = ConvertReadWithDiscret(response[0], discret);
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool ReadPorog()
        {
            // Three consecutive thresholds at 0x13 to 0x15, each read as signed by
            // ConvertReadWithDiscretPorogs.
            if (modbus.SendFc3Ushort(modbus_address, RegAddr_porog1, 3, ref response))
            {
                porogs[0] = ConvertReadWithDiscretPorogs(response[0]);
                porogs[1] = ConvertReadWithDiscretPorogs(response[1]);
                porogs[2] = ConvertReadWithDiscretPorogs(response[2]); 
                
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool ReadDayPover()
        {
            if (modbus.SendFc3Ushort(modbus_address, RegAddr_Day_Pover, 1, ref response))
            {
              day_pover = response[0];
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool ReadACP()
        {
            // Reads 0x16 to 0x18 as signed values into acp[0] to acp[2].
            if (modbus.SendFc3(modbus_address, RegAddr_ACP_0, 3, ref signedResponse))
            {
                acp[0] = signedResponse[0];
                acp[1] = signedResponse[1];
                acp[2] = signedResponse[2];
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool ReadDiap()
        {
            if (modbus.SendFc3Ushort(modbus_address, RegAddr_Diap_Izm, 1, ref response))
            {
                diap_izm = ConvertReadWithDiscret(response[0], discret);
                return true;
            }
            else
            {
                return false;
            }
        }
        public bool ReadTemperature()
        {
            // A signed read, so temperatures below zero come through: register value 0xFFF6 yields
            // -10.
            if (modbus.SendFc3(modbus_address, RegAddr_Temp, 1, ref signedResponse)) 
            {
                temperature = signedResponse[0];
                return true;
            }
            else
            {
                return false;
            }
        }
      
        public bool ReadEdIzmAndDiscret()
        {
            // Sets discret and the unit text. Every ConvertReadWithDiscret call in this class
            // depends on discret, so this has to run before other scaled reads.
            if (modbus.SendFc3Ushort(modbus_address, RegAddr_EdIzm_Discret, 1, ref response))
            {
                ConvertReadEdIzmAndDiscret(response[0], ref discret, ref unit); //конвертирование дискретности
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool ReadPeriodArchive()
        {
            // Uses the current RegAddr_Period_Archive, which Identification may have moved from
            // 0x28 to 0x25.
            if (modbus.SendFc3Ushort(modbus_address, RegAddr_Period_Archive, 1, ref response))
            {
                period_archive = response[0];
                return true;
            }
            else
            {
                return false;
            }
        }
        public bool ReadMotoHours()
        {
            if (modbus.SendFc3Ushort(modbus_address, RegAddr_Moto_Hour, 1, ref response))
            {
                moto_hours = response[0];
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool ReadDate()
        {
            // The two registers hold a count of seconds, high word first, added to the fixed start
            // instant built here. A count of 3600 lands one hour after that instant. No time zone
            // is applied.
            if (modbus.SendFc3Ushort(modbus_address, RegAddr_Date_HI, 2, ref response))
            {
                dateTime = new DateTime(1970,1,1, 0,0,0,0).AddSeconds(Convert.ToDouble(ConvertUINT32(response[0], response[1])));
                return true;
            }
            else
            {
                return false;
            }
        }
        public bool ReadModbus()
        {
            // Convert.ToByte throws OverflowException for values above 255. In that case a message
            // box is shown, the old modbus_address is kept, and the method still returns true
            // because the exchange itself succeeded.
            if (modbus.SendFc3Ushort(modbus_address, RegAddr_MB, 1, ref response))
            {
                try
                {
                    modbus_address = Convert.ToByte(response[0]);
                }
                catch
                {
                    MessageBox.Show("Модбас-адрес слишком большой", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool ReadCoefTemp()
        {
            if (modbus.SendFc3Ushort(modbus_address, RegAddr_Coef_Corr_Temp, 1, ref response))
            {
                coef_temp = response[0];
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool ReadCountArchive()
        {
            // The high word is at 0x26 and the low word at 0x27.
            if (modbus.SendFc3Ushort(modbus_address, RegAddr_Count_Archive_HI, 2, ref response))
            {
                count_archive = ConvertUINT32(response[0], response[1]);
                return true;
            }
            else
            {
                return false;
            }
        }
        public bool ReadCountUnreadArchive()
        {
            // The high word is at 0x30 and the low word at 0x31.
            if (modbus.SendFc3Ushort(modbus_address, RegAddr_Unread_Archive_HI, 2, ref response))
            {
                count_unread_archive = ConvertUINT32(response[0], response[1]);
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool ReadDeadZone()
        {
            if (modbus.SendFc3Ushort(modbus_address, RegAddr_Dead_Zone, 1, ref response))
            {
              dead_zone = ConvertReadWithDiscret(response[0], discret);
                return true;
            }
            else
            {
                return false;
            }
        }
        public bool ReadFormula()
        {
            // Three registers holding six ASCII characters, decoded by ConvertReadFormula.
            if (modbus.SendFc3Ushort(modbus_address, RegAddr_Formula, 3, ref response))
            {
                ConvertReadFormula(response[0], response[1], response[2], ref formula);
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool ReadVoltage()
        {
            // Register 0x29 (41). Newer firmware (newSoft above 0) reports tenths and older
            // firmware thousandths: 37 gives "3.7" on newer firmware and 3700 gives "3.7" on
            // older. The result uses the current culture's format.
            if (modbus.SendFc3Ushort(modbus_address, RegAddr_Voltage, 1, ref response))
            {
                if (newSoft > 0)
                    voltage = (Convert.ToDouble(response[0]) / 10.0).ToString();
                else
                    voltage = (Convert.ToDouble(response[0]) / 1000.0).ToString();
                return true;
            }
            else
            {
                return false;
            }
        }
        public bool ReadResurs()
        {
            if (modbus.SendFc3Ushort(modbus_address, RegAddr_Resource_ACP, 2, ref response))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool ReadConfiguration()
        {
            // Reads the thirteen registers 0x0B to 0x17 in one exchange. response[0] is the
            // calibration concentration, response[1..3] the formula, response[4] units and
            // discreteness, response[5] molar mass, response[6] range, response[7] dead zone,
            // response[8..10] the thresholds and response[11..12] acp[0] and acp[1].
            // WriteConfiguration sends the same layout back.
            if (modbus.SendFc3Ushort(modbus_address, RegAddr_Conc_Calib, 13, ref response))
            {
                ConvertReadFormula(response[1], response[2], response[3], ref formula);
                // discret is updated here, so the calibration concentration, range, dead zone and
                // thresholds below are scaled with the new value.
                ConvertReadEdIzmAndDiscret(response[4], ref discret, ref unit); //конвертирование ед. изм и дискретности
                conc_calib = ConvertReadWithDiscret(response[0], discret);
                // Molar mass is always in hundredths, whatever discret is: 2801 becomes 28.01 in
                // the current culture's format.
                molar = ConvertReadWithDiscret(response[5], 100); 
                diap_izm = ConvertReadWithDiscret(response[6], discret);
                dead_zone = ConvertReadWithDiscret(response[7], discret);
                porogs[0] = ConvertReadWithDiscretPorogs(response[8]);
                porogs[1] = ConvertReadWithDiscretPorogs(response[9]);
                porogs[2] = ConvertReadWithDiscretPorogs(response[10]); 
                acp[0] = (short)response[11];
                acp[1] = (short)response[12];
                return true;
            }
            else
            {
                return false;
            }

        }        
        public bool ReadInformation()
        {
            // Registers 0x01 to 0x05: the serial number high and low words, then the three version
            // registers. newSoft and the addresses are left unchanged.
            if (modbus.SendFc3Ushort(modbus_address, RegAddr_SN_HI, 5, ref response))              //Запрашиваем регистры с 1 по 5
            {
                device_number = ConvertUINT32(response[0], response[1]);
                ConvertReadVersion(response[2],  response[3], response[4]);
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Функция чтения всех данных с устройства
        /// </summary>
        /// Чтение порогов
        /// Чтение Дискретности, единиц измерения, формулы считателя
        /// Чтение ACP
        /// Чтение диапазона
        public bool ReadAll(ref string[] statusList, ref string[] errorList)
        {
            // A 50-entry array replaces the shared buffer for the 49-register read, and it stays
            // in place afterwards.
            response = new ushort[50];
            // This reads registers 0x01 to 0x31 in one request, so response[i] holds register i +
            // 1. For example, response[14] is register 0x0F and response[35] is register 0x24.
            if (modbus.SendFc3Ushort(modbus_address, RegAddr_SN_HI, 49, ref response)) // с 1 по 49
            {
                device_number = ConvertUINT32(response[0], response[1]);
                ConvertReadVersion(response[2], response[3], response[4]);
                ConvertReadStatus(response[6], ref statusList);
                ConvertReadError(response[7], ref errorList);
                // The units and discreteness register (response[14]) is decoded before any scaled
                // value, so conc, concMg, conc_calib, range, dead zone, thresholds and hysteresis
                // below all use the fresh discret.
                ConvertReadEdIzmAndDiscret(response[14], ref discret, ref unit);
                conc = ConvertReadWithDiscret(response[8], discret);
                concMg = ConvertReadWithDiscret(response[9], discret);
                conc_calib =ConvertReadWithDiscret( response[10], discret);
                ConvertReadFormula(response[11], response[12], response[13], ref formula);
                molar = ConvertReadWithDiscret(response[15], 100);
                diap_izm = ConvertReadWithDiscret(response[16], discret);
                dead_zone = ConvertReadWithDiscret(response[17], discret);
                porogs[0] = ConvertReadWithDiscretPorogs(response[18]); 
                porogs[1] = ConvertReadWithDiscretPorogs(response[19]);
                porogs[2] = ConvertReadWithDiscretPorogs(response[20]); 
                acp[0] = (short)response[21];
                acp[1] = (short)response[22];
                acp[2] = (short)response[23];
                temperature = (short)response[24];
                coef_temp = response[25];
                moto_hours = response[26];
                // response[27] and response[28] are registers 0x1C and 0x1D; the seconds count is
                // added to the same start instant as in ReadDate.
                dateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0).AddSeconds(Convert.ToDouble(ConvertUINT32(response[27], response[28])));
                day_pover = response[35];
                // With newer firmware, 0x25 is the archive period and 0x28 the battery percent.
                // With older firmware, 0x28 is taken as the archive period and the percent is not
                // updated. In both cases the archive count comes from 0x26 to 0x27 and the voltage
                // from 0x29; only the voltage scale differs.
                if (newSoft > 0)
                {
                    period_archive = response[36];
                    count_archive = ConvertUINT32(response[37], response[38]);
                    procentAKB = response[39].ToString();
                    voltage = (Convert.ToDouble(response[40]) / 10.0).ToString();
                }
                else
                {
                    count_archive = ConvertUINT32(response[37], response[38]);
                    period_archive = response[39];
                    voltage = (Convert.ToDouble(response[40]) / 1000.0).ToString();
                }
                // response[41] is register 0x2A (42), response[46] is 0x2F, and response[47..48]
                // are 0x30 and 0x31.
                fullEmkostAKB = response[41].ToString(); //Полная емкость аккумулятора
                hysteresis = ConvertReadWithDiscret(response[46], discret);
                count_unread_archive = ConvertUINT32(response[47], response[48]);
            // A 200 ms pause before the next request, the same gap used between consecutive
            // exchanges throughout this class.
            Thread.Sleep(200);
                // The second block starts at 0x32. It holds 8 signed temperature points, then 8
                // coefficients from response[10] (0x3C). The password is at response[23], which is
                // register 0x49.
                if (modbus.SendFc3Ushort(modbus_address, RegAddr_Temp1, 24, ref response))  // с 50 по 73
                {
                    for (int i = 0; i < 8; i++)
                    {
                        tempetatures[i] = (short)response[i];
                        coef[i] = response[i + 10];
                    }
                    password = response[23];
                }
                else
                {
                    // A failure of the second request returns false, but the fields from the first
                    // block have already been updated by then.
                    return false;
                }
                Thread.Sleep(200);
                // The concentration point block at 0x57 is read only when newSoft is above 0. If
                // it fails, ReadAll returns false even though all earlier fields were already
                // updated.
                if(newSoft >0)
                    if (!ReadLinear())
                    {
                        return false;
                    }
                return true;
                
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// Функция чтения данных из входных регистров
        /// </summary>
        public bool ReadInput(ref string[] statusList, ref string[] errorList)
        {
            // Reads the 35 registers 0x07 to 0x29 that change during operation; each index is the
            // register minus 7. So response[17] is 0x18, response[18] is 0x19, response[21..22]
            // are 0x1C and 0x1D, response[33] is 0x28 and response[34] is 0x29. conc is scaled
            // with whatever discret an earlier read set.
            response = new ushort[35];
            if (modbus.SendFc3Ushort(modbus_address, RegAddr_Status, 35, ref response)) //регистр 7 (0x07)  
            {
                ConvertReadStatus(response[0], ref statusList);
                ConvertReadError(response[1], ref errorList);
                conc = ConvertReadWithDiscret(response[2], discret);
                concMg = ConvertReadWithDiscret(response[3], discret); 
                acp[2] = (short)response[17];
                temperature = (short)response[18];
                dateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0).AddSeconds(Convert.ToDouble(ConvertUINT32(response[21], response[22])));
                // As in ReadAll, the battery percent is taken from 0x28 only with newer firmware;
                // on older firmware that register is skipped here.
                if (newSoft > 0)
                {
                    procentAKB = response[33].ToString();
                    voltage = (Convert.ToDouble(response[34]) / 10.0).ToString();
                }
                else
                    voltage = (Convert.ToDouble(response[34]) / 1000.0).ToString();
                return true;
            }
            else
                return false;
        }

        public bool ReadPassword()
        {
            if (modbus.SendFc3Ushort(modbus_address, RegAddr_Password, 1, ref response))              
            {
                password = response[0];
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool ReadHysteresis()
        {
            if (modbus.SendFc3Ushort(modbus_address, RegAddr_Hysteresis, 1, ref response))
            {
                hysteresis = ConvertReadWithDiscret(response[0], discret);
                return true;
            }
            else
            {
                return false;
            }
        }

        ///////////////////////////////////////////////////////
        //                Функции записи данных              //
        ///////////////////////////////////////////////////////
        void ConvertWriteFormula(string str)
        {
            // Packs up to six ASCII characters two per register, with the second character in the
            // high byte, mirroring ConvertReadFormula: "AB" gives 0x4241. Each byte becomes hex
            // text without padding, and unused slots stay "0". So "A" gives 0x0041 followed by
            // zero registers, which the read side strips. More than six characters run past the
            // num array and throw.
            byte[] buffArr = Encoding.ASCII.GetBytes(str);
            string[] num = new string[6] { "0","0","0","0","0","0"};
            for (int i = 0; i < buffArr.Length;  i++)
            {
                num[i] = buffArr[i].ToString("X");
            }
            writeFormula[0] = Convert.ToUInt16(Convert.ToInt32(num[1] + num[0], 16));
            writeFormula[1] = Convert.ToUInt16(Convert.ToInt32(num[3] + num[2], 16));
            writeFormula[2] = Convert.ToUInt16(Convert.ToInt32(num[5] + num[4], 16));
        }
        /// <summary>
        /// Конвертация string привычного вида числа в UInt16, с учетом дискретности
        /// </summary>
        /// <param name="data">Входные данные (Задаваемый порог считателя)</param>
        UInt16 ConvertWriteWithDiscret(string data, byte disc)
        {
            UInt16 resp = 0;
            try
            {
                // The value is scaled by joining its digits around a comma, so the decimal
                // separator must be ','. "12,5" at discreteness 10 gives 125, "7" at
                // discreteness 100 gives 700 and "1,5" gives 150.
                if (disc != 1)
                {
                    string[] str = data.Split(',');
                    if (str.Length < 2)
                    {
                        if (disc != 100)
                            resp = (UInt16)Convert.ToInt16(str[0] + "0");
                        else
                            resp = (UInt16)Convert.ToInt16(str[0] + "00");
                    }
                    else
                    {
                        if (str[1].Length < 2 && disc == 100)
                            resp = (UInt16)Convert.ToInt16(str[0] + str[1] + "0");
                        else
                            resp = (UInt16)Convert.ToInt16(str[0] + str[1]);
                    }
                }
                else
                {
                    // Parsing goes through Int16, so negative values are stored in two's
                    // complement. "-1,5" at discreteness 10 becomes 0xFFF1, which
                    // ConvertReadWithDiscretPorogs reads back as -1.5.
                    resp = (UInt16)Convert.ToInt16(data);
                }
            }
            catch (Exception ex)
            {
                // Text that does not parse, or that falls outside -32768 to 32767, is not written.
                throw new FormatException("Недопустимое значение: " + data, ex);
            }
            return resp;
        }
        /// <summary>
        /// Конвертация UINT32 в 2 регистра UINT16
        /// </summary>
        /// <returns>2 конвертированных регистра</returns>
        UInt16[] ConvertWriteDeviceNumber()
        {
            // Splits device_number back into two registers in the order ConvertUINT32 reads them:
            // resp[0] is the high word and resp[1] the low word, so 65538 gives {1, 2}. The byte
            // offsets assume a little-endian machine.
            UInt16[] resp = new UInt16[2];

            byte[] buffer = BitConverter.GetBytes(device_number);

            resp[1] = BitConverter.ToUInt16(buffer, 0);
             resp[0] = BitConverter.ToUInt16(buffer, 2);
            
            return resp;
        }

        UInt16 ConvertWriteEdIzmAndDiscret(ref byte discr, ref string ed)
        {
            UInt16 regOut = 0;
            // Builds the units and discreteness register from the same bit positions
            // ConvertReadEdIzmAndDiscret decodes. A divisor or unit missing from the switches
            // leaves its bits clear. On reading back, clear divisor bits mean 1 and clear unit
            // bits mean "мг/м3". For example, divisor 10 and "ppm" set bits 0 and 5, which gives
            // 0x0021.
            BitArray bits = new BitArray(16);

            bits[2] = false;//зарезервированный бит
            bits[3] = false; //зарезервированный бит
            bits[6] = false; //зарезервированный бит
            bits[7] = false; //зарезервированный бит

            //Установка дискретности
            switch (discr)
            {
                case 1:
                    {
                        bits[1] = false;
                        bits[0] = false;
                        break;
                    }
                case 10:
                    {
                        bits[1] = false;
                        bits[0] = true;
                        break;
                    }
                case 100:
                    {
                        bits[1] = true;
                        bits[0] = false;
                        break;
                    }
            }
            //Установка единиц измерения
            switch (ed)
            {
                case "%об.д.":
                    {
                        bits[5] = false;
                        bits[4] = true;
                        break;
                    }
                case "ppm":
                    {
                        bits[5] = true;
                        bits[4] = false;
                        break;
                    }
                case "мг/м3":
                    {
                        bits[5] = true;
                        bits[4] = true;
                        break;
                    }
            }
            //Конвертация массива битов в число
            for (int a = 0; a < 16; a++)
            {
                if (bits[a])
                {
                    regOut |= (UInt16)(1 << a);
                }
            }
            return regOut;
        }

        UInt16[] ConvertWriteDate()
        {
            UInt16[] resp = new UInt16[2];

            // Counts whole seconds from the same start instant ReadDate uses and casts the count
            // to uint. The count is then split with the high word in resp[0] and the low word in
            // resp[1], so 65541 seconds give {1, 5}.
            uint num = (uint)((dateTime - new DateTime(1970, 1, 1)).TotalSeconds);

            byte[] buffer = BitConverter.GetBytes(num);

            resp[1] = BitConverter.ToUInt16(buffer, 0);
            resp[0] = BitConverter.ToUInt16(buffer, 2);

            return resp;
        }

        string ConvertCalibErr(short num)
        {
            // Maps the signed calibration result from register 0x2E to a text. Codes 32, 33 and 36
            // to 38, and codes 48 to 54, select messages, and the two groups share texts: 32 and
            // 48 both give calibErrors[1], and 38 and 54 both give calibErrors[7]. Codes 34 and
            // 35, and every other value, return "err".
            switch (num)
            {
                case 0: return calibErrors[0];
                case 32: return calibErrors[1];
                case 33: return calibErrors[2];
                case 36: return calibErrors[5];
                case 37: return calibErrors[6];
                case 38: return calibErrors[7];
                case 48: return calibErrors[1];
                case 49: return calibErrors[2];
                case 50: return calibErrors[3];
                case 51: return calibErrors[4];
                case 52: return calibErrors[5];
                case 53: return calibErrors[6];
                case 54: return calibErrors[7];
                    default: return "err";
            }
        }



        /// <summary>
        /// Функция записи емкости аккумулятора на устройство
        /// </summary>
        public bool WriteEmkost()
        {
            // Convert.ToUInt16 parses the text. Text that is not a whole number from 0 to 65535
            // throws before anything is sent.
            response[0] = Convert.ToUInt16(fullEmkostAKB); //регистр емкости с новым значением, новый аккумулятор 
            if (modbus.SendFc6(modbus_address, RegAddr_EmkostAKB, response[0]))
            {                
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool WriteHysteresis()
        {
            // Scaled with the current discret, the same divisor ReadAll and ReadHysteresis use to
            // display it.
            response[0] = ConvertWriteWithDiscret(hysteresis, discret);
            if (modbus.SendFc6(modbus_address, RegAddr_Hysteresis, response[0]))
            {
                return true;
            }
            else
                return false;
        }
        
        public bool WritePassword()
        {
            response[0] = password; 
            if (modbus.SendFc6(modbus_address, RegAddr_Password, response[0]))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public bool WriteDayPover()
        {
            response[0] = day_pover;
            if (modbus.SendFc6(modbus_address, RegAddr_Day_Pover, response[0]))
            {
                return true;
            }
            else
                return false;
        }

        public bool WriteCoefTemp()
        {
            // Two block writes: eight temperature points to 0x32 to 0x39, then, after 200 ms,
            // eight coefficients to 0x3C to 0x43. The second write is skipped if the first fails.
            // Registers 0x3A to 0x3B and 0x44 to 0x45 are not touched.
            for (int i = 0; i < 8; i++)
            {
                // The cast keeps the bits of a signed temperature, so -10 is sent as 0xFFF6.
                response[i] = (ushort)tempetatures[i];
            }
            if (modbus.SendFc16Ushort(modbus_address, RegAddr_Temp1, 8, response))
            {
                for (int i = 0; i < 8; i++)
                {
                    response[i] = coef[i];
                }
                Thread.Sleep(200);
                if (modbus.SendFc16Ushort(modbus_address, RegAddr_Coef1, 8, response))
                    return true;
            }
            return false;
        }


        public bool WriteLinear()
        {
            // Packs the same 16-register layout ReadLinear reads: points in response[0..7] and
            // coefficients in response[8..15]. response must hold at least 16 entries, which
            // depends on the last method that replaced it.
            for (int i = 0; i < 8; i++)
            {
                response[i] = linear[i];
                response[i + 8] = coefLinear[i];
            }

            if (modbus.SendFc16Ushort(modbus_address, RegAddr_Conc1, 16, response))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Функция записи серийного номера устройства
        /// </summary>
        public bool WriteDeviceNumber()
        {
            // Replaces the shared response with a two-element array. The high word goes to 0x01
            // and the low word to 0x02.
            response = ConvertWriteDeviceNumber();

            if (modbus.SendFc16Ushort(modbus_address, RegAddr_SN_HI, 2, response))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public bool WriteCalib(ushort value)
        {
            // Writes the given value to the concentration register without checking the result.
            // After 200 ms the calibration result at 0x2E is read as signed. The method returns
            // true whenever that read succeeds, and calibError then holds the decoded text.
            modbus.SendFc6(modbus_address, RegAddr_Conc, value);

            Thread.Sleep(200);
            if (modbus.SendFc3(modbus_address, RegAddr_Er_Calib, 1, ref signedResponse))
            {
                calibError = ConvertCalibErr(signedResponse[0]);
                return true;
            }
            else
            {
                return false;
            }
        }
        
        public bool WriteCalib0Service()
        {
            // Copies acp[2], which ReadACP, ReadAll and ReadInput take from register 0x18, into
            // register 0x16.
            if (modbus.SendFc6(modbus_address, RegAddr_ACP_0, (ushort)acp[2])) //запись регистра акп на сервисе
            {
                return true;
            }
            else
                return false;
        }

        public bool O2Calib0()
        {
            // A single write of a fixed value to the concentration register 0x09, the same
            // register WriteCalib writes to.
            if(modbus.SendFc6(modbus_address, RegAddr_Conc, 209))                //запись регистра калибровки нуля ПГ11 по кислороду
            {
                return true;
            }
            else
                return false;
        }
        public bool WriteConcCalib()
        {
            if (modbus.SendFc6(modbus_address, RegAddr_Conc_Calib, ConvertWriteWithDiscret(conc_calib, discret)))          //запись концентрации для калибровки
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// The molar mass text is parsed with the current culture and sent in hundredths: "28,01"
        /// in a comma-decimal culture gives 2801. Convert.ToUInt16 rounds the product and throws if
        /// it falls outside 0 to 65535.
        /// </summary>
        public bool WriteMolar()
        {
            //запись молярной массы
            if (modbus.SendFc6(modbus_address, RegAddr_Molar, Convert.ToUInt16(Convert.ToDouble(molar) * 100))) 
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public bool WritePorog()
        {
            //запись порогов
            response[0] = ConvertWriteWithDiscret(porogs[0], discret);
            response[1] = ConvertWriteWithDiscret(porogs[1], discret);
            response[2] = ConvertWriteWithDiscret(porogs[2], discret);
            // Thresholds 0x13 to 0x15 go out in one FC16 request. A threshold that fails to parse
            // has already thrown FormatException above, so nothing is sent in that case.
            if (modbus.SendFc16Ushort(modbus_address, RegAddr_porog1, 3, response)) 
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public bool WritePorog1()
        {
            //запись порогов
            response[0] = ConvertWriteWithDiscret(porogs[0], discret);
            // Sends only the first threshold, to 0x13, as a one-register FC16 request rather than
            // FC6; WritePorog2 and WritePorog3 do the same for 0x14 and 0x15.
            if (modbus.SendFc16Ushort(modbus_address, RegAddr_porog1, 1, response)) 
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public bool WritePorog2()
        {
            //запись порогов
            response[0] = ConvertWriteWithDiscret(porogs[1], discret);
            if (modbus.SendFc16Ushort(modbus_address, RegAddr_porog2, 1, response)) 
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public bool WritePorog3()
        {
            //запись порогов
            response[0] = ConvertWriteWithDiscret(porogs[2], discret);
            if (modbus.SendFc16Ushort(modbus_address, RegAddr_porog3, 1, response)) 
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public bool WriteDiap()
        {
            // The range is scaled with the current discret before it is sent with FC6.
            if (modbus.SendFc6(modbus_address, RegAddr_Diap_Izm, ConvertWriteWithDiscret(diap_izm, discret))) //запись диапазона
            { 
                return true;
            }
            else
            {
                return false;
            }
        }
        
        public bool WriteEdIzmAndDiscret()
        {   
            // Seven registers from 0x0F: units and discreteness, molar mass, range, dead zone and
            // the three thresholds. Every scaled value uses the discret that this same request
            // encodes, so the device gets a matching set.
            response[0] = ConvertWriteEdIzmAndDiscret(ref discret, ref unit);
            response[1] = Convert.ToUInt16(Convert.ToDouble(molar) * 100);
            response[2] = ConvertWriteWithDiscret(diap_izm, discret);
            response[3] = ConvertWriteWithDiscret(dead_zone, discret);
            response[4] = ConvertWriteWithDiscret(porogs[0], discret);
            response[5] = ConvertWriteWithDiscret(porogs[1], discret);
            response[6] = ConvertWriteWithDiscret(porogs[2], discret);
            //запись дискретности и единиц измерения, молярной массы, диапазона, порогов                                                                                
            if (modbus.SendFc16Ushort(modbus_address, RegAddr_EdIzm_Discret, 7, response)) 
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Uses the current RegAddr_Period_Archive, so for newer firmware Identification must have
        /// run for this to reach 0x25.
        /// </summary>
        public bool WritePeriodArchive()
        {
            //запись периода архива
            if (modbus.SendFc6(modbus_address, RegAddr_Period_Archive, period_archive)) 
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public bool WriteDate()
        {
            // Enters service mode, writes the two seconds registers at 0x1C to 0x1D, sends the
            // save command to the status register and then leaves service mode, with 200 ms
            // between steps. A failed step returns false at once, and no exit command is sent. The
            // result of ExitService is ignored.
            if (Service())
            {
                Thread.Sleep(200);
                response = ConvertWriteDate();
                if (modbus.SendFc16Ushort(modbus_address, RegAddr_Date_HI, 2, response))
                {
                    Thread.Sleep(200);
                    if (SaveDT())
                    {
                        Thread.Sleep(200);
                        ExitService();
                        return true;
                    }
                }
            }
            return false;
        }
        public bool WriteModbus()
        {
            // The current modbus_address is both the slave the request goes to and the value
            // written. If the field is changed first, the request is addressed to the new value.
            if (modbus.SendFc6(modbus_address, RegAddr_MB, modbus_address))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool WriteCoef()
        {
            if(modbus.SendFc6(modbus_address, RegAddr_Coef_Corr_Temp, coef_temp)) 
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public bool WriteDeadZone()
        {
            //запись мертвой зоны
            if (modbus.SendFc6(modbus_address, RegAddr_Dead_Zone, ConvertWriteWithDiscret(dead_zone, discret))) 
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public bool WriteFormula()
        {
            // ConvertWriteFormula fills writeFormula, which is copied into the first three
            // response slots and sent as one three-register request to 0x0C.
            ConvertWriteFormula(formula);
            response[0] = writeFormula[0];
            response[1] = writeFormula[1];
            response[2] = writeFormula[2];
            if (modbus.SendFc16Ushort(modbus_address, RegAddr_Formula, 3, response)) //запись формулы
            {
                return true;
            }
            else
                return false;
        }

        public bool WriteACP()
        {
            // acp[0] and acp[1] go to 0x16 and 0x17; the cast keeps the bits of negative values.
            response[0] = (ushort)acp[0]; 
            response[1] = (ushort)acp[1]; 
            if (modbus.SendFc16Ushort(modbus_address, RegAddr_ACP_0, 2, response)) //запись регистров акп и диапазона
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public bool WriteACP0()
        {
            response[0] = (ushort)acp[0];              
            if (modbus.SendFc16Ushort(modbus_address, RegAddr_ACP_0, 1, response)) //запись регистров акп и диапазона
            {
                return true;
            }
            else
                return false;
        }
        public bool WriteACPDiap()
        {
            response[0] = (ushort)acp[1];
            if (modbus.SendFc16Ushort(modbus_address, RegAddr_ACP_D, 1, response)) //запись регистров акп и диапазона
            {
                return true;
            }
            else
                return false;
        }

        public bool WriteConfiguration()
        {
            // A fresh 25-entry array replaces the shared buffer, and the thirteen registers 0x0B
            // to 0x17 are packed in the layout ReadConfiguration decodes. Every scaled value uses
            // the current discret, which ConvertWriteEdIzmAndDiscret encodes into response[4]
            // without changing it. A parse failure in any field throws before anything is sent.
            response = new ushort[25];

            response[0] = ConvertWriteWithDiscret(conc_calib, discret);
            ConvertWriteFormula(formula);
            response[1] = writeFormula[0];
            response[2] = writeFormula[1];
            response[3] = writeFormula[2];
            response[4] = ConvertWriteEdIzmAndDiscret(ref discret, ref unit);
            response[5] = Convert.ToUInt16(Convert.ToDouble(molar) * 100);
            response[6] = ConvertWriteWithDiscret(diap_izm, discret);
            response[7] = ConvertWriteWithDiscret(dead_zone, discret);
            response[8] = ConvertWriteWithDiscret(porogs[0], discret);
            response[9] = ConvertWriteWithDiscret(porogs[1], discret);
            response[10] = ConvertWriteWithDiscret(porogs[2], discret);
            response[11] = (ushort)acp[0];
            response[12] = (ushort)acp[1];

           if (modbus.SendFc16Ushort(modbus_address, RegAddr_Conc_Calib, 13, response))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool NewBattery()
        {
            // Enters service mode, waits 200 ms, writes a fixed command value to register 0x28,
            // waits 200 ms and leaves service mode. If service entry or the write fails, it
            // returns false without sending the exit command. The exit result itself is ignored.
            if (Service())
            {
                Thread.Sleep(200);
                if (!modbus.SendFc6(modbus_address, RegAddr_ProcentAKB, 0xBA7C))
                    return false;
            }
            else
                return false;
            Thread.Sleep(200);
            ExitService();
            return true;
        }

        private bool SaveDT()
        {
            // A command value written to the status register. WriteDate sends it after the time
            // registers are written, while the device is in service mode.
            if (modbus.SendFc6(modbus_address, RegAddr_Status, 0xDA7E))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        
        public bool ResetArchive()
        {
            // Enters service mode, writes a command value to the status register and then leaves
            // service mode. The exit result is ignored, so true means the first two writes
            // succeeded.
            if(Service())
            {
                Thread.Sleep(200);
                if (!modbus.SendFc6(modbus_address, RegAddr_Status, 0xBA7C))
                    return false;
            }
            else
                return false;
            Thread.Sleep(200);
            ExitService();
            return true;
        }


        #region Команды включения/выключения режимов/функций прибора

        public bool Archive()
        {
            // Each method in this region writes one fixed command value to the status register
            // 0x07, the same register ReadStatus reads. The methods from Default onward first
            // enter service mode and pause 200 ms, and none of them sends ExitService afterwards.
            if (modbus.SendFc6(modbus_address, RegAddr_Status, 8995))
            {
                return true;
            }
            else
                return false;
        }

        public bool Reset()
        {
            if (modbus.SendFc6(modbus_address, RegAddr_Status, 21076))
            {
                return true;
            }
            else
                return false;
        }

        public bool Service()
        {
            // Default, Save and the other service commands below, along with WriteDate, NewBattery
            // and ResetArchive, call this first and stop if it fails.
            if (modbus.SendFc6(modbus_address, RegAddr_Status, 21325))
            {
                return true;
            }
            else
                return false;
        }

        public bool ExitService()
        {
            // Writes zero to the status register; WriteDate, NewBattery and ResetArchive call it
            // as their last step.
            return modbus.SendFc6(modbus_address, RegAddr_Status, 0X00);
         }

        public bool Boot()
        {
            if (modbus.SendFc6(modbus_address, RegAddr_Status, 45063))
            {
                return true;
            }
            else
                return false;
        }

        public bool MotoCL()
        {
            if (modbus.SendFc6(modbus_address, RegAddr_Status, 23117))
            {
                return true;
            }
            else
                return false;
        }
        public bool IrOff()
        {
            if(modbus.SendFc6(modbus_address, RegAddr_Status, 4351))
            {
                return true;
            }
            else
                return false;
        }

        public bool Mute()
        {
            if (modbus.SendFc6(modbus_address, RegAddr_Status, 16510))
            {
                return true;
            }
            else
                return false;
        }

        public bool Sound()
        {
            if (modbus.SendFc6(modbus_address, RegAddr_Status, 20557))
            {
                return true;
            }
            else
                return false;
        }

        public bool Default()
        {
            if (Service())
            {
                Thread.Sleep(200);
                if (modbus.SendFc6(modbus_address, RegAddr_Status, 57082))
                {
                    return true;
                }
            }
            return false;
        }

        public bool Save()
        {
            if (Service())
            {
                Thread.Sleep(200);
                if (modbus.SendFc6(modbus_address, RegAddr_Status, 23294))
                {
                    return true;
                }
            }
            return false;
        }
        public bool Bias_ON()
        {
            if (Service())
            {
                Thread.Sleep(200);
                if (modbus.SendFc6(modbus_address, RegAddr_Status, 45477))
                {
                    return true;
                }
            }
            return false;
        }

        public bool Bias_OFF()
        {
            if(Service())
            {
                Thread.Sleep(200);
                if (modbus.SendFc6(modbus_address, RegAddr_Status, 45327))
                {
                    return true;
                }
            }
            return false;
        }
        public bool Autocaliz_On()
        {
            if (Service())
            {
                Thread.Sleep(200);
                if (modbus.SendFc6(modbus_address, RegAddr_Status, 41072))
                {
                    return true;
                }
            }
            return false;
        }
        public bool AutoCaliz_Off()
        {
            if (Service())
            {
                Thread.Sleep(200);
                if (modbus.SendFc6(modbus_address, RegAddr_Status, 44047))
                {
                    return true;
                }
            }
            return false;
        }

        public bool Unread_Null()
        {
            if (Service())
            {
                Thread.Sleep(200);
                if (modbus.SendFc6(modbus_address, RegAddr_Status, 48351))
                {
                    return true;
                }
            }
            return false;
        }

        #endregion
        #region Функции для скачивания архива ПГ-411
        //Функции чтения серийника, времени и архива программой MiniTerm

        private bool OpenPortArchive(string portName)
        {
            // Configures and opens the raw port only when it is not already open; an exception
            // from Open returns false. With ReadTimeout set to 300 ms, each ReadByte in
            // SendCommandArchive waits at most that long.
            if (!serialPort.IsOpen)
            {
                serialPort.PortName = portName;
                serialPort.BaudRate = 115200;
                serialPort.DataBits = 8;
                serialPort.Parity = Parity.None;
                serialPort.StopBits = StopBits.One;
                serialPort.ReadTimeout = 300;
                serialPort.WriteTimeout = 300;
                try
                {
                    serialPort.Open();
                }
                catch(Exception)
                {
                    return false;
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        private bool ClosePortArchive()
        {
            // Returns false both when the port was already closed and when Close throws.
            if (serialPort.IsOpen)
            {
                try
                {
                    serialPort.Close();
                }
                catch (Exception)
                {
                    return false;
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        private void SendCommandArchive()
        {
            // The Archive command is first sent over Modbus, and then the Modbus port is closed so
            // the same port name can be opened raw. None of these return values is checked. If
            // OpenPortArchive fails, the write below throws and the exception is caught.
            OpenPort();
            Thread.Sleep(200);
            Archive();
            ClosePort();
            OpenPortArchive(portName);
            // The 300 ms pause comes after the raw port is opened and before the command is
            // written.
            byte[] buff = command.ToArray();
            Thread.Sleep(300);
            try
            {
                //Отсылаем
                serialPort.Write(buff, 0, buff.Length);

                // Reading starts after 100 ms. The loop condition holds for every possible
                // BytesToRead, so the loop ends only when ReadByte throws, normally with a
                // TimeoutException after 300 ms without a new byte. Every byte received until then
                // is appended to buffer.
                Thread.Sleep(100);
                while (serialPort.BytesToRead > -1)
                {
                    try
                    {
                        buffer.Add(((byte)serialPort.ReadByte()));
                    }
                    catch
                    {
                        break;
                    }
                }
            }
            catch (Exception)
            {
                // A port that did not open, or a write that timed out, leaves buffer as it was;
                // the command is still cleared and the port closed below.
            }

            // command is cleared after each attempt, sent or not. The Read* and ExitArchive
            // methods append to it, so it must be empty before they run.
            command.Clear();
            // Runs even when sending failed. If the port never opened, ClosePortArchive returns
            // false, and that result is ignored.
            ClosePortArchive();
        }

        /// <summary>
        /// Функция чтения архива по записям
        /// </summary>
        /// <param name="number">от и до</param>
        public void ReadArchiveZapis(uint[] number)
        {
            // The frame is two command bytes followed by the first and last record numbers as
            // 32-bit values, least significant byte first on a little-endian machine: ten bytes in
            // all. number needs at least two entries.
            command.Add(0x23);
            command.Add(0x43);
            command.AddRange(BitConverter.GetBytes(number[0]));
            command.AddRange(BitConverter.GetBytes(number[1]));
            SendCommandArchive();
        }

        /// <summary>
        /// Функция чтения архива по датам
        /// </summary>
        /// <param name="dateArchive">Даты</param>
        public void  ReadArchiveDate(uint[] dateArchive)
        {
            // The same frame as ReadArchiveZapis with a different second byte; the two uint values
            // are sent exactly as the caller encoded them.
            command.Add(0x23);
            command.Add(0x44);
            command.AddRange(BitConverter.GetBytes(dateArchive[0]));
            command.AddRange(BitConverter.GetBytes(dateArchive[1]));
            SendCommandArchive();
        }

        public void ReadArchiveAll()
        {
            // A two-byte frame with no arguments; ExitArchive and ReadArchiveUnread differ from it
            // only in the second byte.
            command.Add(0x23);
            command.Add(0x41);
            SendCommandArchive();
        }

        public void ExitArchive()
        {
            // Like the reads, this goes through SendCommandArchive, so it also sends the Modbus
            // Archive command before its frame and appends any reply to buffer.
            command.Add(0x23);
            command.Add(0x45);
            SendCommandArchive();

        }

        public void ReadArchiveUnread()
        {
            command.Add(0x23);
            command.Add(0x55);
            SendCommandArchive();
        }
        #endregion
    }
}
