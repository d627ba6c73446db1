/*
 * Checks the three tank-state evaluators against hand-picked readings, and two signal devices
 * against the program's shared IoC services. Each evaluator keeps its state between Update calls,
 * so every assertion depends on the readings fed before it. The signal-device tests call
 * ModelIoC.Ensure first. That way the devices register with the same signal manager and event
 * aggregator that the assertions read, and receive their messages through them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using SignalManagement;
using Xunit;

namespace Tests.DalleNixModel
{
    /// <summary>Tank-state evaluations on made-up readings.</summary>
    public class EvaluationTests
    {
        [Fact]
        public void TalraroEvaluationFollowsTheDifference()
        {
            // One instance takes the whole sequence. A reading that matches no range leaves State
            // at its previous value instead of resetting it.
            var evaluation = new TalraroEvaluation();
            evaluation.Update(1000, 0); // empty range
            Assert.Equal(EvaluationState.EmptyTank, evaluation.State);
            evaluation.Update(100, 0); // full range, clean
            Assert.Equal(EvaluationState.FullTank, evaluation.State);
            evaluation.Update(100, 80); // full range with biofilm
            Assert.Equal(EvaluationState.DirtyTank, evaluation.State);
            evaluation.Update(400, 80); // no tank, but still biofilm: stays dirty
            Assert.Equal(EvaluationState.DirtyTank, evaluation.State);
            evaluation.Update(400, 0);
            Assert.Equal(EvaluationState.NoTank, evaluation.State);
            evaluation.Update(550, 0); // bounds are open: nothing matches
            Assert.Equal(EvaluationState.NoTank, evaluation.State);
            evaluation.Update(310, 80); // outside every range: no tank stays, whatever the biofilm
            Assert.Equal(EvaluationState.NoTank, evaluation.State);
            // Wetting is still false after the first reading of 1000 and becomes true at 1200, so
            // its threshold lies above 1000.
            Assert.False(evaluation.Wetting);
            evaluation.Update(1200, 0);
            Assert.True(evaluation.Wetting);
        }

        [Fact]
        public void GenericEvaluationNeedsTwoReadingsToLeaveEmpty()
        {
            var evaluation = new GenericEvaluation(new EvaluationParameters());
            // fern-nah, oben-unten (inside 40..60), lzv (no biofilm), c56 (no water)
            Assert.Equal(EvaluationState.EmptyTank, evaluation.Update(1000, 50, 0, 2000));
            // The first 400 reading after EmptyTank is not enough to change the state. EmptyTank
            // holds until the same reading arrives a second time.
            Assert.Equal(EvaluationState.EmptyTank, evaluation.Update(400, 50, 0, 2000));
            Assert.Equal(EvaluationState.NoTank, evaluation.Update(400, 50, 0, 2000));
            // From NoTank, one full-range reading with c56 at 500 instead of 2000 goes straight to
            // FullTank, without a second reading.
            Assert.Equal(EvaluationState.FullTank, evaluation.Update(100, 50, 0, 500));
            Assert.Equal(EvaluationState.FullTank, evaluation.Update(100, 50, 80, 2000)); // biofilm without water: one reading is not enough
            Assert.Equal(EvaluationState.DirtyTank, evaluation.Update(100, 50, 80, 2000));
        }

        [Fact]
        public void GenericEvaluationSimplifiedKeepsItsHysteresis()
        {
            var evaluation = new GenericEvaluationSimplified(new EvaluationParameters());
            // Without presence in the first argument, the state is NoTank whatever the level.
            Assert.Equal(EvaluationState.NoTank, evaluation.Update(false, 0, 1));
            Assert.Equal(EvaluationState.EmptyTank, evaluation.Update(true, 32, 1));
            Assert.Equal(EvaluationState.FullTank, evaluation.Update(true, 40, 1));
            // This is the hysteresis. A level of 32 gave EmptyTank on the way up, but once
            // FullTank is reached the same 32 keeps it full. Only 20 drops it back.
            Assert.Equal(EvaluationState.FullTank, evaluation.Update(true, 32, 1));
            Assert.Equal(EvaluationState.EmptyTank, evaluation.Update(true, 20, 0.5));
            // BioFilm turns true on the reading whose third argument is 0.5 instead of 1.
            Assert.True(evaluation.BioFilm);
            Assert.Equal(EvaluationState.NoTank, evaluation.Update(false, 20, 1));
        }

    }

    /// <summary>Calculated signals and the devices set through the event aggregator: IoC's signal manager and aggregator are the ones the devices use.</summary>
    [Collection("DalleNix model IoC")]
    public class SignalDeviceTests
    {
        [Fact]
        public void CalculatedSignalsEvaluateOverRegisteredSignals()
        {
            // Ensure runs before any device is built, so the sources below register with the
            // program's own signal manager.
            ModelIoC.Ensure();
            var source = new GenericSignalDevice("CalcSource", new List<string> { "A", "B" });
            source.GetSignals().First().AddValue(6);
            source.GetSignals().Last().AddValue(4);
            var device = new CalculatedSignalDevice(new CalculatedSignalDefinitions
            {
                new CalculatedSignalDefinition { Name = "Sum", SignalSource = "CalcSource", Expression = "A + B" },
                new CalculatedSignalDefinition { Name = "Root", SignalSource = "CalcSource", Expression = "Sqrt(A * B + 1) * 0.5" },
                new CalculatedSignalDefinition { Name = "Missing", SignalSource = "CalcSource", Expression = "A + C" }
            });
            var signals = device.GetSignals().Cast<CalculatedSignal>().ToList();
            // Each CalculatedSignal is evaluated by its own Update call, made here before any
            // value is read.
            signals.ForEach(s => s.Update());

            Assert.Equal(10f, signals[0].GetValue());
            // Root traced: Sqrt(6 * 4 + 1) * 0.5 = Sqrt(25) * 0.5 = 2.5.
            Assert.Equal(2.5f, signals[1].GetValue());
            Assert.True(signals[0].Valid);
            // Missing uses C, which CalcSource does not provide. Update marks that signal invalid
            // rather than throwing.
            Assert.False(signals[2].Valid);
            // Building the CalculatedSignalDevice is enough to add it to the program's signal
            // sources.
            Assert.Contains(device, ModelIoC.Signals.SignalSources);
        }

        [Fact]
        public async Task SetSignalMessagesReachGenericAndTankDevices()
        {
            ModelIoC.Ensure();
            // Both devices take SetSignalMessage from the aggregator fetched from IoC. A message
            // names its target as device name, colon, signal name.
            var generic = new GenericSignalDevice("Pump", new List<string> { "Level", "Speed" });
            var tank = new TankStateDevice("State");
            var events = IoC.Get<IEventAggregator>();

            await events.PublishOnCurrentThreadAsync(new SetSignalMessage { Name = "Pump:Speed", Value = 42 });
            await events.PublishOnCurrentThreadAsync(new SetSignalMessage { Name = tank.Name + ":State", Value = (int)TankState.FullTank });
            // This message is addressed to a device named Other, so Pump's Level must stay at its
            // initial 0, as checked below.
            await events.PublishOnCurrentThreadAsync(new SetSignalMessage { Name = "Other:Level", Value = 7 });

            Assert.Equal(42, generic.GetSignals().Last().GetValue());
            Assert.Equal(0, generic.GetSignals().First().GetValue());
            Assert.Equal(TankState.FullTank, tank.State);
            // One message sets both the tank's State property and its single signal, which carries
            // the enum's int value.
            Assert.Equal((int)TankState.FullTank, tank.GetSignals().Single().GetValue());
        }
    }
}
