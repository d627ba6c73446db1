/*
 * Builds the program's panels on this test thread and drives their dispatcher timers with Pump
 * until the expected state shows. The DorbeVia panels talk Modbus to local ModbusServer instances.
 * The measurement setup writes a file for a registered test device. The Keyence, pipetting and
 * fill level panels run against a simulated laser, a Modbus arm whose part the test plays, and a
 * simulated DAQ. Each test undoes the registrations it made.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Threading;
using Caliburn.Micro;
using DorbeVia;
using GALLANIX.DalleNix.Model;
using GALLANIX.DalleNix.Properties;
using GALLANIX.DalleNix.ViewModel;
using NModbus;
using SignalManagement;
using Gallanix.Equipment.LevelControl;
using NationalInstruments.DAQmx;
using UniversalRobots;
using GALLANIX.DalleNix.ViewModel.Devices;
using GALLANIX.DalleNix.ViewModel.Testbenches;
using Tests.DorbeVia;
using Tests.Start;
using Xunit;

namespace Tests.ViewModel
{
    /// <summary>The DorbeVia panels and the measurement setup, as the program joins them.</summary>
    [Collection(SharedStart.Collection)]
    public class MorePanelTests
    {
        /// <summary>Runs this thread's dispatcher (the panels' timers) until the condition holds.</summary>
        internal static bool Pump(Func<bool> condition, int milliseconds = 5000)
        {
            // A thread pool timer posts the check onto this dispatcher every 20 ms. When the
            // condition holds or the time is up, clearing frame.Continue ends PushFrame. Until
            // then PushFrame runs the queue, including the panels' timers.
            var dispatcher = Dispatcher.CurrentDispatcher;
            var frame = new DispatcherFrame();
            var watch = Stopwatch.StartNew();
            using (new Timer(_ => dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (condition() || watch.ElapsedMilliseconds > milliseconds) frame.Continue = false;
            })), null, 0, 20))
            {
                Dispatcher.PushFrame(frame);
            }
            // The condition is checked once more, so a timeout counts as failure only when the
            // condition is still false.
            return condition();
        }

        /// <summary>Counts the changes of the property the panel's timer raises on the channels.</summary>
        private static Func<int> Changes(IEnumerable<INotifyPropertyChanged> channels, string property)
        {
            // The closures share this counter; the handlers are never removed, so counting
            // continues for the life of the channels.
            var count = 0;
            foreach (var channel in channels)
                channel.PropertyChanged += (s, e) => { if (e.PropertyName == property) count++; };
            return () => count;
        }

        /// <summary>As the shell's CreateET* does: a TcpClient to the configured address and a master over it.</summary>
        private static IModbusMaster Connect(ModbusServer server)
        {
            var configuration = new DorbeViaConfiguration { IpAddress = "127.0.0.1" };
            // The servers are created with port 0, and server.Port gives the port the client
            // actually connects to.
            return new ModbusFactory().CreateMaster(new TcpClient(configuration.IpAddress, server.Port));
        }

        [Fact]
        public void DorbeViaPanels_RefreshThePolledChannels_AndWriteOutputs()
        {
            var start = SharedStart.Start;
            using (var server2255 = new ModbusServer("127.0.0.1", 0, 1))
            using (var server2261 = new ModbusServer("127.0.0.1", 0, 1))
            using (var server7226 = new ModbusServer("127.0.0.1", 0, 1))
            {
                // Coil input 3 is set so that DigitalInputs[3] has to read true.
                server2255.Slave.DataStore.CoilInputs.WritePoints(3, new[] { true });
                // The test expects this raw 32767 to show as 10.0 on the first analog input.
                server7226.Slave.DataStore.InputRegisters.WritePoints(0, new ushort[] { 32767 });
                var et2255 = new ET2255ViewModel(new ET2255("ET2255", Connect(server2255)));
                var et2261 = new ET2261ViewModel(new ET2261("ET2261", Connect(server2261)));
                var et7226 = new ET7226ViewModel(new ET7226("ET7226", Connect(server7226)));
                var inputs2255 = Changes(et2255.DigitalInputs, "State");
                var outputs2261 = Changes(et2261.OutputChannels, "State");
                var inputs7226 = Changes(et7226.DigitalInputs, "State");
                var analog7226 = Changes(et7226.AnalogInputs, "Value");

                // The change counts go beyond one refresh, which shows that the timers poll again
                // and again and do not read only once.
                Assert.True(Pump(() => et2255.DigitalInputs.ElementAt(3).State && et7226.AnalogInputs.First().Value == 10.0
                    && inputs2255() > 8 && outputs2261() > 10 && inputs7226() > 2 && analog7226() > 6));

                et2255.DigitalOutputs.ElementAt(5).State = true;
                // Reading coils 4 to 6 gives false, true, false, so setting output 5 wrote coil 5
                // alone.
                Assert.Equal(new[] { false, true, false }, server2255.Slave.DataStore.CoilDiscretes.ReadPoints(4, 3));
            }
        }

        /// <summary>
        /// Only '\n' separates lines, so a '\r' would stay at a line's end; the exact header assert
        /// below expects none.
        /// </summary>
        private static string[] Lines(string file)
        {
            using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void MeasurementSetup_WritesTheCheckedSignalsAtEachTrigger_UntilStopped()
        {
            var start = SharedStart.Start;
            var manager = IoC.Get<ISignalManager>();
            var device = new GenericSignalDevice("SetupTestTank", new List<string> { "Level", "Flow" });
            // A 20 ms trigger, which appears in TriggerSources as System:SetupTest20ms once it is
            // registered.
            var trigger = new TimeTrigger(TimeSpan.FromMilliseconds(20), "SetupTest20ms");
            manager.RegisterTriggerSource(trigger);
            var directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(directory);
            // The setup logs to Settings.Default.LoggingDirectory, so the test points it at a
            // temporary directory and restores it in finally.
            var loggingDirectory = Settings.Default.LoggingDirectory;
            try
            {
                Settings.Default.LoggingDirectory = directory;
                // Level is given 12 and Flow 3 before the measurement exists, and each data row is
                // expected to end with those values.
                foreach (var signal in device.GetSignals()) signal.AddValue(signal.Name == "Level" ? 12 : 3);
                var setup = new MeasurementSetupViewModel();
                setup.CreateMeasurement();
                var measurement = setup.MeasurementViewModels.Single();
                measurement.Update();
                measurement.SignalManagerTreeViewModel.SignalSources.Single(s => s.Name == "SetupTestTank").IsChecked = true;
                measurement.TriggerSource = measurement.TriggerSources.Single(t => t.TriggerSourceName == "System:SetupTest20ms");

                setup.StartMeasurement();
                // Starting creates exactly one file matching Measurement1_*.txt; Single fails if
                // there is none or more than one.
                var file = Directory.GetFiles(directory, "Measurement1_*.txt").Single();
                // More than three lines means the header plus several triggered rows.
                Assert.True(PanelTests.Until(() => Lines(file).Length > 3));
                setup.StopMeasurement();

                // The line count is read 300 ms after stopping and again 200 ms later; equal
                // counts show that no rows are written after the stop.
                Thread.Sleep(300);
                var lines = Lines(file);
                Thread.Sleep(200);
                Assert.Equal(lines.Length, Lines(file).Length);
                Assert.Equal("Time(ms)\tLevel\tFlow\t", lines[0]);
                // lines[0] is the header, so lines[2] is the second data row.
                Assert.EndsWith("\t12\t3\t", lines[2]);
            }
            finally
            {
                Settings.Default.LoggingDirectory = loggingDirectory;
                manager.UnregisterSignalSource(device);
                manager.UnregisterTriggerSource(trigger);
                Directory.Delete(directory, true);
            }
        }

        [Fact]
        public void KeyencePanel_RefreshesTheLaserValueOnItsTimer()
        {
            var start = SharedStart.Start;
            // The simulated distance is set before the laser is made, so every refresh reads 7.5.
            LKIF2.SimulatedDistance = 7.5;
            var laser = new global::Gallanix.Components.Keyence.LKG5000(); // as the shell's CreateKeyenceGK5000 makes it
            try
            {
                var panel = new KeyenceG5000ViewModel(laser);
                var changes = Changes(new[] { panel }, "LaserValue");
                // At least three changes show that the panel's timer refreshes the value, not just
                // its constructor.
                Assert.True(Pump(() => changes() >= 3));
                Assert.Equal(7.5, panel.LaserValue);
            }
            finally
            {
                // The laser is registered as both a signal source and a trigger source, so both
                // are removed.
                IoC.Get<ISignalManager>().UnregisterSignalSource(laser);
                IoC.Get<ISignalManager>().UnregisterTriggerSource(laser);
            }
        }

        [Fact]
        public void PipettingTestbench_MovesTheRobotAndDosesOncePerCycle()
        {
            var start = SharedStart.Start;
            // Loopback addresses of its own: the robot test's robot keeps 127.0.0.3:502.
            var configuration = new RobotConfiguration { RobotIpAddress = "127.0.0.6", HostIpAddress = "127.0.0.7", MinimumPosition = 1, MaximumPosition = 3 };
            using (var arm = new ModbusServer(configuration.RobotIpAddress, 502, 255))
            {
                // As the shell's LoadDevices and CreatePipettingTestbench join them.
                var robot = new RobotViewModel(new Robot(configuration)).Robot;
                try
                {
                    // Two cycles with 100 ms of dosing and 50 ms of waiting after it.
                    var bench = new PipettingTestbenchViewModel(robot) { CycleCount = 2, DoseTime = 100, PostDoseTime = 50 };
                    bench.Workflow[1].Parameter = 1; // move to 1, dose once, wait 100 ms
                    var outputs = new List<ushort>();
                    using (var armMaster = new ModbusFactory().CreateMaster(new TcpClient(configuration.HostIpAddress, 502)))
                    {
                        bench.StartAutomatic();
                        var watch = Stopwatch.StartNew();
                        // The arm goes where the host sends it; its output register is sampled.
                        while (!bench.CanStartAutomatic && watch.ElapsedMilliseconds < 10000)
                        {
                            // Copies the target in input register 4130 to register 4131, so the
                            // arm reports back the position it was sent.
                            armMaster.WriteSingleRegister(255, 4131, armMaster.ReadInputRegisters(255, 4130, 1)[0]);
                            // Samples holding register 1 of the arm every 10 ms, often enough to
                            // see each 100 ms dose.
                            outputs.Add(arm.Slave.DataStore.HoldingRegisters.ReadPoints(1, 1)[0]);
                            Thread.Sleep(10);
                        }
                    }

                    Assert.True(bench.CanStartAutomatic);
                    Assert.Equal(1, robot.ActualPosition);
                    // Output 3 went high once per cycle and ended low.
                    Assert.Equal(2, outputs.Zip(outputs.Skip(1), (a, b) => (a & 8) == 0 && (b & 8) != 0).Count(rise => rise));
                    Assert.Equal(0, outputs.Last() & 8);
                }
                finally
                {
                    IoC.Get<ISignalManager>().UnregisterSignalSource(robot);
                }
            }
        }

        [Fact]
        public void FillLevelPanel_RunsItsProfile_HandingEachStepsLevelToTheController()
        {
            var start = SharedStart.Start;
            // At 3.0 V on ai0, with 0 at 0 V and 100 at 10 V, the level reads 30, which Init takes
            // as DesiredFillLevel.
            SimulatedDaq.Attach("ProfileDev");
            SimulatedDaq.SetVoltage("ProfileDev/ai0", 3.0);
            // As the shell's LoadDevices makes it from a LevelControllerConfiguration.
            var controller = new LevelController(new LevelControllerConfiguration
            {
                AnalogChannelLevelMeasurement = "ProfileDev/ai0", LevelAt0V = 0, LevelAt10V = 100,
                DigitalChannelBreakOutBoardEnable = "ProfileDev/port0/line0", DigitalChannelSensorSupply = "ProfileDev/port0/line1",
                DigitalChannelFill = "ProfileDev/port0/line2", DigitalChannelEmpty = "ProfileDev/port0/line3",
                PumpingThreshold = 5, Tolerance = 3, MicroStepMilliseconds = 100
            });
            var panel = new FillLevelViewModel(controller);
            try
            {
                panel.Init();
                Assert.Equal(30, panel.DesiredFillLevel, 6);
                // Replaces the profile with two steps, 40 and then 60, each with WaitTime 1, run
                // for one cycle.
                panel.TestSteps.Clear();
                panel.TestSteps.Add(new TestStep { FillLevel = 40, WaitTime = 1 });
                panel.TestSteps.Add(new TestStep { FillLevel = 60, WaitTime = 1 });
                panel.CycleCount = 1;

                panel.StartAutomatic();
                // The controller's DesiredFillLevel has to follow each step in order before the
                // panel can be started again.
                Assert.True(Pump(() => controller.DesiredFillLevel == 40));
                Assert.True(Pump(() => controller.DesiredFillLevel == 60));
                Assert.True(Pump(() => panel.CanStartAutomatic));
                // Step index 1 is the second step, the last one run, and the cycle counter is 1.
                Assert.Equal(new object[] { 1, 1 }, panel.GetSignals().Select(signal => signal.GetValue())); // the last step's index, the cycle
            }
            finally
            {
                IoC.Get<ISignalManager>().UnregisterSignalSource(panel);
                IoC.Get<ISignalManager>().UnregisterSignalSource(controller);
            }
        }
    }
}
