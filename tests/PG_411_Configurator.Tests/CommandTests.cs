/*
 * Checks what PG_411 sends through the shared Modbus master by reading back the detector's command
 * log, registers and archive records. The DeviceTest constructor resets the detector and opens the
 * port before each test, so every assertion covers the whole sequence that one test produced.
 * Archive records go in as 16-byte arrays and must reach pg.buffer byte for byte.
 */
using System;
using System.Linq;
using PG_411_Configurator.HW;
using Xunit;

namespace PG_411_Configurator.Tests
{
    /// <summary>
    /// Device commands, the archive and the Modbus error paths.
    /// </summary>
    public class CommandTests : DeviceTest
    {
        public CommandTests(DeviceFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// Each case names a public parameterless PG_411 method, which is called by reflection, and
        /// lists every word the detector logged, in order. A misspelt name makes GetMethod return
        /// null and the call throw.
        /// </summary>
        [Theory]
        [InlineData("ExitService", new ushort[] { 0 })]
        [InlineData("MotoCL", new ushort[] { 23117 })]
        [InlineData("IrOff", new ushort[] { 4351 })]
        [InlineData("Mute", new ushort[] { 16510 })]
        [InlineData("Sound", new ushort[] { 20557 })]
        [InlineData("Default", new ushort[] { 21325, 57082 })]
        [InlineData("Unread_Null", new ushort[] { 21325, 48351 })]
        [InlineData("Save", new ushort[] { 21325, 23294 })]
        [InlineData("ResetArchive", new ushort[] { 21325, 0xBA7C, 0 })]
        public void Command_SendsItsValues(string command, ushort[] values)
        {
            Assert.True((bool)typeof(PG_411).GetMethod(command).Invoke(pg, null));
            Assert.Equal(values, device.Commands);
        }

        [Fact]
        public void NewBattery_WritesTheBatteryRegisterInServiceMode()
        {
            Assert.True(pg.NewBattery());
            // The value lands in register 0x28, and the log holds just 21325 then 0.
            Assert.Equal(0xBA7C, device.Registers[0x28]);
            Assert.Equal(new ushort[] { 21325, 0 }, device.Commands);
        }

        /// <summary>
        /// A 16-byte record as Archive.ParseRec reads it.
        /// </summary>
        static byte[] Record(uint id, uint seconds)
        {
            // Byte 0 is 0xA5, bytes 1-3 are the low three bytes of id, bytes 4-7 are the seconds,
            // bytes 10-11 are the word 500 and byte 14 is 2, all in host byte order.
            byte[] record = new byte[16];
            record[0] = 0xA5;
            BitConverter.GetBytes(id).AsSpan(0, 3).CopyTo(record.AsSpan(1));
            BitConverter.GetBytes(seconds).CopyTo(record, 4);
            record[10] = 0xF4;
            record[11] = 0x01;
            record[12] = 0xFB;
            record[14] = 2;
            return record;
        }

        [Fact]
        public void Archive_ReadsTheSelectedRecords()
        {
            const uint start = 1700000000;
            // Four records an hour apart, with ids 1 to 4; setting register 0x31 to 1 marks one of
            // them as unread.
            for (uint id = 1; id <= 4; id++) device.Records.Add(Record(id, start + id * 3600));
            device.Registers[0x31] = 1;

            pg.ReadArchiveAll();
            Assert.Equal(device.Records.SelectMany(r => r), pg.buffer);
            pg.buffer.Clear();

            // The pair is a first id and a count, so {2, 2} gives ids 2 and 3.
            pg.ReadArchiveZapis(new uint[] { 2, 2 });
            Assert.Equal(device.Records.Skip(1).Take(2).SelectMany(r => r), pg.buffer);
            pg.buffer.Clear();

            // Both bounds are inclusive, so the records with ids 3 and 4 come back.
            pg.ReadArchiveDate(new uint[] { start + 3 * 3600, start + 4 * 3600 });
            Assert.Equal(device.Records.Skip(2).SelectMany(r => r), pg.buffer);
            pg.buffer.Clear();

            pg.ReadArchiveUnread();
            Assert.Equal(device.Records[3], pg.buffer);
            pg.buffer.Clear();

            pg.ExitArchive();
            Assert.Empty(pg.buffer);
            // The four reads and the exit together log 8995 five times and nothing else.
            Assert.Equal(Enumerable.Repeat((ushort)8995, 5), device.Commands);
        }

        [Fact]
        public void Archive_RecoversFromAPortThatDidNotOpen()
        {
            for (uint id = 1; id <= 2; id++) device.Records.Add(Record(id, 1700000000 + id));
            string port = pg.portName;
            pg.portName = port + "-missing";
            pg.ReadArchiveAll();
            Assert.Empty(pg.buffer);

            // The failed request leaves nothing behind to spoil the next one.
            pg.portName = port;
            pg.ReadArchiveZapis(new uint[] { 2, 1 });
            Assert.Equal(device.Records[1], pg.buffer);
        }

        [Fact]
        public void Modbus_ReportsEachFailureAndCountsIt()
        {
            Modbus modbus = MainWindow.modbus;
            // The master is static and shared by every test, so only the growth of tx - rx from
            // this baseline is checked.
            int errors = modbus.tx - modbus.rx;
            ushort[] values = new ushort[1];

            // Four registers from 0x7E run past the 0x80 registers DeviceTest allocates, so the
            // detector answers with Modbus exception 2.
            Assert.False(modbus.SendFc3Ushort(0xFF, 0x7E, 4, ref values));
            Assert.Equal("Прибор ответил исключением 2", modbus.modbusStatus);

            device.BadCrc = true;
            Assert.False(modbus.SendFc6(0xFF, 0x24, 1));
            Assert.Equal("Ошибка CRC в ответе", modbus.modbusStatus);

            device.BadCrc = false;
            device.Silent = true;
            Assert.False(modbus.SendFc16Ushort(0xFF, 0x24, 1, new ushort[] { 1 }));
            Assert.Equal("Прибор не отвечает", modbus.modbusStatus);

            // Each of the three failures raises tx - rx by one.
            Assert.Equal(errors + 3, modbus.tx - modbus.rx);
        }
    }
}
