using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using GasDetector;
using PG_411_Configurator.HW;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PG_411_Configurator.Tests
{
    /// <summary>
    /// A socat pseudo-terminal pair: the stand-in opens one end, the code under test the other.
    /// </summary>
    public class DeviceFixture : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "pg411-" + Guid.NewGuid().ToString("N"));
        readonly Process socat;
        public readonly string AppPort;
        public readonly Detector Detector;

        public DeviceFixture()
        {
            Directory.CreateDirectory(dir);
            AppPort = Path.Combine(dir, "app");
            string devPort = Path.Combine(dir, "dev");
            socat = Process.Start("socat", $"pty,raw,echo=0,link={AppPort} pty,raw,echo=0,link={devPort}");
            for (int i = 0; i < 100 && !(File.Exists(AppPort) && File.Exists(devPort)); i++) Thread.Sleep(50);
            Detector = new Detector(devPort);
        }

        public void Dispose()
        {
            MainWindow.modbus.Close();
            Detector.Dispose();
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(dir, true);
        }
    }

    [CollectionDefinition("Device")]
    public class DeviceCollection : ICollectionFixture<DeviceFixture>
    {
    }

    /// <summary>
    /// Each test starts with a blank detector and a PG_411 on an open port, under the Russian
    /// culture the program is made for (ConvertWriteWithDiscret splits on the decimal comma).
    /// </summary>
    [Collection("Device")]
    public abstract class DeviceTest
    {
        protected static readonly DateTime clock = new DateTime(2024, 3, 15, 10, 30, 0);

        protected readonly Detector device;
        protected readonly PG_411 pg;

        protected DeviceTest(DeviceFixture fixture)
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = new CultureInfo("ru-RU");
            device = fixture.Detector;
            device.Registers = new ushort[0x80];
            device.Registers[0] = 1041;
            // Hardware and bootloader versions.
            device.Registers[3] = 0x0102;
            device.Registers[4] = 0x0105;
            device.Status = 0;
            device.Commands.Clear();
            device.Records.Clear();
            device.BadCrc = false;
            device.Silent = false;
            pg = new PG_411 { portName = fixture.AppPort };
            Assert.True(pg.OpenPort(), MainWindow.modbus.modbusStatus);
        }

        /// <summary>
        /// Connects as ConnectBtn_Click does; the firmware word sets newSoft.
        /// </summary>
        protected void Connect(ushort firmware)
        {
            device.Registers[5] = firmware;
            Assert.True(pg.Identification(), pg.message);
        }

        /// <summary>
        /// Fills the registers that ReadAll decodes.
        /// </summary>
        protected void FillDevice()
        {
            ushort[] r = device.Registers;
            r[1] = 0x0001;
            r[2] = 0x0002;
            device.Status = 1 << 14 | 1 << 8;
            r[8] = 1 << 3;
            r[9] = 125;
            r[0x0C] = 0x4F43;
            // Discreteness 0,1 and ppm.
            r[0x0F] = 0x21;
            r[0x10] = 2801;
            r[0x11] = 2000;
            r[0x13] = 0xFFF1;
            r[0x16] = 1020;
            r[0x17] = 3850;
            r[0x18] = 1999;
            uint seconds = (uint)(clock - new DateTime(1970, 1, 1)).TotalSeconds;
            r[0x1C] = (ushort)(seconds >> 16);
            r[0x1D] = (ushort)seconds;
            r[0x25] = 15;
            r[0x28] = 80;
            r[0x29] = 3600;
            r[0x3C] = 1000;
            r[0x49] = 4321;
            r[0x57] = 200;
        }

        /// <summary>
        /// The full read that follows connecting.
        /// </summary>
        protected void ReadAll()
        {
            string[] statusList = new string[16];
            string[] errorList = new string[16];
            Assert.True(pg.ReadAll(ref statusList, ref errorList));
        }
    }
}
