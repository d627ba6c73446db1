/*
 * Drives each sensor class against the scripted XCP slave reached through rig.Port. Before the
 * sensor connects, the test sets up the slave's identifications, memory blocks, seed-to-key rule
 * or DAQ packets. After starting measurement, a test waits with WaitFor for the value it knows is
 * stored last from a packet or poll, and only then checks the others, which are in place by that
 * time. Several tests also check the way back, by reading what the sensor wrote into slave memory
 * or which command bytes it sent. Each sensor is disconnected or closed in a finally block, so
 * cleanup runs even when an assertion fails.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Text;
using GALLANIX.DalleNix.Model;
using GALLANIX.DalleNix.Model.TouchThroughMetal;
using GALLANIX.DalleNix.Model.Velrora;
using Gallanix.Framework.Xcp.Protocol;
using Gallanix.Framework.Xcp.Transport;
using LevelSwitch;
using Tests.Xcp;
using Xunit;
using static Tests.DalleNixModel.SensorRig;

namespace Tests.DalleNixModel
{
    /// <summary>The other sensors over the XCP transports: each one's measurement reaches its signals.</summary>
    [Collection(Tests.Start.SharedStart.Collection)] // they register with the program's signal manager
    public class MoreSensorTests
    {
        [Fact]
        public void ApparatebauUnlocksPollsDrivesTheDoorAndMeasuresAll()
        {
            using (var rig = new SensorRig(XcpFraming.OneWire))
            {
                rig.Identity("Apparatebau");
                // The sensor must derive the same key from the seed as this rule does, or
                // unlocking in Init fails.
                rig.Slave.KeyFromSeed = seed => seed + 201905;
                // The first uint of block 0x10, 77, becomes the name suffix zero-padded to four
                // digits: Apparatebau 0077.
                rig.Slave.Memory[0x10] = Bytes(BitConverter.GetBytes(77u), new byte[36]);
                // Polled values in read order: current 500, encoder -20, temperature 31. The
                // temperature is read last, so the test waits on it.
                rig.Slave.Memory[160] = Bytes(BitConverter.GetBytes((ushort)500), BitConverter.GetBytes((short)-20), BitConverter.GetBytes((short)31));
                var sensor = new Apparatebau(rig.Port);
                try
                {
                    sensor.Init();
                    Assert.Equal("Apparatebau 0077", sensor.Name);
                    sensor.Start();
                    Assert.True(WaitFor(sensor.GetSignals().Last(), 31)); // the temperature, read last
                    Assert.Equal(500, sensor.Current);
                    Assert.Equal(-20, sensor.Encoder);
                    Assert.Equal("Apparatebau 0077:Current", sensor.GetSignals().First().FullName);
                    sensor.OpenDoor();
                    // OpenDoor is verified only by the command bytes the slave received.
                    Assert.True(rig.Slave.WaitFor(c => c[0] == 0xF1 && c[1] == 0xB0));
                    sensor.Configuration.MotorStartTimeout = 1500;
                    sensor.DownloadConfiguration();
                    sensor.Stop();
                    // DownloadConfiguration wrote MotorStartTimeout as a short at offset 16 of
                    // block 0x10.
                    Assert.Equal(BitConverter.GetBytes((short)1500), rig.Slave.Read(0x10 + 16, 2));
                    Assert.NotEqual(0u, BitConverter.ToUInt32(rig.Slave.Read(0x10 + 4, 4), 0)); // production date stamped

                    // Measure all: the same values as a DAQ packet.
                    rig.Slave.Memory[160] = Bytes(BitConverter.GetBytes((ushort)600), BitConverter.GetBytes((short)-300), BitConverter.GetBytes((short)-12), new byte[2]);
                    // The same layout now arrives as one DAQ packet: 600, -300 and -12, plus two
                    // trailing bytes. The new values show the streamed path, not polling, filled
                    // the signals.
                    sensor.StartMeasureAll();
                    Assert.True(WaitFor(sensor.GetSignals().Last(), -12)); // signed, as polling reads them
                    Assert.Equal(600, sensor.Current);
                    Assert.Equal(-300, sensor.Encoder);
                    sensor.Stop(); // ends the DAQ streaming
                    Assert.False(rig.Slave.DaqRunning);
                }
                finally
                {
                    sensor.Disconnect();
                }
            }
        }

        [Fact]
        public void RangingSensorReportsRangesAndGestures()
        {
            using (var rig = new SensorRig())
            {
                rig.Slave.BlockAddresses = true;
                rig.Identity("RANGING");
                // As the assertions read it, the block holds two shorts, two floats and four
                // bytes. The _1 signals take the second short (340) and the second float (2.5).
                rig.Slave.Memory[160] = Bytes(BitConverter.GetBytes((short)120), BitConverter.GetBytes((short)340), BitConverter.GetBytes(1.5f), BitConverter.GetBytes(2.5f), new byte[] { 4, 3, 0, 1 });
                rig.Slave.Memory[161] = new byte[] { 2, 0, 0, 0, 0, 0 };
                var sensor = new RangingSensor(rig.Port);
                var gesture = 0;
                var detected = new System.Threading.ManualResetEventSlim();
                // The callback sets an event, so the test blocks on it instead of polling a
                // signal.
                sensor.GestureDetected = g => { gesture = g; detected.Set(); };
                try
                {
                    sensor.Init();
                    Assert.Equal("RANGING", sensor.SoftwareName);
                    sensor.Start();
                    Assert.True(detected.Wait(5000)); // raised after the packet's values are stored
                    Assert.Equal(340f, sensor.GetSignal("S0_Range_1").Value);
                    Assert.Equal(2.5f, sensor.GetSignal("S0_Rate_1").Value);
                    Assert.Equal(1f, sensor.GetSignal("S0_State_1").Value);
                    Assert.Equal(3, gesture);
                    sensor.Stop();
                }
                finally
                {
                    sensor.Disconnect();
                }
            }
        }

        [Fact]
        public void VelroraComputesCapacitancesAndKeepsItsScanList()
        {
            using (var rig = new SensorRig())
            {
                var sensor = new VelroraSensor(rig.Port);
                try
                {
                    // The test waits for the command that starts with 0xF1 0x01 before the slave
                    // sends its packet.
                    sensor.Start();
                    Assert.True(rig.Slave.WaitFor(c => c[0] == 0xF1 && c[1] == 0x01));
                    rig.Slave.Send(Bytes(new byte[] { 0x10, 3 }, BitConverter.GetBytes((ushort)100), BitConverter.GetBytes((ushort)2048),
                        BitConverter.GetBytes((ushort)200), BitConverter.GetBytes((ushort)2048), BitConverter.GetBytes((ushort)400), BitConverter.GetBytes((ushort)1024)));
                    // Cap2_3 is traced like Cap0_3 below: 1024 * 220000 / (4096 * 400) = 137.5,
                    // stored as 137.
                    Assert.True(WaitFor(sensor.GetSignals().First(s => s.Name == "Cap2_3"), 137)); // the last value computed
                    Assert.Equal(1100, sensor.GetSignals().First(s => s.Name == "Cap0_3").GetValue()); // 2048 * 220000 / (4096 * 100)
                    // 2048 * 220000 / (4096 * 200) = 550.
                    Assert.Equal(550, sensor.GetSignals().First(s => s.Name == "Cap1_3").GetValue());

                    // Entries 2 and 17, the last of 18, are changed so the round trip covers both
                    // channels and both ends of the list.
                    sensor.Scanlist[2].Channel1.Steps = 300;
                    sensor.Scanlist[2].Channel1.Transfer = TRANSFER_PIN.TRF1;
                    sensor.Scanlist[17].Channel2.PWMSpeed = LZV_PWM.FAST;
                    sensor.DownloadScanlist();
                    // The download wrote 18 entries of 36 bytes, starting at address 0.
                    Assert.Equal(18 * 36, rig.Slave.Read(0, 18 * 36).Length);
                    // Local values are overwritten here, so only UploadScanlist reading slave
                    // memory can bring 300, TRF1 and FAST back.
                    sensor.Scanlist[2].Channel1.Steps = 0;
                    sensor.Scanlist[17].Channel2.PWMSpeed = LZV_PWM.SLOW;
                    sensor.UploadScanlist();
                    Assert.Equal(300, sensor.Scanlist[2].Channel1.Steps);
                    Assert.Equal(TRANSFER_PIN.TRF1, sensor.Scanlist[2].Channel1.Transfer);
                    Assert.Equal(LZV_PWM.FAST, sensor.Scanlist[17].Channel2.PWMSpeed);
                    sensor.Stop();
                }
                finally
                {
                    sensor.Disconnect();
                }
            }
        }

        [Fact]
        public void CallavikLoggerConfiguresAndMeasures()
        {
            using (var rig = new SensorRig())
            {
                // Block 160 holds the temperature 27 first, then the two raw values 4000 and 4100.
                // The temperature signal is still the last one stored, which is why the test waits
                // on it.
                rig.Slave.Memory[160] = Bytes(BitConverter.GetBytes((ushort)27), BitConverter.GetBytes((ushort)4000), BitConverter.GetBytes((ushort)4100));
                var logger = new CallavikRawDataLogger(rig.Port) { MeasurementMode = CallavikMeasurementMode.Parallel, MeasurementTime = 20 };
                try
                {
                    logger.Configure();
                    // Configure writes the mode byte, then the measurement time, at address 0.
                    Assert.Equal(new byte[] { (byte)CallavikMeasurementMode.Parallel, 20 }, rig.Slave.Read(0, 2));
                    logger.Start();
                    Assert.True(WaitFor(logger.GetSignals().Last(), 27)); // the temperature, stored last
                    // The two raw readings are exposed as strings.
                    Assert.Equal("4000", logger.Callavik0);
                    Assert.Equal("4100", logger.Callavik1);
                    logger.Stop();
                }
                finally
                {
                    logger.Disconnect();
                }
            }
        }

        [Fact]
        public void TouchThroughMetalReadsItsSerialAndCounts()
        {
            using (var rig = new SensorRig())
            {
                rig.Slave.BlockAddresses = true;
                rig.Identity("TTM");
                // The uint 7 in block 0xB0 becomes the name TTM0007, padded to four digits.
                rig.Slave.Memory[0xB0] = BitConverter.GetBytes(7u);
                // Block 14 holds sixteen counts, 1000 to 1015, followed by a ushort 0x8005 whose
                // bits give the push flags.
                rig.Slave.Memory[14] = Bytes(Enumerable.Range(0, 16).SelectMany(i => BitConverter.GetBytes((ushort)(1000 + i))).ToArray(), BitConverter.GetBytes((ushort)0x8005));
                // Unlike the other sensors, this one takes an XcpProtocol already started, so the
                // test opens the serial port and transport itself.
                var port = new SerialPort(rig.Port, 115200);
                var xcp = new XcpProtocol(new Rs232XTransport(port)) { CommandTimeoutInMs = 5000 };
                xcp.Start();
                var sensor = new TouchThroughMetalSensor(xcp);
                try
                {
                    sensor.Init();
                    Assert.Equal("TTM0007", sensor.Name);
                    sensor.StartMeasurement();
                    var signals = sensor.GetSignals().ToList(); // 16 counts, 16 slopes, 16 pushes
                    Assert.True(WaitFor(signals[47], 1)); // push 15, the packet's last value
                    Assert.Equal(1015, signals[15].GetValue());
                    // 0x8005 has bits 0, 2 and 15 set. Pushes 0, 2 and 15 (signals 32, 34 and 47)
                    // therefore read 1, and push 1 (signal 33) reads 0.
                    Assert.Equal(1, signals[32].GetValue());
                    Assert.Equal(0, signals[33].GetValue());
                    Assert.Equal(1, signals[34].GetValue());
                    sensor.StopMeasurement();
                }
                finally
                {
                    sensor.DeInit();
                }
            }
        }

        [Fact]
        public void SensirionTakesTwoAndFourChannelPackets()
        {
            using (var rig = new SensorRig())
            {
                var device = new SensirionDevice(rig.Port);
                // Values travel big-endian, so each short's bytes are reversed. The device scales
                // by 1/100, so 2150 reads 21.5 and 4000 reads 40.
                byte[] Big(short value) => Enumerable.Reverse(BitConverter.GetBytes(value)).ToArray();
                // Both packets start with the same two bytes. Only the length tells the
                // two-channel packet from the four-channel one, and each channel carries
                // temperature, then humidity.
                rig.Slave.Send(Bytes(new byte[] { 0, 0 }, Big(2150), Big(4520), Big(2200), Big(4000)));
                Assert.True(WaitFor(device.Temperature1, 22f)); // stored last
                Assert.Equal(21.5f, device.Temperature0.GetValue());
                Assert.Equal(40f, device.Humidity1.GetValue());
                // In this four-channel packet, channel 1 sends Int16.MaxValue as temperature with
                // humidity 0. Channel 2's -150 becomes -1.5.
                rig.Slave.Send(Bytes(new byte[] { 0, 0 }, Big(2300), Big(5000), Big(short.MaxValue), Big(0), Big(-150), Big(3000), Big(2400), Big(3100)));
                Assert.True(WaitFor(device.Temperature3, 24f)); // stored last
                Assert.Equal(31f, device.Humidity3.GetValue());
                Assert.Equal(-1.5f, device.Temperature2.GetValue());
                Assert.Equal(40f, device.Humidity1.GetValue()); // a channel reading Int16.MaxValue keeps its value
            }
        }

        /// <summary>The level switch's identity and configuration blocks (as tests/LevelSwitch gives them).</summary>
        private static void GarvedexSlave(XcpSlave slave)
        {
            slave.BlockAddresses = true;
            slave.Identifications[128] = new byte[] { 7, 0, 2, 1 };
            slave.Identifications[129] = Encoding.ASCII.GetBytes("2020-01-01\0");
            slave.Identifications[0] = Encoding.ASCII.GetBytes("GARVEDEX");
            // The first uint, 4321, is the serial that later shows up in the adapter name
            // LS-Sensor04321.
            slave.Memory[0x00] = Bytes(BitConverter.GetBytes(4321u), BitConverter.GetBytes(20200101u));
            slave.Memory[0x01] = new byte[6];
            // Default CompensationData and SwitchLevelData bytes fill both blocks of each pair.
            slave.Memory[0xA0] = new CompensationData().ToByteArray();
            slave.Memory[0xA1] = new CompensationData().ToByteArray();
            slave.Memory[0xB0] = new SwitchLevelData().ToByteArray();
            slave.Memory[0xB1] = new SwitchLevelData().ToByteArray();
        }

        [Fact]
        public void GarvedexCallavikAdapterPollsTheMeasurement()
        {
            using (var rig = new SensorRig())
            {
                var slave = rig.Slave;
                GarvedexSlave(slave);
                // Block 0xF0 ends with the temperature -4, the value the test waits on.
                slave.Memory[0xF0] = Bytes(BitConverter.GetBytes((short)10), BitConverter.GetBytes((short)20), BitConverter.GetBytes((short)30), BitConverter.GetBytes((short)-4));
                slave.Memory[0xF1] = Bytes(BitConverter.GetBytes((short)11), BitConverter.GetBytes((short)21), BitConverter.GetBytes((short)31));
                slave.Memory[0xF2] = new byte[8];
                slave.Memory[0xF3] = Bytes(BitConverter.GetBytes(1000u), BitConverter.GetBytes(2000u));
                // There is no Start call: the wait below relies on Create returning an adapter
                // that is already polling.
                var adapter = GarvedexCallavikAdapter.Create(rig.Port);
                Assert.NotNull(adapter);
                try
                {
                    Assert.True(WaitFor(adapter.TemperatureSignal, -4)); // stored last
                    Assert.Equal(2000u, adapter.CallavikSignal2.GetValue());
                    Assert.Equal(1000u, adapter.CallavikSignal1.GetValue());
                    Assert.Equal(11, adapter.CallavikSignal.GetValue());
                    Assert.Equal(-10, adapter.DaltavexLzvSignal.GetValue());
                }
                finally
                {
                    adapter.Stop();
                }
            }
        }

        [Fact]
        public void GarvedexAdapterDeliversTheLevelSwitchMeasurement()
        {
            using (var rig = new SensorRig())
            {
                var slave = rig.Slave;
                GarvedexSlave(slave);
                // Returned for each DAQ request: header 170, 3, then the short value 100, a ushort
                // 260, the long value -5, a ushort 400, the Callavik value 77 and one byte.
                slave.DaqPackets = () => new[]
                {
                    Bytes(new byte[] { 170, 3 }, BitConverter.GetBytes((ushort)100), BitConverter.GetBytes((ushort)260),
                        BitConverter.GetBytes((short)-5), BitConverter.GetBytes((ushort)400), BitConverter.GetBytes((ushort)77), new byte[] { 1 })
                };
                var adapter = GarvedexSensorAdapter.Create(rig.Port);
                Assert.NotNull(adapter);
                try
                {
                    Assert.Equal("LS-Sensor04321", adapter.Name);
                    adapter.Start(true);
                    Assert.True(WaitFor(adapter.LzvSignal, 105)); // short minus long, stored after both
                    // LzvSignal traced: 100 - (-5) = 105.
                    Assert.Equal(100, adapter.DaltavexShortSignal.GetValue());
                    Assert.Equal(-5, adapter.DaltavexLongSignal.GetValue());
                    Assert.Equal(77, adapter.CallavikSignal.GetValue());
                    adapter.Stop();
                    Assert.False(adapter.Running);
                }
                finally
                {
                    adapter.Close();
                }
            }
        }

        [Fact]
        public void GarvedexAdapterPollingTriggersItsSinks()
        {
            using (var rig = new SensorRig())
            {
                GarvedexSlave(rig.Slave);
                var adapter = GarvedexSensorAdapter.Create(rig.Port);
                var sink = new Tests.SignalManagement.CountingSink(); // as a measurement on LS-Sensor04321:DataReceived subscribes
                adapter.Subscribe(sink);
                try
                {
                    adapter.Start(false); // raw mode: polling
                    // Until polls the condition. One trigger is enough to show that polling
                    // reaches subscribed sinks.
                    Assert.True(Tests.ViewModel.PanelTests.Until(() => sink.Count > 0));
                    adapter.Stop();
                }
                finally
                {
                    adapter.Close();
                }
            }
        }

        [Fact]
        public void DorravelZaldedexConnectsUnlocksAndPolls()
        {
            using (var rig = new SensorRig(XcpFraming.OneWire))
            {
                var slave = rig.Slave;
                slave.BlockAddresses = true;
                // As with Apparatebau, the sensor's own key rule must match this one for the
                // unlock to pass.
                slave.KeyFromSeed = seed => seed + 0x141;
                slave.Identifications[0] = Encoding.ASCII.GetBytes("ZALDEDEX\0");
                slave.Identifications[101] = Encoding.ASCII.GetBytes("HW2");
                slave.Identifications[102] = Encoding.ASCII.GetBytes("B17");
                // Version comes from the first three bytes: 3, 1, 9 give 3.1.9. BuildInfo joins
                // identifications 101 and 102 with a space.
                slave.Identifications[100] = new byte[] { 3, 1, 9, 0 };
                slave.Memory[0x200000F0] = BitConverter.GetBytes(64u);
                slave.Memory[0x20000104] = BitConverter.GetBytes(12u);
                // The record's first uint, 123, gives the name DorravelZaldedex000123, padded to
                // six digits. The float after it is the Slope, 0.5.
                slave.Memory[0x08006C00] = Bytes(BitConverter.GetBytes(123u), BitConverter.GetBytes(0.5f), BitConverter.GetBytes(10u), BitConverter.GetBytes(0u), BitConverter.GetBytes(1u));
                slave.Memory[0x2000006A] = BitConverter.GetBytes((ushort)3456);
                slave.Memory[0x20000080] = BitConverter.GetBytes((ushort)25);
                slave.Memory[0x200000B4] = BitConverter.GetBytes(3000u);
                slave.Memory[0x200000C8] = new byte[] { 1 };
                slave.Memory[0x200000C6] = BitConverter.GetBytes((ushort)42);
                slave.Memory[0x200000C4] = BitConverter.GetBytes((ushort)80);
                var polled = new System.Threading.ManualResetEventSlim();
                // There is no Init or Start call. Constructing the sensor is enough for it to
                // connect, unlock and raise DataReceived within the wait below.
                var sensor = new DorravelZaldedexSensor(rig.Port) { DataReceived = () => polled.Set() };
                try
                {
                    Assert.True(polled.Wait(10000));
                    Assert.Equal("DorravelZaldedex000123", sensor.Name);
                    Assert.Equal("ZALDEDEX", sensor.SoftwareIdentification);
                    Assert.Equal("3.1.9", sensor.Version);
                    Assert.Equal("HW2 B17", sensor.BuildInfo);
                    Assert.Equal(0.5f, sensor.Slope);
                    var signals = sensor.GetSignals().ToList();
                    // signals[0], [4] and [5] come from the ushorts at 0x2000006A, 0x200000C6 and
                    // 0x200000C4.
                    Assert.Equal(3456, signals[0].GetValue());
                    Assert.Equal(42, signals[4].GetValue());
                    Assert.Equal(80, signals[5].GetValue());
                }
                finally
                {
                    sensor.DeInit();
                }
            }
        }
    }
}
