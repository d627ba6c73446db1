/*
 * Tests USB6001Device without running its constructor. An uninitialized instance gets its private
 * configuration, signal map and sink list set by reflection, and then the private Setup and
 * timer-tick methods are invoked directly. Continuous acquisition on the simulated DAQ fills
 * DataCh1–3 in blocks. Each tick publishes channel values to the signals and triggers the
 * subscribed sinks. The second half detaches the device to show that reads stop and the last block
 * is kept.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using Gallanix.Equipment.USB6001;
using NationalInstruments.DAQmx;
using SignalManagement;
using Xunit;

namespace Tests.Gallanix
{
    public class USB6001Tests
    {
        /// <summary>
        /// Counts Trigger calls. One tick yields 10, equal to NumberofSamples, so the sinks are
        /// triggered once per sample in a block.
        /// </summary>
        private class CountingSink : ITriggerSink
        {
            public int Count;
            public void Trigger() => Count++;
        }

        /// <summary>
        /// Call and Set reach non-public instance members by name; a misspelt name gives a null
        /// lookup and then NullReferenceException.
        /// </summary>
        private static object Call(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);

        private static void Set(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

        /// <summary>
        /// Polls every 10 ms for up to 5 s, then evaluates once more so the result reflects the
        /// final state.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(5))
                Thread.Sleep(10);
            return condition();
        }

        /// <summary>
        /// The constructor names MessageBox (WPF), so under Mono it fails as a whole: the test sets
        /// the fields its first lines set and goes through Setup, the acquisition callbacks and the
        /// timer's tick.
        /// </summary>
        [Fact]
        public void Continuous_acquisition_delivers_the_three_channels_to_its_signals()
        {
            SimulatedDaq.Attach("UsbDev");
            SimulatedDaq.SetVoltage("UsbDev/ai0", 1.5);
            SimulatedDaq.SetVoltage("UsbDev/ai1", 2.5);
            SimulatedDaq.SetVoltage("UsbDev/ai2", 3.5);
            var configuration = new USB6001DeviceConfiguration
            {
                Name = "Usb",
                SampleRate = 1000,
                NumberofSamples = 10,
                AIChannels = new AnalogInputChannelConfigurations
                {
                    new AnalogInputChannelConfiguration { Name = "A", AnalogChannel = "UsbDev/ai0" },
                    new AnalogInputChannelConfiguration { Name = "B", AnalogChannel = "UsbDev/ai1" },
                    new AnalogInputChannelConfiguration { Name = "C", AnalogChannel = "UsbDev/ai2" }
                }
            };
            // GetUninitializedObject runs no constructor and no field initializer, so every field
            // the tested paths use must be set here by hand.
            var device = (USB6001Device)FormatterServices.GetUninitializedObject(typeof(USB6001Device));
            Set(device, "_configuration", configuration);
            Set(device, "_signals", configuration.AIChannels.ToDictionary(c => c.Name, c => new Signal<double>("Usb", c.Name)));
            Set(device, "_triggerSinks", new List<ITriggerSink>());
            var sink = new CountingSink();
            device.Subscribe(sink);

            Call(device, "Setup");
            // Setup starts acquisition in the background, so all three data buffers must be
            // awaited before the tick.
            Assert.True(WaitFor(() => device.DataCh1 != null && device.DataCh2 != null && device.DataCh3 != null));
            Call(device, "_dispatcherTimer_Tick", null, EventArgs.Empty);
            // The voltages are constant, so each signal carries its channel's voltage in
            // configuration order: A 1.5, B 2.5, C 3.5.
            Assert.Equal(new[] { 1.5, 2.5, 3.5 }, device.GetSignals().Select(s => (double)s.GetValue()));
            Assert.Equal(10, sink.Count);
            Assert.Equal(10, device.DataCh2.Count);

            // Blocks keep coming; a DAQ error (device gone) ends the reads and the last block stays.
            SimulatedDaq.SetVoltage("UsbDev/ai0", 4.5);
            // New blocks replace the data, so the new voltage shows up at index 0 once the next
            // block arrives.
            Assert.True(WaitFor(() => device.DataCh1[0] == 4.5));
            // Detaching for 100 ms makes the running read fail. After reattaching at 6 V, DataCh1
            // still holds 4.5, so reading does not resume.
            SimulatedDaq.Detach("UsbDev");
            Thread.Sleep(100);
            SimulatedDaq.Attach("UsbDev");
            SimulatedDaq.SetVoltage("UsbDev/ai0", 6);
            Thread.Sleep(100);
            Assert.Equal(4.5, device.DataCh1[0]);
            Call(device, "_dispatcherTimer_Tick", null, EventArgs.Empty);
            // The count is taken after the first tick so that any pending block is already
            // published; the second tick must leave it unchanged.
            var published = sink.Count;
            Call(device, "_dispatcherTimer_Tick", null, EventArgs.Empty); // no new block: nothing is published again
            Assert.Equal(published, sink.Count);
        }
    }
}
