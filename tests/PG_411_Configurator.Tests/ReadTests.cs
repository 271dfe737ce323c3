/*
 * Connects PG_411 to the detector under several firmware words and checks identification, the
 * decoded full read, the configuration read, live polling and an XML round trip of what was read.
 * FillDevice seeds the registers before Connect. Connect must come before any read, because the
 * firmware word sets newSoft, and newSoft changes where the archive period is read from and how
 * voltage and battery charge are shown.
 */
using System.IO;
using System.Xml.Serialization;
using PG_411_Configurator.HW;
using Xunit;

namespace PG_411_Configurator.Tests
{
    /// <summary>
    /// Connecting, the full read, polling and the configuration file.
    /// </summary>
    public class ReadTests : DeviceTest
    {
        public ReadTests(DeviceFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// Firmware 0x0407 gives generation 2 and 0x0308 gives generation 1, and both read the
        /// period from 0x25; 0x0307 gives generation 0 and reads it from 0x28. Each of these
        /// registers holds its own address, so the value read shows which one was used.
        /// </summary>
        [Theory]
        [InlineData(0x0407, 2, 0x25)]
        [InlineData(0x0308, 1, 0x25)]
        [InlineData(0x0307, 0, 0x28)]
        public void Identification_SetsGenerationFromFirmware(ushort firmware, byte newSoft, ushort periodRegister)
        {
            device.Registers[0x25] = 0x25;
            device.Registers[0x28] = 0x28;
            Connect(firmware);
            Assert.Equal(newSoft, pg.newSoft);
            // The archive period register moves with the generation.
            Assert.True(pg.ReadPeriodArchive());
            Assert.Equal(periodRegister, pg.period_archive);
        }

        [Fact]
        public void Identification_RefusesOtherDeviceAndSilence()
        {
            // A register 0 holding 1040, rather than the 1041 that DeviceTest sets, is refused.
            device.Registers[0] = 1040;
            Assert.False(pg.Identification());
            Assert.StartsWith("Вы подключили не ", pg.message);

            device.Silent = true;
            Assert.False(pg.Identification());
            Assert.Equal("Не удалось подключить устройство.\nПрибор не отвечает", pg.message);
        }

        /// <summary>
        /// 0xFFFF means no hardware version; any other value prints its high and low bytes as two
        /// digits each, so 0x0005 gives v.00.05.
        /// </summary>
        [Theory]
        [InlineData(0xFFFF, "Отсутствует")]
        [InlineData(0x0005, "v.00.05")]
        public void Identification_ShowsShortAndMissingHardwareVersions(ushort register, string version)
        {
            device.Registers[3] = register;
            Connect(0x0407);
            Assert.Equal(version, pg.version[0]);
        }

        [Theory]
        [InlineData(0x0307, 80, "3,6", null)]
        [InlineData(0x0407, 15, "360", "80")]
        public void ReadAll_DecodesEveryField(ushort firmware, ushort period, string voltage, string percent)
        {
            // The expected values differ by generation: older firmware takes the period 80 from
            // 0x28 and shows voltage 3,6 with no percent, while 0x0407 takes 15 from 0x25, shows
            // 360 and reports 0x28's 80 as the percent.
            FillDevice();
            device.Registers[0x31] = 3;
            Connect(firmware);
            string[] statusList = new string[16];
            string[] errorList = new string[16];
            Assert.True(pg.ReadAll(ref statusList, ref errorList));

            // Registers 1 and 2 are the high and low words, so 1 * 65536 + 2 gives 65538.
            Assert.Equal(65538u, pg.device_number);
            Assert.Equal(new[] { "v.01.02", "v.01.05", firmware == 0x0407 ? "v.04.07" : "v.03.07" }, pg.version);
            Assert.Equal("Звук выключен", statusList[14]);
            Assert.Equal("Сервисный режим", statusList[8]);
            Assert.Equal("Ошибка сенсора", errorList[3]);
            // The low bits 1 in 0x0F give discret 10, so the 125 in register 9 reads as 12,5, and
            // 0xFFF1 at 0x13 is -15 signed, which gives -1,5.
            Assert.Equal(10, pg.discret);
            Assert.Equal("ppm", pg.unit);
            Assert.Equal("12,5", pg.conc);
            Assert.Equal("CO", pg.formula);
            Assert.Equal("-1,5", pg.porogs[0]);
            // Registers 0x1C and 0x1D hold the Unix seconds of clock as high and low words.
            Assert.Equal(clock, pg.dateTime);
            Assert.Equal(period, pg.period_archive);
            Assert.Equal(voltage, pg.voltage);
            Assert.Equal(percent, pg.procentAKB);
            Assert.Equal(3u, pg.count_unread_archive);
            Assert.Equal(1000, pg.coef[0]);
            Assert.Equal(4321, pg.password);
            // The linearization table is read only for newer firmware.
            Assert.Equal(firmware == 0x0407 ? 200 : 0, pg.linear[0]);
        }

        [Fact]
        public void ReadConfiguration_ScalesWithTheDiscretenessItReads()
        {
            FillDevice();
            // The 500 in register 0x0B, divided by discret 10, prints with one decimal as 50,0.
            device.Registers[0x0B] = 500;
            Connect(0x0407);
            Assert.True(pg.ReadConfiguration());
            Assert.Equal("50,0", pg.conc_calib);
        }

        [Fact]
        public void ReadInput_PollsTheLiveValues()
        {
            FillDevice();
            Connect(0x0407);
            ReadAll();

            // Status bit 0 fills statusList[0], and register 8 at zero gives the no-errors text.
            // The clock registers stay as FillDevice left them, so dateTime is unchanged.
            device.Status = 1;
            device.Registers[8] = 0;
            device.Registers[9] = 250;
            device.Registers[0x18] = 2345;
            device.Registers[0x19] = 0xFFFB;
            device.Registers[0x28] = 75;
            device.Registers[0x29] = 370;
            string[] statusList = new string[16];
            string[] errorList = new string[16];
            Assert.True(pg.ReadInput(ref statusList, ref errorList));

            Assert.Equal("Превышение порога", statusList[0]);
            Assert.Equal("Отсутствуют", errorList[0]);
            // 250 at discret 10 gives 25,0, 0xFFFB reads as -5, and newer firmware shows the 370
            // in 0x29 as 37.
            Assert.Equal("25,0", pg.conc);
            Assert.Equal(2345, pg.acp[2]);
            Assert.Equal(-5, pg.temperature);
            Assert.Equal(clock, pg.dateTime);
            Assert.Equal("75", pg.procentAKB);
            Assert.Equal("37", pg.voltage);
        }

        [Fact]
        public void ConfigurationFile_KeepsTheValuesRead()
        {
            FillDevice();
            Connect(0x0407);
            ReadAll();

            // As sfd_FileOk writes the file and ODiag_FileOk reads it.
            XmlSerializer formatter = new XmlSerializer(typeof(PG_411));
            MemoryStream file = new MemoryStream();
            formatter.Serialize(file, pg);
            // Deserialize reads from the stream's current position, so the stream is rewound after
            // writing.
            file.Position = 0;
            PG_411 opened = (PG_411)formatter.Deserialize(file);

            Assert.Equal(pg.device_number, opened.device_number);
            Assert.Equal(pg.version, opened.version);
            Assert.Equal(pg.formula, opened.formula);
            Assert.Equal(pg.unit, opened.unit);
            Assert.Equal(pg.discret, opened.discret);
            Assert.Equal(pg.porogs, opened.porogs);
            Assert.Equal(pg.dateTime, opened.dateTime);
            Assert.Equal(pg.period_archive, opened.period_archive);
            Assert.Equal(pg.coef, opened.coef);
            Assert.Equal(pg.linear, opened.linear);
        }
    }
}
