/*
 * Drives an EnduranceTestBench on the simulated DAQ device BenchDev with two pneumatic channels,
 * Push with factor 50 and Pull with factor 25. Tests set input voltages and lines, call Trigger or
 * TriggerSolenoid, then read the output voltage, the lines and the bench's signals. xunit builds
 * the class once per test, so each test gets a new bench.
 */
using System.Linq;
using System.Threading;
using Gallanix.Equipment.JalsaRa;
using NationalInstruments.DAQmx;
using Tests.NationalDaq;
using Xunit;

namespace Tests.Gallanix
{
    [Collection(Tests.Start.SharedStart.Collection)]
    public class EnduranceTestBenchTests
    {
        private readonly EnduranceTestBench _bench;

        /// <summary>
        /// Runs before each test, so every test starts with Push as the selected channel.
        /// </summary>
        public EnduranceTestBenchTests()
        {
            DaqTestServices.Use();
            SimulatedDaq.Attach("BenchDev");
            _bench = new EnduranceTestBench(new EnduranceTestBenchConfiguration
            {
                Name = "Bench",
                Channels = new PneumaticChannelConfigurations
                {
                    new PneumaticChannelConfiguration { Name = "Push", DigitalChannel = "BenchDev/port0/line0", PressureToForceFactor = 50 },
                    new PneumaticChannelConfiguration { Name = "Pull", DigitalChannel = "BenchDev/port0/line1", PressureToForceFactor = 25 }
                },
                DigitalChannelSolenoid = "BenchDev/port1/line0",
                DigitalChannelDoorState = "BenchDev/port1/line1",
                AnalogChannelVoltageSetpoint = "BenchDev/ao0",
                AnalogChannelVoltageMeasurement = "BenchDev/ai0"
            });
        }

        private object Signal(string name) => _bench.GetSignals().First(s => s.Name == name).GetValue();

        [Fact]
        public void Desired_force_sets_the_valve_pressure_on_the_selected_channel()
        {
            // The first channel, Push, is selected at start, so its line is high.
            Assert.True(SimulatedDaq.GetLine("BenchDev/port0/line0"));
            _bench.DesiredForce = 200;
            SimulatedDaq.SetVoltage("BenchDev/ai0", 3);
            _bench.Trigger();
            // 200 N divided by factor 50 gives a 4 V setpoint.
            Assert.Equal(4, SimulatedDaq.GetVoltage("BenchDev/ao0"), 6);
            // The measured 3 V times factor 50 gives 150 N.
            Assert.Equal(150.0, (double)Signal("ActualForce"), 6);

            _bench.Direction = "Pull";
            Assert.False(SimulatedDaq.GetLine("BenchDev/port0/line0"));
            Assert.True(SimulatedDaq.GetLine("BenchDev/port0/line1"));
            Assert.Equal(1, (int)Signal("Direction"));
            _bench.Trigger();
            Assert.Equal(8, SimulatedDaq.GetVoltage("BenchDev/ao0"), 6); // 200 N at factor 25
            _bench.DesiredForce = 50;
            _bench.Trigger();
            // 50 N divided by factor 25 gives 2 V.
            Assert.Equal(2, SimulatedDaq.GetVoltage("BenchDev/ao0"), 6);
            // The earlier 3 V, now times Pull's factor 25, gives 75 N.
            Assert.Equal(75.0, _bench.ActualForce, 6);

            // An unknown direction leaves Pull's line high and reports Direction as -1.
            _bench.Direction = "Sideways";
            Assert.True(SimulatedDaq.GetLine("BenchDev/port0/line1"));
            Assert.Equal(-1, (int)Signal("Direction"));
        }

        [Fact]
        public void Solenoid_pulses_and_door_input_is_read()
        {
            var seen = false;
            var done = false;
            // Polls the solenoid line without pause while TriggerSolenoid runs, so a short pulse
            // still sets seen.
            var watcher = new Thread(() => { while (!Volatile.Read(ref done)) seen |= SimulatedDaq.GetLine("BenchDev/port1/line0"); });
            watcher.Start();
            _bench.TriggerSolenoid();
            // Stops the watcher once TriggerSolenoid returns; by then the line has to be low
            // again.
            Volatile.Write(ref done, true);
            watcher.Join(1000);
            Assert.True(seen);
            Assert.False(SimulatedDaq.GetLine("BenchDev/port1/line0"));

            // The door line is read on Trigger: high gives DoorState 1 and low gives 0.
            SimulatedDaq.SetLine("BenchDev/port1/line1", true);
            _bench.Trigger();
            Assert.Equal(1, (int)Signal("DoorState"));
            SimulatedDaq.SetLine("BenchDev/port1/line1", false);
            _bench.Trigger();
            Assert.Equal(0, (int)Signal("DoorState"));
        }
    }
}
