/*
 * Writes values to the detector through PG_411, then checks the registers and command log left
 * behind, and in places reads the values back. Writes that need service mode run between Service
 * and ExitService, which log the two constants. ConnectAndRead clears the log after the full read,
 * so only the words from the writes are compared. The threshold, calibration and date tests write
 * on the open port without connecting.
 */
using System;
using Xunit;

namespace PG_411_Configurator.Tests
{
    /// <summary>
    /// Parameter and service writes, calibration, the date and the correction tables.
    /// </summary>
    public class WriteTests : DeviceTest
    {
        /// <summary>
        /// Service() logs this word on entering service mode, and ExitService() logs Exit.
        /// </summary>
        const ushort Service = 21325;
        const ushort Exit = 0;

        public WriteTests(DeviceFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// Connects and reads everything, as the program does before any write.
        /// </summary>
        void ConnectAndRead(ushort firmware)
        {
            FillDevice();
            Connect(firmware);
            ReadAll();
            // Clearing the log here drops whatever was logged while connecting and reading.
            device.Commands.Clear();
        }

        [Fact]
        public void WriteParams_StoresEncodedConfiguration()
        {
            ConnectAndRead(0x0407);
            // As WriteParams copies the boxes: a threshold set to "Ниже" gets a minus.
            pg.unit = "мг/м3";
            pg.porogs[0] = "-19,5";
            pg.porogs[1] = "23,5";
            pg.porogs[2] = "50";
            pg.conc_calib = "100";
            pg.dead_zone = "5,5";
            pg.day_pover = 365;
            Assert.True(pg.Service());
            Assert.True(pg.WriteConfiguration());
            Assert.True(pg.WriteDayPover());
            Assert.True(pg.ExitService());

            ushort[] r = device.Registers;
            // With discret 10 each decimal is scaled by ten: conc_calib 100 gives 1000, dead_zone
            // 5,5 gives 55, and -19,5 gives -195, stored as its two's-complement word.
            Assert.Equal(1000, r[0x0B]);
            // Array ranges exclude their end, so 0x0C..0x0F covers the three registers from 0x0C,
            // and only the first of them is nonzero.
            Assert.Equal(new ushort[] { 0x4F43, 0, 0 }, r[0x0C..0x0F]);
            // Discreteness 0,1 in bits 0-1, mg/m3 in bits 4-5.
            Assert.Equal(0x31, r[0x0F]);
            Assert.Equal(2801, r[0x10]);
            Assert.Equal(2000, r[0x11]);
            Assert.Equal(55, r[0x12]);
            Assert.Equal(new ushort[] { unchecked((ushort)-195), 235, 500, 1020, 3850 }, r[0x13..0x18]);
            Assert.Equal(365, r[0x24]);
            Assert.Equal(new ushort[] { Service, Exit }, device.Commands);

            Assert.True(pg.ReadConfiguration());
            // Reading back prints the values with one decimal, so 50 returns as 50,0. The 2000 at
            // 0x11 returns as 200,0, and the 2801 at 0x10 returns as 28,01.
            Assert.Equal(new[] { "-19,5", "23,5", "50,0" }, pg.porogs);
            Assert.Equal("100,0", pg.conc_calib);
            Assert.Equal("5,5", pg.dead_zone);
            Assert.Equal("200,0", pg.diap_izm);
            Assert.Equal("мг/м3", pg.unit);
            Assert.Equal("CO", pg.formula);
            Assert.Equal("28,01", pg.molar);
        }

        [Fact]
        public void WriteThreshold_ScalesToTheDiscretenessAndRefusesBadText()
        {
            // There is no connect here: discret is set to 100 directly, so 1,5 becomes 150 at
            // 0x13.
            pg.discret = 100;
            pg.porogs[0] = "1,5";
            Assert.True(pg.WritePorog1());
            Assert.Equal(150, device.Registers[0x13]);

            pg.porogs[0] = "1.5";
            // Under ru-RU a point is not the decimal separator, so the text throws FormatException
            // and 0x13 keeps 150.
            Assert.Throws<FormatException>(() => pg.WritePorog1());
            Assert.Equal(150, device.Registers[0x13]);
        }

        /// <summary>
        /// The period register follows the firmware as in ReadTests: 0x28 for 0x0307 and 0x25 for
        /// 0x0407.
        /// </summary>
        [Theory]
        [InlineData(0x0307, 0x28)]
        [InlineData(0x0407, 0x25)]
        public void WriteService_WritesEachGroup(ushort firmware, int periodRegister)
        {
            ConnectAndRead(firmware);
            pg.device_number = 123456;
            pg.period_archive = 30;
            pg.hysteresis = "1,5";
            pg.password = 4321;
            pg.fullEmkostAKB = "2600";
            Assert.True(pg.Service());
            Assert.True(pg.WriteDeviceNumber());
            Assert.True(pg.WritePeriodArchive());
            Assert.True(pg.WriteHysteresis());
            Assert.True(pg.WritePassword());
            Assert.True(pg.Autocaliz_On());
            Assert.True(pg.Bias_OFF());
            Assert.True(pg.WriteEmkost());
            Assert.True(pg.ExitService());

            ushort[] r = device.Registers;
            // 123456 is 0x0001E240, split into the high word 0x0001 at register 1 and the low word
            // 0xE240 at register 2. Hysteresis 1,5 at discret 10 gives 15.
            Assert.Equal(new ushort[] { 0x0001, 0xE240 }, r[1..3]);
            Assert.Equal(30, r[periodRegister]);
            Assert.Equal(15, r[0x2F]);
            Assert.Equal(4321, r[0x49]);
            Assert.Equal(2600, r[0x2A]);
            // Six words are expected in order: the service word three times, with 41072 and 45327
            // after the second and the third, then the exit word.
            Assert.Equal(new ushort[] { Service, Service, 41072, Service, 45327, Exit }, device.Commands);
        }

        [Theory]
        [InlineData(32, "Ошибок не возникло")]
        [InlineData(50, "Подаваемая концентрация слишком мала")]
        [InlineData(34, "err")]
        public void WriteCalib_WritesSpanAndReportsTheDeviceCode(ushort code, string text)
        {
            // WriteCalib puts the span in register 9 and reports the code it finds in 0x2E; code
            // 32 and code 50 map to texts, and code 34 maps to err.
            device.Registers[0x2E] = code;
            Assert.True(pg.WriteCalib(2345));
            Assert.Equal(2345, device.Registers[0x09]);
            Assert.Equal(text, pg.calibError);
        }

        [Fact]
        public void Calib0Service_WritesTheLiveAdcAsZero()
        {
            // 1999, the value FillDevice put in 0x18 and ReadAll read, is written over the 1020 at
            // 0x16.
            ConnectAndRead(0x0407);
            Assert.True(pg.Service());
            Assert.True(pg.WriteCalib0Service());
            Assert.True(pg.ExitService());
            Assert.Equal(1999, device.Registers[0x16]);
            Assert.Equal(new ushort[] { Service, Exit }, device.Commands);
        }

        [Fact]
        public void WriteDate_StoresSecondsAndSavesThem()
        {
            // WriteDate enters and leaves service mode itself and sends 0xDA7E in between. The
            // seconds count from 1970, with the high word at 0x1C.
            pg.dateTime = new DateTime(2024, 3, 15, 10, 30, 45);
            Assert.True(pg.WriteDate());
            uint seconds = (uint)(pg.dateTime - new DateTime(1970, 1, 1)).TotalSeconds;
            Assert.Equal(new ushort[] { (ushort)(seconds >> 16), (ushort)seconds }, device.Registers[0x1C..0x1E]);
            Assert.Equal(new ushort[] { Service, 0xDA7E, Exit }, device.Commands);
        }

        [Fact]
        public void CorrectionTables_ReadBackWhatWasWritten()
        {
            // There is only a Connect and no FillDevice, so the tables start from zeroed
            // registers.
            Connect(0x0407);
            ushort[] linear = { 320, 250, 209, 150, 100, 50, 20, 65535 };
            ushort[] coefLinear = { 941, 955, 1000, 993, 1015, 1004, 968, 65535 };
            short[] temperatures = { -40, -20, 0, 10, 20, 30, 40, 50 };
            ushort[] coef = { 930, 960, 985, 995, 1000, 1008, 1020, 1035 };
            linear.CopyTo(pg.linear, 0);
            coefLinear.CopyTo(pg.coefLinear, 0);
            temperatures.CopyTo(pg.tempetatures, 0);
            coef.CopyTo(pg.coef, 0);
            Assert.True(pg.Service());
            Assert.True(pg.WriteLinear());
            Assert.True(pg.WriteCoefTemp());

            // Clearing the arrays makes sure the values read back come from the detector and not
            // from the arrays just written.
            Array.Clear(pg.linear);
            Array.Clear(pg.coefLinear);
            Array.Clear(pg.tempetatures);
            Array.Clear(pg.coef);
            Assert.True(pg.ReadLinear());
            Assert.True(pg.ReadTempAndCoef());
            Assert.Equal(linear, pg.linear);
            Assert.Equal(coefLinear, pg.coefLinear);
            // Negative temperatures such as -40 must come back as the same signed values.
            Assert.Equal(temperatures, pg.tempetatures);
            Assert.Equal(coef, pg.coef);
        }
    }
}
