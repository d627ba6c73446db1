/*
 * Drives DaltavexSensorFactory and the sensors it creates through XCP against SensorRig's emulated
 * slave. Each fact fills the slave's memory blocks with identity, configuration, scan list and
 * measurement data, then connects. The factory picks the sensor class from the reported identity,
 * and Init reads those blocks. Measurements run as DAQ and are awaited with WaitFor; downloads and
 * flashes are checked by reading slave memory back. Deinit runs in finally on every path; the
 * Selnobex fact deinitializes its application first.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using GALLANIX.DalleNix.Model;
using GALLANIX.DalleNix.Model.Applications.Selnobex;
using GALLANIX.DalleNix.Model.Applications.VelvatroDripTraySensor;
using GALLANIX.DalleNix.ViewModel.Applications;
using Gallanix.Framework.Xcp.Common;
using Gallanix.Measurement.Model;
using Xunit;
using static Tests.DalleNixModel.SensorRig;

namespace Tests.DalleNixModel
{
    /// <summary>
    /// DaltavexSensorFactory and the three sensors it picks by name (Daltavex, Duotec, Trinity with
    /// its application), over XcpProtocol and Rs232XTransport against the XcpSlave on a pty.
    /// </summary>
    [Collection(Tests.Start.SharedStart.Collection)] // they register with the program's signal manager
    public class DaltavexFamilyTests
    {
        /// <summary>A Duotec/Trinity scan list block: the descriptor (3 entries of 12 bytes) and the list itself.</summary>
        private static void ScanList(SensorRig rig, uint descriptorAddress, uint listAddress, params ScanListEntry2[] entries)
        {
            rig.Slave.Memory[descriptorAddress] = new byte[] { 3, 0, 0x88, 12 };
            // Length carries the real entry count while the padding below fills the list up to
            // three entries, so one entry still takes three slots.
            var list = new ScanList2 { Length = (uint)entries.Length, CycleTime = 200 };
            list.Entries.AddRange(entries);
            while (list.Entries.Count < 3) list.Entries.Add(new ScanListEntry2());
            // With an 8-byte header, three 12-byte entries and 4 trailing bytes, the list block is
            // always 8 + 36 + 4 = 48 bytes.
            rig.Slave.Memory[listAddress] = new ScanListBuilder().Build(list);
        }

        [Fact]
        public void DaltavexSensorInitsMeasuresAndTakesAUserApplication()
        {
            using (var rig = new SensorRig())
            {
                rig.Slave.BlockAddresses = true;
                rig.Identity("STM8S-CBASE", 1, 0, 500); // revision below 700: seven scan list entries
                rig.Slave.Memory[0x01] = new byte[] { 7, 0, 0, 3 };
                var configuration = new DaltavexConfiguration { MaximumSteps = 1000, TimerPeriod = 40, CSum = 220000 };
                // Stored in the same little-endian layout the sensor reads, so MaximumSteps comes
                // back as 1000 after Init.
                rig.Slave.Memory[0x02] = configuration.ToByteArray(new BitConverterLittle());
                // A 22-byte list block starting with 2, the list length checked after Init; the
                // flash below writes 22 bytes to 0xB2 as well.
                rig.Slave.Memory[0x03] = new byte[] { 2, 0x32, 0x1B, 0x01, 0x04, 0xE4, 0x04 }.Concat(new byte[15]).ToArray();
                // Serial 42 becomes the name Sensor0042, the serial padded to four digits.
                rig.Slave.Memory[0xB0] = Bytes(BitConverter.GetBytes(42u), BitConverter.GetBytes(20200101u), new byte[1]);
                // Raw data for entry 0: index 0, dac byte 9, steps 800, ADC 2000, four zero bytes
                // for K4 and K5, then C 310; 0xA1 holds entry 1 the same way.
                rig.Slave.Memory[0xA0] = Bytes(new byte[] { 0, 9 }, BitConverter.GetBytes((ushort)800), BitConverter.GetBytes((ushort)2000), new byte[4], BitConverter.GetBytes((ushort)310));
                rig.Slave.Memory[0xA1] = Bytes(new byte[] { 1, 8 }, BitConverter.GetBytes((ushort)810), BitConverter.GetBytes((ushort)2100), new byte[4], BitConverter.GetBytes((ushort)320));
                var xcp = rig.OpenXcp();
                Assert.True(xcp.Connect());
                var sensor = Assert.IsType<DaltavexSensor>(DaltavexSensorFactory.Create(xcp));
                try
                {
                    sensor.Init();
                    Assert.Equal("Sensor0042", sensor.Name);
                    Assert.Equal(7, sensor.MaximumScanListLength);
                    Assert.Equal(1000, sensor.DaltavexConfiguration.MaximumSteps);
                    Assert.Equal(2, sensor.ScanList.Length);
                    Assert.Equal(DaltavexType.Daltavex2Diff, sensor.ScanList.Entries[0].DaltavexType);
                    Assert.Equal(3, sensor.ScanList.Entries[0].Electrode1);
                    Assert.Equal(2, sensor.ScanList.Entries[0].Electrode2);

                    sensor.SetupRawDataMeasurement();
                    sensor.StartDaq();
                    // At seven signals per entry, index 3 is entry 0's ADC 2000, index 8 entry 1's
                    // dac byte 8 and index 13 entry 1's C 320.
                    var signals = sensor.GetSignals().ToList(); // 7 per entry: index, dac, steps, adc, K4, K5, C
                    // Waits on the last signal of the last entry before checking the others.
                    Assert.True(WaitFor(signals[13], (ushort)320));
                    Assert.Equal((ushort)2000, signals[3].GetValue());
                    Assert.Equal((byte)8, signals[8].GetValue());
                    sensor.StopDaq();

                    sensor.DaltavexConfiguration.TimerPeriod = 50;
                    sensor.DownloadDaltavexConfiguration();
                    // Offset 2 of block 0x02 must now hold the new TimerPeriod 50.
                    Assert.Equal(50, rig.Slave.Read(0x02, 3)[2]);
                    sensor.ScanList.Length = 1;
                    // Shortened to one entry first; the 22 bytes flashed to block 0xB2 must equal
                    // ScanList.ToByteArray.
                    sensor.FlashDaltavexScanList();
                    Assert.Equal(sensor.ScanList.ToByteArray(), rig.Slave.Read(0xB2, 22));

                    var hex = Path.GetTempFileName();
                    // Three Intel HEX records: five data bytes at address 0, two bytes at 0xFFFC,
                    // end of file.
                    File.WriteAllLines(hex, new[] { ":0500000001020304057A", ":02FFFC00AABB9B", ":00000001FF" });
                    var program = new HexFileLoader().Load(new FileInfo(hex));
                    File.Delete(hex);
                    // The loader returns the five bytes padded with 0xFF to eight; the two bytes
                    // at 0xFFFC are not in the result.
                    Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 0xFF, 0xFF, 0xFF }, program);
                    sensor.DownloadUserApplication(program);
                    // The program lands in block 0xC0, and block 0xC1 holds the Init state
                    // afterwards.
                    Assert.Equal(program, rig.Slave.Read(0xC0, 8));
                    Assert.Equal(UserApplicationState.Init, (UserApplicationState)rig.Slave.Read(0xC1, 1)[0]);
                }
                finally
                {
                    // Deinit in finally releases the sensor even when an assertion above fails.
                    sensor.Deinit();
                }
            }
        }

        [Fact]
        public void DuotecSensorReadsItsScanListAndMeasuresEachType()
        {
            using (var rig = new SensorRig())
            {
                rig.Slave.BlockAddresses = true;
                rig.Identity("DUOTEC", 1, 0, 900);
                // Block 2 holds TimerPeriod 48 and DacOffValue 7; Init reads TimerPeriod from
                // here.
                rig.Slave.Memory[2] = DuotecConfigurationConverter.ToByteArray(new BitConverterLittle(), new DuotecConfiguration { TimerPeriod = 48, DacOffValue = 7 });
                // Serial 7 yields the name Sensor0007.
                rig.Slave.Memory[176] = Bytes(BitConverter.GetBytes(7u), BitConverter.GetBytes(20220202u), new byte[1]);
                // Descriptor at block 1, list at block 4, one entry each of Daltavex, Callavik and
                // Cortec.
                ScanList(rig, 1, 4,
                    new ScanListEntry2 { MeasurementType = MeasurementType.Daltavex },
                    new ScanListEntry2 { MeasurementType = MeasurementType.Callavik, Options = new CallavikOptions(), Parameters = new CallavikParameters() },
                    new ScanListEntry2 { MeasurementType = MeasurementType.Cortec, Options = new CortecOptions(), Parameters = new CortecParameters() });
                // Daltavex data: index 0, a zero byte, dac -3 as a signed short, steps 900, ADC
                // 2500, C 330.
                rig.Slave.Memory[160] = Bytes(new byte[] { 0, 0 }, BitConverter.GetBytes((short)-3), BitConverter.GetBytes((ushort)900), BitConverter.GetBytes((ushort)2500), BitConverter.GetBytes((ushort)330));
                // Callavik data: four leading bytes, 1000, then the 32-bit count 123456.
                rig.Slave.Memory[161] = Bytes(new byte[] { 1, 1, 0, 0 }, BitConverter.GetBytes((ushort)1000), BitConverter.GetBytes(123456u));
                // Cortec data: transmission -40, then 600, then the Negative value 640 the wait
                // below looks for.
                rig.Slave.Memory[162] = Bytes(new byte[] { 2, 0 }, BitConverter.GetBytes((short)-40), BitConverter.GetBytes((ushort)600), BitConverter.GetBytes((ushort)640), new byte[2]);
                rig.Slave.Memory[191] = Bytes(BitConverter.GetBytes((short)2500), BitConverter.GetBytes((ushort)11), BitConverter.GetBytes((ushort)13));
                var xcp = rig.OpenXcp();
                Assert.True(xcp.Connect());
                var sensor = Assert.IsType<DuotecSensor>(DaltavexSensorFactory.Create(xcp));
                try
                {
                    sensor.Init();
                    Assert.Equal("Sensor0007", sensor.Name);
                    Assert.Equal(48, sensor.Configuration.TimerPeriod);
                    Assert.Equal(3u, sensor.ScanList.Length);
                    Assert.Equal(MeasurementType.Cortec, sensor.ScanList.Entries[2].MeasurementType);

                    sensor.SetupRawDataMeasurement();
                    sensor.StartDaq();
                    // One typed list per entry in scan list order, so the casts follow the three
                    // entry types.
                    var lists = sensor.GetSignalLists().ToList();
                    var cortec = (CortecScan)lists[2];
                    Assert.True(WaitFor(cortec.Negative, 640));
                    Assert.Equal((short)-3, ((ScanSignalList2)lists[0]).Dac.GetValue());
                    Assert.Equal((ushort)330, ((ScanSignalList2)lists[0]).C.GetValue());
                    Assert.Equal(123456u, ((ScanSignalListCallavik)lists[1]).Count.GetValue());
                    Assert.Equal(-40, cortec.Transmission.GetValue());
                    sensor.StopDaq();

                    sensor.Configuration.DacOffValue = 9;
                    sensor.FlashDaltavexConfiguration();
                    // Flashing writes block 177, not block 2 where Init read; DacOffValue 9 sits
                    // in bytes 14 and 15 of the 16 read.
                    Assert.Equal(BitConverter.GetBytes((ushort)9), rig.Slave.Read(177, 16).Skip(14));
                    sensor.ScanList.CycleTime = 300;
                    sensor.DownloadScanList();
                    // Downloading rewrites block 4, where cycle time 300 sits at bytes 2 and 3.
                    Assert.Equal(BitConverter.GetBytes((ushort)300), rig.Slave.Read(4, 4).Skip(2));
                }
                finally
                {
                    sensor.Deinit();
                }
            }
        }

        [Fact]
        public void TrinitySensorTakesTheApplicationItReports()
        {
            using (var rig = new SensorRig())
            {
                rig.Slave.BlockAddresses = true;
                // The slave accepts seed + 321 as the key when the sensor unlocks it.
                rig.Slave.KeyFromSeed = seed => seed + 321; // the Synolia application's key
                rig.Identity("TRINITY_GUM", 2, 1, 1);
                // Software name "SYNOLIA_X" zero-padded to 16 bytes, then the version bytes.
                rig.Slave.Memory[0xF0] = Bytes(Encoding.ASCII.GetBytes("SYNOLIA_X".PadRight(16, '\0')), new byte[] { 0, 3 }, BitConverter.GetBytes((ushort)7));
                ScanList(rig, 0x01, 0x06, new ScanListEntry2 { MeasurementType = MeasurementType.Daltavex });
                var xcp = rig.OpenXcp();
                Assert.True(xcp.Connect());
                var sensor = Assert.IsType<TrinitySensor>(DaltavexSensorFactory.Create(xcp));
                try
                {
                    sensor.Init(); // a sensor reporting no name gets the drip tray (TrinitySensorRunsItsApplication)
                    // Init picks the application class from the software name in block 0xF0.
                    Assert.IsType<GALLANIX.DalleNix.Model.Applications.Synolia.SynoliaApplication>(sensor.Application);
                    Assert.Equal("SYNOLIA_X", sensor.SoftwareName);
                }
                finally
                {
                    sensor.Deinit();
                }
            }
        }

        [Fact]
        public void SelnobexMeasurementScreenShowsTheRawAndTheApplicationValues()
        {
            using (var rig = new SensorRig())
            {
                rig.Slave.BlockAddresses = true;
                rig.Slave.KeyFromSeed = seed => seed + 321; // the Selnobex application's key
                rig.Identity("TRINITY_GUM", 2, 1, 1);
                rig.Slave.Memory[0xF0] = Bytes(Encoding.ASCII.GetBytes("SELNOBEX".PadRight(16, '\0')), new byte[4]);
                ScanList(rig, 0x01, 0x06, new ScanListEntry2 { MeasurementType = MeasurementType.Daltavex });
                // Entry 0 raw data: four zero bytes, then steps 300 and ADC 1500.
                rig.Slave.Memory[160] = Bytes(new byte[4], BitConverter.GetBytes((ushort)300), BitConverter.GetBytes((ushort)1500)); // button 0: steps, ADC
                // Temperature 235 is asserted as 23.5 on the raw tab.
                rig.Slave.Memory[191] = Bytes(BitConverter.GetBytes((short)235), new byte[4]);
                // Application value 700 first, temperature 245 after 32 zero bytes, asserted as
                // 24.5.
                rig.Slave.Memory[241] = Bytes(BitConverter.GetBytes((ushort)700), new byte[32], BitConverter.GetBytes((ushort)245)); // the application's first value ... temperature
                var xcp = rig.OpenXcp();
                Assert.True(xcp.Connect());
                var sensor = (TrinitySensor)DaltavexSensorFactory.Create(xcp);
                try
                {
                    sensor.Init();
                    var screen = new SelnobexMeasurementViewModel((SelnobexApplication)sensor.Application); // as DaltavexSensorViewModel makes it
                    screen.StartCommon(); // tab 0: raw values
                    Assert.True(Tests.ViewModel.PanelTests.Until(() => screen.RawData?.Temperature == 23.5 && screen.RawDatas1?.Single().ADC == 1500));
                    // The measurement is stopped before the tab changes and started again, after
                    // which the application values appear.
                    screen.StopCommon();
                    screen.SelectedTabIndex = 1;
                    screen.StartCommon();
                    Assert.True(Tests.ViewModel.PanelTests.Until(() => screen.AppData?.Value == 24.5 && screen.AppDatas?[0].Value == 700));
                    screen.StopCommon();
                }
                finally
                {
                    (sensor.Application as SelnobexApplication)?.Deinit(); // as DaltavexSensorViewModel.Disconnect
                    sensor.Deinit();
                }
            }
        }

        [Fact]
        public void TrinitySensorRunsItsApplication()
        {
            using (var rig = new SensorRig())
            {
                var slave = rig.Slave;
                slave.BlockAddresses = true;
                slave.KeyFromSeed = seed => seed + 321; // the drip tray application's key
                rig.Identity("TRINITY_GUM", 2, 1, 1);
                slave.Memory[0xF0] = Bytes(new byte[16], new byte[] { 0, 3 }, BitConverter.GetBytes((ushort)7)); // application version 0.3.7: G0
                // Serial 99 gives Sensor0099; the flash below gathers this block into block 0xD0.
                slave.Memory[0xD1] = Bytes(BitConverter.GetBytes(99u), BitConverter.GetBytes(20230303u), new byte[16]);
                // Duotec-layout configuration with SettlingTicks 5, read into
                // sensor.Configuration.
                slave.Memory[0xD2] = DuotecConfigurationConverter.ToByteArray(new BitConverterLittle(), new DuotecConfiguration { SettlingTicks = 5 });
                // The third byte, 8, is what CortecConfiguration.Length reports after Init.
                slave.Memory[0xD4] = new byte[] { 0, 0, 8, 0, 1, 0, 2, 0, 1, 4 };
                ScanList(rig, 0x01, 0x06, new ScanListEntry2 { MeasurementType = MeasurementType.Daltavex });
                // The application's configuration block starts out with the G0 defaults.
                slave.Memory[0xFF] = new DripTraySensorConfiguration { ProductSerie = ProductSerie.G0 }.GetDefaultConfiguration();
                // Application data: after 10 zero bytes, 1234, then -56, then temperature 235,
                // which the third signal reports as 23.
                slave.Memory[0xF1] = Bytes(new byte[10], BitConverter.GetBytes((short)1234), new byte[4], BitConverter.GetBytes((short)-56), new byte[2], BitConverter.GetBytes((short)235), new byte[2]);
                // Raw entry 0: dac 12, steps 700, ADC 1900.
                slave.Memory[0xA0] = Bytes(new byte[] { 0, 0 }, BitConverter.GetBytes((short)12), BitConverter.GetBytes((ushort)700), BitConverter.GetBytes((ushort)1900));
                var xcp = rig.OpenXcp();
                Assert.True(xcp.Connect());
                var sensor = Assert.IsType<TrinitySensor>(DaltavexSensorFactory.Create(xcp));
                try
                {
                    sensor.Init();
                    Assert.Equal("Sensor0099", sensor.Name);
                    var application = Assert.IsType<DripTraySensorApplication>(sensor.Application);
                    // Init must have unlocked the slave with the seed + 321 key.
                    Assert.True(slave.Unlocked);
                    Assert.Equal(5, sensor.Configuration.SettlingTicks);
                    Assert.Equal(8, sensor.CortecConfiguration.Length);

                    sensor.SetupRawDataMeasurement();
                    sensor.StartDaq();
                    var raw = (ScanSignalList2)sensor.GetSignalLists().Single();
                    // The application's signals form the tail of the list, after the sensor's own.
                    var offered = sensor.GetSignals().ToList(); // the sensor's own signals, then the application's
                    Assert.Equal(raw.Adc, offered.Single(s => s.Name == "Adc_0"));
                    Assert.Equal(application.GetSignals(), offered.Skip(offered.Count - application.GetSignals().Count()));
                    Assert.True(WaitFor(raw.Adc, (ushort)1900));
                    Assert.Equal((short)12, raw.Dac.GetValue());
                    sensor.StopDaq();

                    // The DAQ lists of the raw measurement are cleared on the slave before the
                    // user measurement sets up its own.
                    slave.DaqLists.Clear();
                    sensor.SetupUserMeasurement();
                    sensor.StartUserDaq();
                    var signals = application.GetSignals().ToList();
                    Assert.True(WaitFor(signals[2], 23)); // the temperature, stored last
                    Assert.Equal(1234, signals[0].GetValue());
                    Assert.Equal(-56, signals[1].GetValue());
                    sensor.StopDaq();

                    sensor.Application.DownloadUserConfiguration();
                    // A 96-byte image whose bytes 88 to 91 hold the STM32 CRC of bytes 0 to 87.
                    var image = slave.Read(0xFF, 96);
                    Assert.Equal(application.UserConfiguration.GetConfiguration(), image);
                    Assert.Equal(new Stm32CrcCalculator().Calculate(image.Take(88).ToArray()), BitConverter.ToUInt32(image, 88));

                    sensor.FlashDaltavexScanList(); // the whole configuration block at 0xD0, then the device's checksum over it
                    // A 1024-byte block starting with serial 99 from block 0xD1; bytes 1020 to
                    // 1023 hold the CRC of the first 1008.
                    var block = slave.Read(0xD0, 1024);
                    Assert.Equal(BitConverter.GetBytes(99u), block.Take(4));
                    Assert.Equal(new Stm32CrcCalculator().Calculate(block.Take(1008).ToArray()), BitConverter.ToUInt32(block, 1020));
                    Assert.Contains(slave.Received, c => c[0] == 0xF3);

                    // Zeroing the image first means the comparison below passes only if
                    // DownloadDefaultConfiguration wrote it.
                    slave.Write(0xFF, new byte[96]);
                    sensor.Application.DownloadDefaultConfiguration();
                    image = slave.Read(0xFF, 96);
                    Assert.Equal(new DripTraySensorConfiguration { ProductSerie = ProductSerie.G0 }.GetDefaultConfiguration(), image);
                    Assert.Equal(application.UserConfiguration.GetConfiguration(), image); // the defaults in the layout SetConfiguration reads
                }
                finally
                {
                    sensor.Deinit();
                }
            }
        }
    }
}
