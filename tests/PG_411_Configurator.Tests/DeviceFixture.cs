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
