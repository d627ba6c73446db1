using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Gallanix.Equipment.LevelControl;
using NationalInstruments.DAQmx;
using Tests.NationalDaq;
using Xunit;

namespace Tests.Gallanix
{
    [Collection(Tests.Start.SharedStart.Collection)]
    public class LevelControllerTests
    {
        /// <summary>
        /// The scale is 10 units per volt, so 4.2 V reads as 42 and 3 V as 30. PumpingThreshold 5
        /// is the coarse band and Tolerance 3 the fine band used in the regulation test.
        /// </summary>
        private static LevelControllerConfiguration Configuration(string dev) => new LevelControllerConfiguration
        {
            AnalogChannelLevelMeasurement = dev + "/ai0",
            LevelAt0V = 0,
            LevelAt10V = 100,
            DigitalChannelBreakOutBoardEnable = dev + "/port0/line0",
            DigitalChannelSensorSupply = dev + "/port0/line1",
            DigitalChannelFill = dev + "/port0/line2",
            DigitalChannelEmpty = dev + "/port0/line3",
            PumpingThreshold = 5,
            Tolerance = 3,
            MicroStepMilliseconds = 100
        };

        [Fact]
        public void Fills_towards_the_desired_level_and_stops_within_tolerance()
        {
            DaqTestServices.Use();
            SimulatedDaq.Attach("TankDev");
            double level = 30;
            // The tank starts at 30 units, which is 3 V, and the assert below shows that the
            // desired level starts at that measured value.
            SimulatedDaq.SetVoltage("TankDev/ai0", level / 10);
            var controller = new LevelController(Configuration("TankDev"));
            Assert.Equal(30, controller.DesiredFillLevel, 6);

            // The tank: the pump fills or empties 20 units per second while its line is on.
            var run = true;
            // filled latches whether the fill line was ever on, so passing needs real pumping and
            // not just a level that happens to lie near 50.
            var filled = false;
            var tank = new Thread(() =>
            {
                while (run)
                {
                    var fill = SimulatedDaq.GetLine("TankDev/port0/line2");
                    var empty = SimulatedDaq.GetLine("TankDev/port0/line3");
                    filled |= fill;
                    // The level rises while fill is on, falls while empty is on, and stays put
                    // when both are on or both are off.
                    level += (fill ? 0.2 : 0) - (empty ? 0.2 : 0);
                    SimulatedDaq.SetVoltage("TankDev/ai0", level / 10);
                    Thread.Sleep(10);
                }
            }) { IsBackground = true };
            tank.Start();
            try
            {
                controller.DesiredFillLevel = 50;
                controller.Active = true;
                controller.Start();
                var state = controller.GetSignals().First(s => s.Name == "State");
                var watch = Stopwatch.StartNew();
                // Waits up to 20 s for Stop with the level within 3 of 50. It also requires at
                // least 1 s to have passed, so a Stop read before regulation begins cannot end the
                // wait early.
                while (watch.Elapsed < TimeSpan.FromSeconds(20)
                       && !((int)state.GetValue() == (int)LevelControllerAction.Stop && Math.Abs(level - 50) < 3 && watch.Elapsed > TimeSpan.FromSeconds(1)))
                    Thread.Sleep(50);
                Assert.True(filled);
                Assert.InRange(level, 47, 53);
                Assert.Equal((int)LevelControllerAction.Stop, (int)state.GetValue());
                Assert.False(SimulatedDaq.GetLine("TankDev/port0/line2"));
            }
            finally
            {
                // Runs even when an assert fails: it stops regulating and lets the tank thread
                // leave its loop.
                controller.Active = false;
                run = false;
            }
        }

        [Fact]
        public void Manual_fill_and_empty_switch_the_lines()
        {
            DaqTestServices.Use();
            SimulatedDaq.Attach("ManualDev");
            SimulatedDaq.SetVoltage("ManualDev/ai0", 4.2);
            var controller = new LevelController(Configuration("ManualDev"));
            // Construction alone switches on the breakout enable line (line0) and the sensor
            // supply line (line1).
            Assert.True(SimulatedDaq.GetLine("ManualDev/port0/line0"));
            Assert.True(SimulatedDaq.GetLine("ManualDev/port0/line1"));
            // Trigger takes a sample: 4.2 V times 10 units per volt gives ActualFillLevel 42.
            controller.Trigger();
            Assert.Equal(42, controller.ActualFillLevel, 6);

            controller.FillManualStart();
            Assert.True(SimulatedDaq.GetLine("ManualDev/port0/line2"));
            // Manual fill drives only the fill line, and ending it releases that line before
            // emptying begins.
            Assert.False(SimulatedDaq.GetLine("ManualDev/port0/line3"));
            controller.FillManualEnd();
            Assert.False(SimulatedDaq.GetLine("ManualDev/port0/line2"));
            controller.EmptyManualStart();
            Assert.True(SimulatedDaq.GetLine("ManualDev/port0/line3"));
            controller.EmptyManualEnd();
            Assert.False(SimulatedDaq.GetLine("ManualDev/port0/line3"));
        }

        [Fact]
        public void Regulate_keeps_the_coarse_and_fine_bands()
        {
            DaqTestServices.Use();
            SimulatedDaq.Attach("RuleDev");
            var controller = new LevelController(Configuration("RuleDev"));
            // While Active is false the result is Inactive, even 40 below the target.
            Assert.Equal(LevelControllerAction.Inactive, controller.Regulate(10, 50));
            controller.Active = true;
            // Coarse band: 52 is 2 off, inside 5, so Stop; 56 is 6 above, so Empty; 44 is 6 below,
            // so Fill.
            Assert.Equal(LevelControllerAction.Stop, controller.Regulate(52, 50));
            Assert.Equal(LevelControllerAction.Empty, controller.Regulate(56, 50));
            Assert.Equal(LevelControllerAction.Fill, controller.Regulate(44, 50));
            // Fine band: 52 is 2 off, inside tolerance 3, so Stop; 53.5 is 3.5 above, so
            // EmptyMicroStep; 46.5 is 3.5 below, so FillMicroStep.
            Assert.Equal(LevelControllerAction.Stop, controller.RegulateFine(52, 50));
            Assert.Equal(LevelControllerAction.EmptyMicroStep, controller.RegulateFine(53.5, 50));
            Assert.Equal(LevelControllerAction.FillMicroStep, controller.RegulateFine(46.5, 50));
        }
    }
}
