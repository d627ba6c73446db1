/*
 * Tests the model's XCP sensor classes against an emulated slave. Each test fills the slave's
 * memory with an identity, a configuration block and a measurement packet. It then builds a sensor
 * on the rig's port, or on an XcpProtocol over that port, and runs Init, starts measuring, waits
 * for a signal and stops. Waiting for the value that comes last in a packet shows that the whole
 * packet has been applied, so the other values are then read without waiting. Sensors are
 * disconnected or deinitialised in a finally block before the rig is disposed. IoCModelTests
 * covers classes that take their services from ModelIoC, and it removes what it registers so the
 * shared registry stays readable.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using GALLANIX.DalleNix.Model;
using GALLANIX.DalleNix.Model.GarraRa;
using Gallanix.Framework.Xcp.Protocol;
using Gallanix.Framework.Xcp.Transport;
using SignalManagement;
using Tests.Xcp;
using Xunit;
using static Tests.DalleNixModel.SensorRig;

namespace Tests.DalleNixModel
{
    /// <summary>The XCP sensors of the model over XcpProtocol and the RS232 transports, against the XcpSlave on a pty.</summary>
    [Collection(Tests.Start.SharedStart.Collection)] // they register with the program's signal manager
    public class XcpSensorTests
    {
        [Fact]
        public void JalsaRaUnlocksReadsItsIdentityAndMeasures()
        {
            using (var rig = new SensorRig())
            {
                rig.Identity("Touch JalsaRa");
                // The sensor answers a seed with seed + 5, so the slave is told to expect that
                // key. Without it the unlock fails, as the next test shows.
                rig.Slave.KeyFromSeed = seed => seed + 5;
                // Configuration block with serial number 42 first and then zero padding. The name
                // below shows the serial padded to four digits after a space.
                rig.Slave.Memory[0x10] = Bytes(BitConverter.GetBytes(42u), new byte[116]);
                // Four values in one packet. The signal order differs from the packet order: the
                // temperature comes first in the packet but is signal 2, and the last value is
                // signal 3.
                rig.Slave.Memory[160] = Bytes(BitConverter.GetBytes((ushort)250), BitConverter.GetBytes((ushort)1000), BitConverter.GetBytes((ushort)1200), BitConverter.GetBytes((short)-200));
                var sensor = new JalsaRaSensor(rig.Port);
                try
                {
                    // Init unlocks the slave and reads its identity and configuration. Start then
                    // begins the measurement that fills the signals.
                    sensor.Init();
                    Assert.Equal("JalsaRa 0042", sensor.Name);
                    Assert.Equal("Touch JalsaRa", sensor.SoftwareName);
                    Assert.Equal(42u, sensor.Configuration.SerialNumber);

                    sensor.Start();
                    var signals = sensor.GetSignals().ToList();
                    Assert.True(WaitFor(signals[3], -200)); // the difference, the packet's last value
                    Assert.Equal(250, sensor.Temperature);
                    Assert.Equal(1000, sensor.Callavik0);
                    Assert.Equal(1200, sensor.Callavik1);
                    Assert.Equal("JalsaRa 0042:Temperature", signals[2].FullName);
                    sensor.Stop();
                }
                finally
                {
                    sensor.Disconnect();
                }
            }
        }

        [Fact]
        public void JalsaRaWithAWrongKeyStaysUnread()
        {
            using (var rig = new SensorRig())
            {
                rig.Identity("Touch JalsaRa");
                rig.Slave.Memory[0x10] = Bytes(BitConverter.GetBytes(42u), new byte[116]);
                var sensor = new JalsaRaSensor(rig.Port); // the slave wants ~seed, the sensor sends seed + 5
                try
                {
                    // A failed unlock does not throw: Init sets the name to "Connect Failed" and
                    // leaves no software name.
                    sensor.Init();
                    Assert.Equal("Connect Failed", sensor.Name);
                    Assert.Null(sensor.SoftwareName);
                }
                finally
                {
                    sensor.Disconnect();
                }
            }
        }

        [Fact]
        public void CortecStm32ReadsItsScanListAndMeasures()
        {
            using (var rig = new SensorRig())
            {
                rig.Slave.BlockAddresses = true;
                rig.Identity("CORTEC STM32");
                // Serial 7 gives "Cortec0007", four digits with no space, unlike the sensor above.
                rig.Slave.Memory[0xB0] = BitConverter.GetBytes(7u);
                rig.Slave.Memory[0x10] = new byte[] { 0, 0, 16, 0, 3, 0, 1, 0, 3, 20 };
                rig.Slave.Memory[0x11] = new byte[16];
                // Scan list length 2, so two entries are active.
                rig.Slave.Memory[0x20] = BitConverter.GetBytes(2u);
                // Sixty bytes with a 1 at every fourth position, fifteen in all, which matches the
                // fifteen entries asserted below. The first byte starts as 1, so reading {3, 0} at
                // the end shows that the download overwrote it.
                rig.Slave.Memory[0x21] = Enumerable.Range(0, 60).Select(i => (byte)(i % 4 == 0 ? 1 : 0)).ToArray();
                // Blocks for list 0, list 1 and address 0xAF, each starting with two header bytes.
                // Their values all differ, so each asserted signal index matches exactly one
                // packet position.
                rig.Slave.Memory[0xA0] = Bytes(new byte[] { 2, 0 }, BitConverter.GetBytes((short)-12), BitConverter.GetBytes((ushort)300), BitConverter.GetBytes((ushort)280));
                rig.Slave.Memory[0xA1] = Bytes(new byte[] { 2, 0 }, BitConverter.GetBytes((short)15), BitConverter.GetBytes((ushort)310), BitConverter.GetBytes((ushort)295));
                rig.Slave.Memory[0xAF] = Bytes(new byte[] { 0, 0 }, BitConverter.GetBytes((short)23), BitConverter.GetBytes((ushort)1200));
                var port = new SerialPort(rig.Port, 115200);
                // Five seconds gives each command room to be answered. The no-answer test uses 300
                // ms so that its Init gives up quickly.
                var xcp = new XcpProtocol(new Rs232XTransport(port)) { CommandTimeoutInMs = 5000 };
                // The protocol is started before the sensor takes it.
                xcp.Start();
                var sensor = new CortecSensorSTM32(xcp);
                try
                {
                    sensor.Init();
                    Assert.Equal("Cortec0007", sensor.Name);
                    Assert.Equal(2u, sensor.ScanList.Length);
                    Assert.Equal(15, sensor.ScanList.Entries.Count);
                    // The sixteen bytes at 0x11 become the PRBS configuration.
                    Assert.Equal(16, sensor.PrbsConfiguration.Length);

                    // The panel keeps its PRBS start value when the typed text is not hex.
                    var panel = new GALLANIX.DalleNix.ViewModel.CorTecSTM32ViewModel(sensor) { PrbsStartValue = "0x00AB" };
                    // "0xAG" is not hex, so the setter keeps the value set before.
                    panel.PrbsStartValue = "0xAG";
                    Assert.Equal("0x00AB", panel.PrbsStartValue);

                    sensor.StartMeasurement();
                    var signals = sensor.GetSignals().ToList(); // 3 per active entry, then temperature, boost voltage, result
                    // Two active entries give 2 × 3 = 6 signals, and temperature, boost voltage
                    // and result add 3, making 9.
                    Assert.Equal(9, signals.Count);
                    // Signals 3 to 5 belong to list 1, so its last value, 295, arriving means the
                    // whole block has been applied.
                    Assert.True(WaitFor(signals[5], 295)); // list 1's last value
                    Assert.True(WaitFor(signals[7], 1200)); // list 15's last value
                    // 15 is the first value after list 1's header, and -12 below is the first
                    // value of list 0.
                    Assert.Equal(15, signals[3].GetValue());
                    Assert.Equal(23, signals[6].GetValue());
                    Assert.Equal(-12, signals[0].GetValue());
                    // The first signal of list 1 carries that list number in its name.
                    Assert.Equal("Cortec0007:Transmission_1", signals[3].FullName);
                    sensor.StopMeasurement();

                    // Mask 3 on entry 0 is written to the scan list block at 0x21, so its first
                    // two bytes then read {3, 0}.
                    sensor.ScanList.Entries[0].PrbsOutputMask = 3;
                    sensor.DownloadScanList();
                    Assert.Equal(new byte[] { 3, 0 }, rig.Slave.Read(0x21, 2));
                }
                finally
                {
                    sensor.DeInit();
                }
            }
        }

        [Fact]
        public void CortecStm32WithoutAnAnswerStaysUnregistered()
        {
            using (var rig = new SensorRig())
            {
                rig.Slave.Intercept = command => command[0] == 0xFF ? new byte[0] : null; // CONNECT gets no reply
                var xcp = new XcpProtocol(new Rs232XTransport(new SerialPort(rig.Port, 115200))) { CommandTimeoutInMs = 300 };
                xcp.Start();
                var sensor = new CortecSensorSTM32(xcp);
                try
                {
                    // Init returns after the failed connect. The name and scan list stay null, and
                    // the sensor is not added as a signal source.
                    sensor.Init();
                    Assert.Null(sensor.Name);
                    Assert.Null(sensor.ScanList);
                    Assert.DoesNotContain(sensor, ModelIoC.Signals.SignalSources);
                }
                finally
                {
                    // The sensor never connected, so the protocol is shut down directly.
                    xcp.Deinit();
                }
            }
        }

        [Fact]
        public void MagnetBoxCountsCycles()
        {
            using (var rig = new SensorRig())
            {
                rig.Identity("MAGNETBOX");
                // Serial 9 comes first and gives the name "MagnetBox0009".
                rig.Slave.Memory[0x10] = Bytes(BitConverter.GetBytes(9u), BitConverter.GetBytes(20240101u), new byte[16]);
                // The cycle count is the only signal this sensor has.
                rig.Slave.Memory[0xA0] = BitConverter.GetBytes(1234u);
                var sensor = new MagnetBox(rig.Port);
                try
                {
                    sensor.Init();
                    Assert.Equal("MagnetBox0009", sensor.Name);
                    sensor.Start();
                    var cycles = sensor.GetSignals().Single();
                    Assert.True(WaitFor(cycles, 1234));
                    Assert.Equal("MagnetBox0009:CycleCount", cycles.FullName);
                    // Start sent a user command with first byte 0xF1, the same as in the
                    // time-multiplexed panel test, and 0xB1 as its second byte.
                    Assert.Contains(rig.Slave.Received, c => c[0] == 0xF1 && c[1] == 0xB1);
                    sensor.Stop();
                }
                finally
                {
                    sensor.Disconnect();
                }
            }
        }

        [Fact]
        public void GarraRaReadsItsIdentityAndMeasures()
        {
            using (var rig = new SensorRig())
            {
                rig.Identity("GARRARA");
                rig.Slave.Memory[0x10] = Bytes(BitConverter.GetBytes(5u), BitConverter.GetBytes(20230405u));
                // Nine fields, read below in this order: MA3 first, P2 third, temperature fourth,
                // P2S eighth, and the closing byte pair.
                rig.Slave.Memory[0xA0] = Bytes(BitConverter.GetBytes((ushort)500), BitConverter.GetBytes((ushort)2800), BitConverter.GetBytes((ushort)2900),
                    BitConverter.GetBytes((short)-3), BitConverter.GetBytes((ushort)2850), BitConverter.GetBytes((ushort)2860),
                    BitConverter.GetBytes((short)4), BitConverter.GetBytes((short)-4), new byte[] { 2, 1 });
                var sensor = new GarraRaSensor(rig.Port);
                try
                {
                    // There is no Init call. The name is asserted right after the constructor, so
                    // the constructor must already have read the identity.
                    Assert.Equal("GarraRa 0005", sensor.Name);
                    // The production date is the decimal digits of the second 32-bit value at
                    // 0x10.
                    Assert.Equal("20230405", sensor.Configuration.ProductionDate);
                    // Set before Start, which writes it to address 0x20, as the one-byte read
                    // below shows.
                    sensor.ActiveMeasurement = 3;
                    sensor.Start();
                    Assert.True(sensor.DaqRunning);
                    Assert.True(WaitFor(sensor.GetSignals().Last(), 1)); // the push value, the packet's last
                    Assert.Equal(500, sensor.MA3Value);
                    Assert.Equal(2900, sensor.P2Value);
                    Assert.Equal(-3, sensor.TemperatureValue);
                    Assert.Equal(-4, sensor.P2SValue);
                    Assert.Equal(new byte[] { 3 }, rig.Slave.Read(0x20, 1));
                    sensor.Stop();
                    // Stop ends the DAQ that Start began.
                    Assert.False(sensor.DaqRunning);
                }
                finally
                {
                    sensor.Disconnect();
                }
            }
        }


        [Fact]
        public void SynoliaDebugApplicationPollsItsMeasurement()
        {
            using (var rig = new SensorRig())
            {
                rig.Slave.BlockAddresses = true;
                // A single block at 0xF1 with zero bytes between the asserted values, so each
                // asserted index finds its own nonzero value.
                rig.Slave.Memory[0xF1] = Bytes(BitConverter.GetBytes((short)-120), new byte[10], BitConverter.GetBytes(70000), new byte[12],
                    BitConverter.GetBytes((short)5), BitConverter.GetBytes((short)48), BitConverter.GetBytes((short)2), BitConverter.GetBytes((short)215));
                var xcp = rig.OpenXcp();
                try
                {
                    // The application is given the protocol already connected, before its Init.
                    Assert.True(xcp.Connect());
                    var application = new GALLANIX.DalleNix.Model.Applications.SynoliaDebug.SynoliaDebugApplication(xcp);
                    application.Init();
                    // One Poll reads the block synchronously without starting a DAQ, so the values
                    // are there when it returns.
                    application.Poll();
                    var signals = application.GetSignals().ToList();
                    Assert.Equal(-120, signals[0].GetValue());
                    Assert.Equal(70000, signals[6].GetValue());
                    Assert.Equal(48, signals[11].GetValue());
                    Assert.Equal(215, signals[13].GetValue());
                }
                finally
                {
                    xcp.Deinit();
                }
            }
        }

    }

    /// <summary>Model classes that take what they need from IoC (configuration manager, signal manager) and read the whole registry.</summary>
    [Collection("DalleNix model IoC")]
    public class IoCModelTests
    {
        [Fact]
        public void ApplicationFactoryPicksTheApplicationByName()
        {
            // Sets up the IoC services the applications draw on; it must run before any Create.
            ModelIoC.Ensure();
            // The serial port is never opened here; the factory only needs a protocol object to
            // give to the application.
            var xcp = new XcpProtocol(new Rs232XTransport(new SerialPort("unused")));
            var version = new SoftwareVersion { Major = 0, Minor = 3, Revision = 7 };
            // Some names share a prefix, such as RALVANIA_WW and RALVANIA_WW_CT, and each maps to
            // its own type, so the factory must match the whole name.
            var expected = new Dictionary<string, Type>
            {
                { "DORRAVEL_ZALDEDEX_VH6", typeof(GALLANIX.DalleNix.Model.Applications.DorravelZaldedex.DorravelZaldedexApplication) },
                { "RALVANIA_CW 1", typeof(GALLANIX.DalleNix.Model.Applications.Ralvania.RalvaniaCwApplication) },
                { "RALVANIA_WW_CT", typeof(GALLANIX.DalleNix.Model.Applications.Ralvania.RalvaniaWwCtApplication) },
                { "RALVANIA_WW", typeof(GALLANIX.DalleNix.Model.Applications.Ralvania.RalvaniaWwApplication) },
                { "SYTAVIO_STEAM", typeof(GALLANIX.DalleNix.Model.Applications.Sytavio.SytavioApplication) },
                { "ALLALOR_BUTTON", typeof(GALLANIX.DalleNix.Model.Applications.Allalor.AllalorButtonApplication) },
                { "Standard Sensor", typeof(GALLANIX.DalleNix.Model.Applications.VelvatroDripTraySensor.DripTraySensorApplication) },
                { "GARVEDEX_LS_REDESIGN", typeof(GALLANIX.DalleNix.Model.Applications.GARVEDEXLevelSwitchRedesign.GARVEDEXLevelSwitchRedesignApplication) },
                { "SYNOLIA", typeof(GALLANIX.DalleNix.Model.Applications.Synolia.SynoliaApplication) },
                { "SELNOBEX", typeof(GALLANIX.DalleNix.Model.Applications.Selnobex.SelnobexApplication) },
                { "SYSALIO", typeof(GALLANIX.DalleNix.Model.Applications.Sysalio.SysalioApplication) },
                { "MELNOLOR", typeof(GALLANIX.DalleNix.Model.Applications.Melnolor.MelnolorApplication) }
            };
            foreach (var pair in expected)
            {
                var application = GALLANIX.DalleNix.Model.Trinity.ApplicationFactory.Create(xcp, pair.Key, version);
                Assert.IsType(pair.Value, application);
                Assert.Equal(pair.Key, application.Name);
                // Checked while the application is still registered, so an application that
                // registered with no signals yet would show up here as a null.
                Assert.DoesNotContain(null, ModelIoC.Signals.Signals); // the registry still reads with the application in it
                // Each application is removed again so later tests find the registry as it was.
                // Trigger sources are removed from their own list.
                ModelIoC.Signals.UnregisterSignalSource(application); // some register before they have signals
                if (application is ITriggerSource source) ModelIoC.Signals.UnregisterTriggerSource(source);
            }

            // An unknown name gives null, not an exception.
            Assert.Null(GALLANIX.DalleNix.Model.Trinity.ApplicationFactory.Create(xcp, "UNKNOWN", version));
        }
        [Fact]
        public void DoaModuleReadsItsIdentityKeepsItsConfigurationAndMeasures()
        {
            ModelIoC.Ensure();
            using (var rig = new SensorRig())
            {
                rig.Slave.BlockAddresses = true;
                // Identity with version 2.0.5; its revision is asserted below.
                rig.Identity("DOA_2021", 2, 0, 5);
                rig.Slave.Memory[0x10] = Bytes(BitConverter.GetBytes(31u), BitConverter.GetBytes(20210101u), new byte[24]);
                // Two 16-bit readings, a 32-bit diff sum, a 32-bit average, a 16-bit temperature
                // and two padding bytes.
                rig.Slave.Memory[0xA0] = Bytes(BitConverter.GetBytes((ushort)700), BitConverter.GetBytes((ushort)720), BitConverter.GetBytes(40u), BitConverter.GetBytes(710u), BitConverter.GetBytes((short)24), new byte[2]);
                var module = new DOAModule(rig.Port);
                try
                {
                    module.Init();
                    Assert.Equal("DOA_2021", module.SoftwareName);
                    Assert.Equal(5u, module.SoftwareVersion.Revision);
                    // Reads the block at 0x10 into Configuration, which is where the serial 31
                    // comes from.
                    module.UploadConfiguration();
                    Assert.Equal(31u, module.Configuration.SerialNumber);
                    module.Configuration.SerialNumber = 32;
                    // Writes the changed serial back, so the first four bytes at 0x10 then hold
                    // 32.
                    Assert.True(module.DownloadConfiguration());
                    Assert.Equal(BitConverter.GetBytes(32u), rig.Slave.Read(0x10, 4));

                    module.Start();
                    Assert.True(WaitFor(module.GetSignals().ElementAt(3), 24)); // the temperature, the packet's last value
                    Assert.Equal(module.Name + ":Temperature", module.GetSignals().ElementAt(3).FullName);
                    Assert.Equal(700u, module.Callavik0);
                    Assert.Equal(720u, module.Callavik1);
                    // The average comes from its own packet field, 710, and is not computed from
                    // 700 and 720.
                    Assert.Equal(710, module.CallavikAvg);
                    Assert.Equal(40, module.InduteDiffSum);
                }
                finally
                {
                    module.Disconnect();
                }
            }
        }
    }
}
