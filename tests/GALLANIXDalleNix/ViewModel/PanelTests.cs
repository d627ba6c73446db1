/*
 * Builds the device panels the way the shell does and checks them against simulated devices. These
 * are a TCP server that answers as a climate chamber, simulated VISA instruments that record
 * commands and return preset replies, SensorRig XCP slaves, and the D-Bus driver library. Most
 * tests read SharedStart.Start first, so the shared program start has run before any view model
 * exists. A test then starts a panel, waits with Until for a polled value to appear, and stops the
 * panel. Polling panels are also checked to send nothing more after Stop. Sensors, drives and
 * registrations made for a test are released in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using Caliburn.Micro;
using Dorravel.Pellelix.DBusWrapper;
using ClimateContoller;
using GALLANIX.DalleNix.Model;
using GALLANIX.DalleNix.ViewModel;
using Gallanix.Components.Keysight;
using Gallanix.Equipment.Rigol;
using Gallanix.Framework.Xcp.Common;
using Gallanix.Measurement.Model;
using LinearSlideController.MDrive;
using NationalInstruments.VisaNS;
using SignalManagement;
using Tests.DalleNixModel;
using Tests.Start;
using Xunit;

namespace Tests.ViewModel
{
    /// <summary>The device panels as the shell builds them, polling their devices.</summary>
    [Collection(SharedStart.Collection)]
    public class PanelTests
    {
        /// <summary>
        /// Checks every 20 ms until the condition holds or the limit, 5000 ms by default, has
        /// passed. The limit is measured on a Stopwatch, so clock changes do not affect it. Returns
        /// false on timeout.
        /// </summary>
        internal static bool Until(Func<bool> condition, int milliseconds = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                Thread.Sleep(20);
            }
            return true;
        }

        [Fact]
        public void ClimateChamberPanel_ShowsThePolledEspecReadings()
        {
            // Read only so that the shared start runs; the value is not used.
            var start = SharedStart.Start;
            // An Espec chamber on 127.0.0.2 at the code's port: one reply line per command line.
            var listener = new TcpListener(IPAddress.Parse("127.0.0.2"), 57732);
            listener.Start();
            // A background thread serves one client and answers each line with exactly one line,
            // empty for unknown commands, so the driver never waits for a reply that will not
            // come.
            new Thread(() =>
            {
                try
                {
                    using (var client = listener.AcceptTcpClient())
                    using (var stream = client.GetStream())
                    {
                        var reader = new StreamReader(stream);
                        var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
                        string line;
                        while ((line = reader.ReadLine()) != null)
                            writer.WriteLine(line == "TEMP?" ? "23.46,25.0" : line == "HUMI?" ? "45.5,50.0" : "");
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            Espec espec = null;
            try
            {
                // As the shell's CreateEspecClimateChamber builds it.
                IEspecTransport transport = new EspecTcpTransport("127.0.0.2");
                transport.Connect();
                espec = new Espec(new EspecProtocol(transport));
                var panel = new ClimateChamberViewModel(espec);

                // Only the humidity is waited for, and the other three values are checked right
                // away. The 23.46 reply shown with one decimal is 23.5, and the second field of
                // each reply is the set value.
                Assert.True(Until(() => panel.ActualHumidity == $"{45.5:F1} %"));
                Assert.Equal($"{23.5:F1} °C", panel.ActualTemperature);
                Assert.Equal($"{25.0:F1} °C", panel.DesiredTemperature);
                Assert.Equal($"{50.0:F1} %", panel.DesiredHumidity);
            }
            finally
            {
                // espec stays null if building it failed; the listener is stopped in either case.
                espec?.Close();
                listener.Stop();
            }
        }

        [Fact]
        public void MultimeterPanel_StartShowsReadings_StopEndsThePolling()
        {
            var start = SharedStart.Start;
            // The simulated instrument is found by its full resource string, while the meter below
            // is configured with only the serial part.
            var dmm = SimulatedInstruments.Connect("USB0::0x2A8D::0x1301::MY34460042::INSTR");
            // Every voltage query now returns 1.25, which F3 shows as "1.250 V".
            dmm["MEAS:VOLT?"] = "1.25";
            var meter = new KeySight34460A(new KeySight34460AConfiguration { VisaAddress = "MY34460042", VoltageMeasurementRange = 10 })
            {
                // 1 ms intervals make the meter poll fast, so any polling that outlives Stop shows
                // up quickly in the command count.
                VoltageEnabled = true, MilliSecondsBetweenMeasurements = 1, MilliSecondsBetweenScans = 1
            };
            var panel = new MultimeterViewModel(meter);

            panel.StartMeasurement();
            Assert.True(Until(() => panel.Voltage == $"{1.25:F3} V"));
            panel.StopMeasurement();

            Assert.False(panel.IsMeasurementActive);
            // 100 ms lets a measurement already under way finish. After that, the number of
            // received commands must stay the same for 200 ms.
            Thread.Sleep(100);
            var count = dmm.Received.Count;
            Thread.Sleep(200);
            Assert.Equal(count, dmm.Received.Count);
        }

        [Fact]
        public void LcrMeterPanel_SendsTheChosenSettingsOnAnyCulture_AndShowsUnits()
        {
            var start = SharedStart.Start;
            var lcr = SimulatedInstruments.Connect("USB0::0x2A8D::0x2F01::MY4980042::INSTR");
            lcr["FETC:SMON:VDC?"] = "4.7";
            lcr["FETC:IMP:FORM?"] = "2.5,0.5";
            var meter = new KeySightE4980AL(new KeySightE4980ALConfiguration { VisaAddress = "MY4980042" }) { MilliSecondsBetweenMeasurements = 1 };
            // Frequency and bias are typed with units, and the commands below expect the plain
            // numbers 1200 and 1.5.
            var panel = new LCRMeterViewModel(meter) { SelectedFunc1 = "Vdc", SelectedFunc2 = "Idc", Frequency = "1.2 kHz", BIAS = "1.5 V" };
            var culture = Thread.CurrentThread.CurrentCulture;
            // German formatting writes decimals with a comma, so the "1.5" asserted below shows
            // that numbers are sent without the current culture.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                panel.StartMeasurement();
                // Called twice on purpose: the check after the finally block shows that a single
                // stop still ends all refreshing.
                panel.StartMeasurement();
                Assert.True(MorePanelTests.Pump(() => lcr["BIAS:VOLT:LEV"] != null && meter.VDC_V == 4.7 && meter.ImpReal == 2.5));
            }
            finally
            {
                panel.StopMeasurement();
                // Restored in finally so that later tests run in their own culture; the expected
                // strings below are formatted in it.
                Thread.CurrentThread.CurrentCulture = culture;
            }
            // Started twice, stopped once: no timer goes on refreshing the panel.
            var refreshes = 0;
            panel.PropertyChanged += (s, e) => { if (e.PropertyName == "VDC_V") refreshes++; };
            MorePanelTests.Pump(() => false, 100); // a tick queued before the stop may still run
            var afterStop = refreshes;
            MorePanelTests.Pump(() => false, 300);
            // No VDC_V change notification arrived in the 300 ms after the stop.
            Assert.Equal(afterStop, refreshes);
            Assert.Equal("1200", lcr["FREQ:CW"]);
            Assert.Equal("1.5", lcr["BIAS:VOLT:LEV"]);
            Assert.Equal($"{4.7} V", panel.VDC_V);
            Assert.Equal($"{2.5} V", panel.ImpReal);
            // The 0.5 in the second field of the impedance reply is shown as 500 mA.
            Assert.Equal("500 mA", panel.ImpImag);
        }

        [Fact]
        public void SupplyPanel_ProfileSetsTheChannels()
        {
            var start = SharedStart.Start;
            var dp = SimulatedInstruments.Connect("USB0::0x1AB1::0x0E11::DP8C0042::INSTR");
            var panel = new DP832ViewModel(new DP832(new DP832Configuration { VisaAddress = "DP8C0042" }));
            // The default steps are removed so that only the two steps below run.
            panel.TestSteps.Clear();
            panel.TestSteps.Add(new VoltageTestStep { Channel = 2, Voltage = 4.5, WaitTime = 0, Output = true });
            // A channel 4 step is added, but no SOUR4 command may go out, so the panel must skip
            // steps for that channel.
            panel.TestSteps.Add(new VoltageTestStep { Channel = 4, Voltage = 9, WaitTime = 0, Output = true });
            // One cycle, so the run ends and CanStartAutomatic becomes true again, which the wait
            // below relies on.
            panel.CycleCount = 1;

            panel.StartAutomatic();

            Assert.True(Until(() => panel.CanStartAutomatic && dp["SOUR2:VOLT"] == "4.5"));
            Assert.Equal("ON", dp["OUTP:STAT? CH2"]);
            Assert.DoesNotContain(dp.Received, c => c.StartsWith("SOUR4"));
        }

        [Fact]
        public void SlidePanel_MovesTheDriveToTheDesiredPosition()
        {
            // As the shell's CreateSlide builds it; the drive's position is in steps.
            var drive = new MDrive("COM9");
            var panel = new PositioningViewModel();
            panel.Init(drive);

            panel.DesiredPosition = 12.5;
            panel.SetPosition();

            // 12.5 / 5 = 2.5 rotations, so the drive is expected at 2.5 × StepsPerRotation steps.
            Assert.Equal(12.5 / 5 * drive.StepsPerRotation, drive.GetCurrentPostion());
            Assert.Equal($"{12.5:F1}", panel.ActualPosition);
            // The maximum velocity is expected to be two rotations' worth of steps.
            Assert.Equal(drive.StepsPerRotation * 2, drive.GetMaximumVelocity());
            panel.SetZeroPosition();
            // SetZeroPosition sets the drive's step count back to 0.
            Assert.Equal(0, drive.GetCurrentPostion());
        }

        [Fact]
        public void SlideOfADualSlide_ShowsItsEndPositionWithTheSlidesPolarity()
        {
            var slide = new SingleSlideViewModel(new SlideConfiguration { ComPort = "COM9", EndPosition = 200, IsDirectionLeftPositive = true, DistancePerRotationInMm = 5, Acceleration = 400 });
            // Left is the positive direction here, so the end position 200 is shown as -200.
            Assert.Equal(-200, slide.EndPosition);
            // Reads the drive from the private field _mDrive by reflection, so renaming that field
            // breaks this test.
            var drive = (IMDrive)typeof(SingleSlideViewModel).GetField("_mDrive", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(slide);
            Assert.Equal(400, drive.GetAcceleration());
            // The configured acceleration of 400 is expected for both speeding up and slowing
            // down.
            Assert.Equal(400, drive.GetDeceleration());
        }

        [Fact]
        public void MeasurementPanel_ListsTheDevices_CheckingASourceChecksItsSignals()
        {
            var start = SharedStart.Start;
            // Building the device registers it with the signal manager, which is why the finally
            // block unregisters it.
            var device = new GenericSignalDevice("PanelTestPump", new List<string> { "Level", "Flow" });
            try
            {
                var panel = new MeasurementViewModel();
                // Update fills the tree from the signal manager, so it has to run after the device
                // exists.
                panel.Update();

                var source = panel.SignalManagerTreeViewModel.SignalSources.Single(s => s.Name == "PanelTestPump");
                Assert.Equal(new[] { "Level", "Flow" }, source.Children.Cast<SignalViewModel>().Select(s => s.Name));

                // Checking a source checks every child, and unchecking it clears them all.
                source.IsChecked = true;
                Assert.All(source.Children, c => Assert.True(c.IsChecked));
                source.IsChecked = false;
                Assert.All(source.Children, c => Assert.False(c.IsChecked));
            }
            finally
            {
                IoC.Get<ISignalManager>().UnregisterSignalSource(device);
            }
        }

        [Fact]
        public void DoaPanel_StartRunsTheDaq_StopEndsIt_DisconnectFreesTheDBus()
        {
            var start = SharedStart.Start;
            // Running the DBusTests type initialiser loads libDBusDrv.so from the build folder for
            // the panel's D-Bus connection.
            RuntimeHelpers.RunClassConstructor(typeof(Tests.DBus.DBusTests).TypeHandle); // loads the stand-in D-Bus driver
            using (var rig = new SensorRig())
            {
                rig.Slave.BlockAddresses = true;
                rig.Identity("DOA_2021", 2, 0, 5);
                // 700 first, then 14 zero bytes; the first signal waits for 700.
                rig.Slave.Memory[0xA0] = SensorRig.Bytes(BitConverter.GetBytes((ushort)700), new byte[14]);
                var module = new DOAModule(rig.Port); // as the shell's CreateDOA makes it
                module.Init();
                var panel = new DOAViewModel(module);
                panel.Connect();
                // The D-Bus has to be connected before measuring, so this is checked first.
                Assert.True(panel.IsDBusConnected);

                panel.StartMeasurement();
                Assert.True(SensorRig.WaitFor(module.GetSignals().First(), 700u));
                panel.StopMeasurement();
                // StopMeasurement on the panel ends the slave's DAQ.
                Assert.False(rig.Slave.DaqRunning);
                panel.Disconnect(); // as the shell's Remove does
                // Disconnect frees every D-Bus port, so the D-Bus tests can open them again.
                Assert.All(DBusDevice.AvailablePorts, p => Assert.False(p.Locked));
            }
        }

        [Fact]
        public void CallavikPanel_ConfigureSendsModeAndTimeToTheDevice()
        {
            var start = SharedStart.Start;
            using (var rig = new SensorRig())
            {
                var panel = new CallavikSensorViewModel(new CallavikRawDataLogger(rig.Port)); // as the shell's CreateCallavikSensor makes it
                try
                {
                    panel.IsModeParallelSelected = true;
                    panel.MeasurementTime = 300;
                    panel.Configure();
                    // 300 = 256 + 44, so the byte after the mode byte at address 0 is 44.
                    Assert.Equal(new byte[] { (byte)CallavikMeasurementMode.Parallel, 44 }, rig.Slave.Read(0, 2)); // the time's low byte
                }
                finally
                {
                    // Runs even when an assertion fails, so the rig's port is released.
                    panel.Disconnect();
                }
            }
        }

        /// <summary>A Duotec sensor on the rig (scan list of three entries, two active), connected as the shell's CreateSensor(port) does.</summary>
        private static DuotecSensor Duotec(SensorRig rig, uint serial)
        {
            rig.Slave.BlockAddresses = true;
            // The identity, with version 1.0.900, decides which sensor type the factory creates
            // below.
            rig.Identity("DUOTEC", 1, 0, 900);
            // The default configuration, turned into bytes with the little-endian converter.
            rig.Slave.Memory[2] = DuotecConfigurationConverter.ToByteArray(new BitConverterLittle(), new DuotecConfiguration());
            // The serial number becomes part of the sensor's name, and the time-multiplexed test
            // finds its slots by that name.
            rig.Slave.Memory[176] = SensorRig.Bytes(BitConverter.GetBytes(serial), BitConverter.GetBytes(20220202u), new byte[1]);
            rig.Slave.Memory[1] = new byte[] { 3, 0, 0x88, 12 };
            // Three entries but a length of 2, so only the first two are active.
            var list = new ScanList2 { Length = 2, CycleTime = 200 };
            list.Entries.AddRange(new[] { new ScanListEntry2(), new ScanListEntry2(), new ScanListEntry2() });
            rig.Slave.Memory[4] = new ScanListBuilder().Build(list);
            // The cast throws if the factory returns any other type for this identity.
            var sensor = (DuotecSensor)DaltavexSensorFactory.Create(rig.OpenXcp());
            sensor.Init();
            return sensor;
        }

        [Fact]
        public void ScanListEditor_ShowsTheActiveEntries_AndTheirEditReachesTheSensor()
        {
            var start = SharedStart.Start;
            using (var rig = new SensorRig())
            {
                var sensor = Duotec(rig, 8);
                // A fresh temporary folder for the entry repository, deleted in the finally block.
                var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
                try
                {
                    var repository = new ScanListEntryRepository(directory);
                    var configuration = new DuotecConfigurationViewModel(sensor, repository);

                    // As EditScanList opens it: the sensor's own list, its active entries only.
                    var editor = new ScanListEditorViewModel(sensor.ScanList, repository);
                    // Indices 0 and 1 are the two active entries; the third entry is not shown.
                    Assert.Equal(new[] { 0, 1 }, editor.ScanListEntries.Select(e => e.Index));
                    // The entry comes from the sensor's own list, so editing it changes what the
                    // configuration panel downloads.
                    var entry = editor.ScanListEntries[1].Entry;
                    entry.MeasurementType = MeasurementType.Cortec;
                    entry.Options = new CortecOptions();
                    entry.Parameters = new CortecParameters();
                    // The download goes through the configuration panel, not through the editor.
                    configuration.DownloadDaltavexScanList();

                    Assert.Equal((byte)MeasurementType.Cortec, rig.Slave.Read(4, 21)[20]); // after the 8-byte header and the first entry
                }
                finally
                {
                    sensor.Deinit();
                    directory.Delete(true);
                }
            }
        }

        [Fact]
        public void DaltavexLiveView_ShowsTheSensorsSignalsInTwoHalves()
        {
            var start = SharedStart.Start;
            using (var rig = new SensorRig())
            {
                rig.Slave.BlockAddresses = true;
                rig.Identity("STM8S-CBASE", 1, 0, 800);
                rig.Slave.Memory[0x01] = new byte[] { 7, 0, 0, 3 };
                rig.Slave.Memory[0x03] = new byte[] { 1 }.Concat(new byte[30]).ToArray(); // one scan list entry
                rig.Slave.Memory[0xB0] = SensorRig.Bytes(BitConverter.GetBytes(6u), BitConverter.GetBytes(20240101u), new byte[1]);
                // Two zero bytes, then 500, then 1234 as the ADC value, then six padding bytes.
                rig.Slave.Memory[0xA0] = SensorRig.Bytes(new byte[2], BitConverter.GetBytes((ushort)500), BitConverter.GetBytes((ushort)1234), new byte[6]);
                var sensor = (DaltavexSensor)DaltavexSensorFactory.Create(rig.OpenXcp());
                try
                {
                    sensor.Init();
                    // Raw data setup comes before StartDaq and before the live view creates its
                    // signals.
                    sensor.SetupRawDataMeasurement();
                    sensor.StartDaq();
                    var live = new DaltavexLiveValuesViewModel(sensor); // as DaltavexMeasurementViewModel.StartMeasurement makes it
                    live.CreateSignals();
                    var signals = sensor.GetSignals().ToList();
                    // The signals are split at Count / 2 with integer division, so an odd count
                    // gives the extra signal to the second half; 7 signals become 3 and 4.
                    Assert.Equal(signals.Take(signals.Count / 2).Select(s => s.Name), live.Signals0.Select(s => s.Name));
                    Assert.Equal(signals.Skip(signals.Count / 2).Select(s => s.Name), live.Signals1.Select(s => s.Name));
                    // Update is called inside the wait because the live values only change when it
                    // runs.
                    Assert.True(Until(() => { live.Update(); return live.Signals0[3].Value == "1234"; })); // the ADC
                    sensor.StopDaq();
                }
                finally
                {
                    sensor.Deinit();
                }
            }
        }

        [Fact]
        public void TimeMultiplexedMeasurement_GivesEachSelectedSensorItsSlotInTurn_AndAllOnAfterStop()
        {
            var start = SharedStart.Start;
            using (var rigA = new SensorRig())
            using (var rigB = new SensorRig())
            {
                // Different serials give the two sensors different names, so each slot can be
                // found by name.
                var a = Duotec(rigA, 21);
                var b = Duotec(rigB, 22);
                try
                {
                    var panel = new TimeMultiplexedMeasurementViewModel(); // as the shell's CreateTimeMultiplexedMeasurement makes it
                    // The panel lists every registered device; only this test's two sensors are
                    // selected.
                    var slots = panel.Measurements.Where(m => m.DeviceName == a.Name || m.DeviceName == b.Name).ToList();
                    Assert.Equal(2, slots.Count);
                    foreach (var slot in slots)
                    {
                        slot.Use = true;
                        // One time unit per slot keeps each cycle short.
                        slot.MeasureTime = 1;
                    }

                    panel.Start();
                    // Within one cycle each sensor is switched off (user command 0xC1) for the other's
                    // slot and on (0xC0) for its own.
                    foreach (var rig in new[] { rigA, rigB })
                    {
                        // 8000 ms leaves room for a full cycle through both slots.
                        Assert.True(rig.Slave.WaitFor(c => c[0] == 0xF1 && c[1] == 0xC1, 8000));
                        Assert.True(rig.Slave.WaitFor(c => c[0] == 0xF1 && c[1] == 0xC0, 8000));
                    }

                    // Stop lets the running slot finish, then switches every selected sensor on.
                    panel.Stop();
                    foreach (var rig in new[] { rigA, rigB })
                    {
                        // At least two "on" commands are expected: one from the sensor's own slot
                        // during the cycle and one from Stop.
                        Assert.True(Until(() => rig.Slave.Received.Count(c => c[0] == 0xF1 && c[1] == 0xC0) >= 2, 8000));
                    }
                    // After Stop every selected slot reports active.
                    Assert.All(slots, slot => Assert.True(slot.Active));
                }
                finally
                {
                    // Both sensors are deinitialised even when an assertion fails, before their
                    // rigs are disposed.
                    a.Deinit();
                    b.Deinit();
                }
            }
        }
    }
}
