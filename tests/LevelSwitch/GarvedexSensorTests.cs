/*
 * Tests GarvedexSensor end to end over XCP against a simulated slave on a pty. The constructor
 * fills the slave's identification entries and memory blocks, connects and creates the sensor, and
 * Dispose tears the rig down. xUnit builds a new class instance per test, so every test starts
 * from this same slave image. The tests cover Init's reads, the result-block upload, DAQ packets
 * turned into measurement lines, downloads followed by a final F1 00 frame, and LoadDefaults
 * reading back what the device restored.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using LevelSwitch;
using Tests.Xcp;
using VelmeZa;
using Xunit;

namespace Tests.LevelSwitch
{
    /// <summary>GarvedexSensor over XcpProtocol and Rs232XTransport against the XcpSlave on a pty.</summary>
    public class GarvedexSensorTests : IDisposable
    {
        /// <summary>
        /// One rig per test instance; it is disposed in Dispose.
        /// </summary>
        private readonly XcpRig _rig = new XcpRig();
        private readonly GarvedexSensor _sensor;

        /// <summary>
        /// Captures WriteLine calls in a BlockingCollection, so the test can wait with a timeout
        /// for output from the DAQ side.
        /// </summary>
        private class Lines : IMeasurement
        {
            public readonly BlockingCollection<string> Written = new BlockingCollection<string>();
            public DateTime StartTime { get; } = DateTime.Now;
            public void WriteLine(string line) => Written.Add(line);
        }

        public GarvedexSensorTests()
        {
            var slave = _rig.Slave;
            slave.BlockAddresses = true;
            // Together these entries produce "GARVEDEX 1.2.7 2020-01-01 12:00": the name comes
            // from entry 0, and the version from bytes {7,0,2,1} read as 1.2.7. The date is
            // written with a trailing \0 that does not appear in the result.
            slave.Identifications[128] = new byte[] { 7, 0, 2, 1 };
            slave.Identifications[129] = Encoding.ASCII.GetBytes("2020-01-01 12:00\0");
            slave.Identifications[0] = Encoding.ASCII.GetBytes("GARVEDEX");
            // Block 0x00 holds two 4-byte unsigned values in BitConverter's byte order: the serial
            // number, then the production date.
            slave.Memory[0x00] = Bytes(BitConverter.GetBytes(123456u), BitConverter.GetBytes(20200101u));
            // Block 0x01 holds three 16-bit values: sensitivity, offset correction and period. The
            // −2 is read back as the uint unchecked((uint)-2).
            slave.Memory[0x01] = Bytes(BitConverter.GetBytes((short)300), BitConverter.GetBytes((short)-2), BitConverter.GetBytes((short)50));
            // Blocks 0xA0/0xA1 and 0xB0/0xB1 become CompensationData0/1 and SwitchLevelData0/1;
            // each record sets distinct fields so mix-ups show.
            slave.Memory[0xA0] = new CompensationData { ReferenceTemperature = 25, CallavikSlope = 1.5f, DaltavexOffsetLong = -7 }.ToByteArray();
            slave.Memory[0xA1] = new CompensationData { DaltavexSlope = 0.25f }.ToByteArray();
            slave.Memory[0xB0] = new SwitchLevelData { DaltavexDiff = 11, DistanceOffset = 2.5f }.ToByteArray();
            slave.Memory[0xB1] = new SwitchLevelData { CallavikThreshold = 900 }.ToByteArray();
            // The XCP session is connected before the sensor is built on it.
            _rig.Xcp.Connect();
            _sensor = new GarvedexSensor(_rig.Xcp);
        }

        public void Dispose() => _rig.Dispose();

        private static byte[] Bytes(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

        [Fact]
        public void InitReadsDeviceInfoAndConfiguration()
        {
            _sensor.Init();

            Assert.Equal("GARVEDEX 1.2.7 2020-01-01 12:00", _sensor.SoftwareVersion);
            Assert.Equal(123456u, _sensor.SerialNumber);
            Assert.Equal(20200101u, _sensor.ProductionDate);
            Assert.Equal(300u, _sensor.Sensitivity);
            Assert.Equal(unchecked((uint)-2), _sensor.OffsetCorrection);
            Assert.Equal(50u, _sensor.CallavikPeriod);
            Assert.Equal(1.5f, _sensor.CompensationData0.CallavikSlope);
            Assert.Equal(-7, _sensor.CompensationData0.DaltavexOffsetLong);
            Assert.Equal(0.25f, _sensor.CompensationData1.DaltavexSlope);
            Assert.Equal(11, _sensor.SwitchLevelData0.DaltavexDiff);
            Assert.Equal(2.5f, _sensor.SwitchLevelData0.DistanceOffset);
            Assert.Equal(900, _sensor.SwitchLevelData1.CallavikThreshold);
        }

        [Fact]
        public void UploadMeasurementReadsTheFourResultBlocks()
        {
            var s = _rig.Slave;
            // Result blocks: F0 holds four shorts (raw values and temperature) and F1 three
            // compensated shorts. F2 holds four ushorts, so 60000 fits. F3 holds two 4-byte
            // periods.
            s.Memory[0xF0] = Bytes(BitConverter.GetBytes((short)10), BitConverter.GetBytes((short)20), BitConverter.GetBytes((short)30), BitConverter.GetBytes((short)-40));
            s.Memory[0xF1] = Bytes(BitConverter.GetBytes((short)11), BitConverter.GetBytes((short)21), BitConverter.GetBytes((short)31));
            s.Memory[0xF2] = Bytes(BitConverter.GetBytes((ushort)2), BitConverter.GetBytes((ushort)1), BitConverter.GetBytes((ushort)500), BitConverter.GetBytes((ushort)60000));
            s.Memory[0xF3] = Bytes(BitConverter.GetBytes(1000u), BitConverter.GetBytes(2000u));

            _sensor.UploadMeasurement();

            Assert.Equal(new[] { 10, 20, 30, -40 }, new[] { _sensor.CallavikRaw, _sensor.DaltavexShortRaw, _sensor.DaltavexLongRaw, _sensor.Temperature });
            Assert.Equal(new[] { 11, 21, 31 }, new[] { _sensor.CallavikCompensated, _sensor.DaltavexShortCompensated, _sensor.DaltavexLongCompensated });
            Assert.Equal(new[] { 2, 1, 500, 60000 }, new[] { _sensor.State, _sensor.Output, _sensor.DaltavexThreshold, _sensor.DaltavexHysteresis });
            Assert.Equal(new[] { 1000u, 2000u }, new[] { _sensor.Period0, _sensor.Period1 });
        }

        [Fact]
        public void DaqWritesPacketsOfList170AsLines()
        {
            var lines = new Lines();
            _sensor.Measurement = lines;
            // Two packets per poll. The one starting 171 must not produce the awaited line. The
            // 170 packet carries state 3 in its second byte, then five 16-bit values (the third
            // signed, −5) and a final byte 1.
            _rig.Slave.DaqPackets = () => new[]
            {
                new byte[] { 171, 0, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 },
                Bytes(new byte[] { 170, 3 }, BitConverter.GetBytes((ushort)100), BitConverter.GetBytes((ushort)200),
                    BitConverter.GetBytes((short)-5), BitConverter.GetBytes((ushort)400), BitConverter.GetBytes((ushort)77), new byte[] { 1 })
            };

            _sensor.StartDaq();
            // Waits up to 3 s for the DAQ side to write a line.
            Assert.True(lines.Written.TryTake(out var line, 3000));
            // The line ends with the five values, then the state 3, then the final byte 1; the
            // state and DaltavexLongCompensated are also updated on the sensor.
            Assert.EndsWith("\t100\t200\t-5\t400\t77\t3\t1", line);
            Assert.Equal(3, _sensor.State);
            Assert.Equal(-5, _sensor.DaltavexLongCompensated);

            _sensor.StopDaq();
            // The last frame StopDaq sends is DD 00, and the slave's DAQ is stopped afterwards.
            Assert.Equal(new byte[] { 0xDD, 0x00 }, _rig.Slave.Received.Last());
            Assert.False(_rig.Slave.DaqRunning);
        }

        [Fact]
        public void DownloadsReachTheSlavesMemoryAndAreStored()
        {
            _sensor.Init();
            // 70000 exceeds 16 bits and is written as 70000 − 65536 = 4464. Setting the property
            // downloads block 0x01 at once and ends with frame F1 00.
            _sensor.Sensitivity = 70000;
            Assert.Equal(Bytes(BitConverter.GetBytes((short)4464), BitConverter.GetBytes((short)-2), BitConverter.GetBytes((short)50)), _rig.Slave.Read(0x01, 6));
            Assert.Equal(new byte[] { 0xF1, 0x00 }, _rig.Slave.Received.Last());

            _sensor.OffsetCorrection = 5;
            // Offset correction sits at bytes 2–3 and the period at bytes 4–5 of block 0x01.
            Assert.Equal(BitConverter.GetBytes((short)5), _rig.Slave.Read(0x01, 6).Skip(2).Take(2));
            _sensor.CallavikPeriod = 40;
            Assert.Equal(BitConverter.GetBytes((short)40), _rig.Slave.Read(0x01, 6).Skip(4).Take(2));

            _sensor.SerialNumber = 987654;
            // DownloadSerialNumber writes the first four bytes of block 0x00.
            _sensor.DownloadSerialNumber();
            Assert.Equal(BitConverter.GetBytes(987654u), _rig.Slave.Read(0x00, 4));

            _sensor.CompensationData1.CallavikTk = -0.5f;
            _sensor.SwitchLevelData1.DaltavexHysteresis = 33;
            _sensor.DownloadCompensationConfiguration();
            // Each downloaded record must match its serialization byte for byte, over 32 bytes of
            // compensation data and 28 of switch-level data.
            Assert.Equal(_sensor.CompensationData1.ToByteArray(), _rig.Slave.Read(0xA1, 32));
            Assert.Equal(_sensor.SwitchLevelData1.ToByteArray(), _rig.Slave.Read(0xB1, 28));
            Assert.Equal(new byte[] { 0xF1, 0x00 }, _rig.Slave.Received.Last());
        }

        [Fact]
        public void LoadDefaultsReadsBackWhatTheDeviceRestored()
        {
            _sensor.Init();
            // Sub-command 0x20 makes the slave overwrite blocks 0x01 and 0xA0 with defaults and
            // answer with an empty payload.
            _rig.Slave.UserCommand = (sub, data) =>
            {
                if (sub == 0x20)
                {
                    _rig.Slave.Write(0x01, Bytes(BitConverter.GetBytes((short)100), BitConverter.GetBytes((short)0), BitConverter.GetBytes((short)10)));
                    _rig.Slave.Write(0xA0, new CompensationData { ReferenceTemperature = 20 }.ToByteArray());
                }

                return new byte[0];
            };

            _sensor.LoadDefaults();

            // These values match only the restored defaults written by the handler (100, 10, 20),
            // so LoadDefaults must re-read after the command.
            Assert.Equal(100u, _sensor.Sensitivity);
            Assert.Equal(10u, _sensor.CallavikPeriod);
            Assert.Equal(20, _sensor.CompensationData0.ReferenceTemperature);
        }
    }
}
