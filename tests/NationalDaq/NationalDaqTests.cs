/*
 * Tests the NationalDaq wrappers against the simulated DAQ: analog input, analog output with an
 * offset, digital lines, the device list, and failure on a missing or lost device. DaqTestServices
 * gives tests one hook that brings up the program's services before equipment fetches them through
 * Caliburn's IoC. Each NationalDaqTests instance attaches NiDev in its constructor, so NiDev is
 * present in every test.
 */
using System;
using System.Linq;
using Caliburn.Micro;
using NationalDaq;
using NationalInstruments.DAQmx;
using SignalManagement;
using Xunit;

namespace Tests.NationalDaq
{
    /// <summary>
    /// Caliburn's IoC with the services the equipment fetches, from the program's start.
    /// </summary>
    public static class DaqTestServices
    {

        /// <summary>Caliburn's IoC with the program's services: the program's start.</summary>
        public static void Use() => _ = Tests.Start.SharedStart.Start;
    }

    public class NationalDaqTests
    {
        public NationalDaqTests()
        {
            SimulatedDaq.Attach("NiDev");
        }

        [Fact]
        public void Analog_input_reads_the_voltage_on_its_channel()
        {
            SimulatedDaq.SetVoltage("NiDev/ai3", 3.3);
            // The same measurement object follows a later voltage change, so each Sample reads the
            // channel anew.
            var measurement = new NiAnalogMeasurement("NiDev/ai3", AnalogTerminalConfiguration.Differential);
            Assert.Equal(3.3, measurement.Sample(), 6);
            SimulatedDaq.SetVoltage("NiDev/ai3", 7.25);
            Assert.Equal(7.25, measurement.Sample(), 6);
        }

        [Fact]
        public void Analog_output_adds_the_offset_to_requests_above_zero_only()
        {
            // With offset 0.2, a request of 3.0 yields 3.2, while a request of 0.0 stays 0.0 and
            // not 0.2.
            var output = new DaqVoltageOutput("NiDev/ao1") { VoltageOffset = 0.2 };
            output.SetVoltage(3.0);
            Assert.Equal(3.2, SimulatedDaq.GetVoltage("NiDev/ao1"), 6);
            output.SetVoltage(0.0);
            Assert.Equal(0.0, SimulatedDaq.GetVoltage("NiDev/ao1"), 6);
        }

        [Fact]
        public void Digital_lines_are_set_and_read_back()
        {
            var lines = new NiDigitalChannels();
            lines.SetChannel("NiDev/port0/line5", true);
            Assert.True(SimulatedDaq.GetLine("NiDev/port0/line5"));
            Assert.True(lines.GetChannel("NiDev/port0/line5"));
            lines.SetChannel("NiDev/port0/line5", false);
            Assert.False(lines.GetChannel("NiDev/port0/line5"));
            // Empty and null channel names are rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => lines.SetChannel("", true));
            Assert.Throws<ArgumentException>(() => lines.GetChannel(null));
        }

        [Fact]
        public void Device_list_names_the_attached_devices()
        {
            Assert.Contains("NiDev", NiHelpers.GetDevices());
        }

        [Fact]
        public void Missing_device_fails_at_setup_and_a_lost_one_reads_NaN()
        {
            // An unknown device fails with DaqException already when the measurement is
            // constructed and when a line is set.
            Assert.Throws<DaqException>(() => new NiAnalogMeasurement("NoSuchDev/ai0"));
            Assert.Throws<DaqException>(() => new NiDigitalChannels().SetChannel("NoSuchDev/port0/line0", true));

            SimulatedDaq.Attach("LostDev");
            SimulatedDaq.SetVoltage("LostDev/ai0", 5);
            var measurement = new NiAnalogMeasurement("LostDev/ai0");
            Assert.Equal(5, measurement.Sample(), 6);
            // A device lost after setup does not throw; Sample returns NaN, and the device
            // disappears from GetDevices.
            SimulatedDaq.Detach("LostDev");
            Assert.True(double.IsNaN(measurement.Sample()));
            Assert.DoesNotContain("LostDev", NiHelpers.GetDevices());
        }
    }
}
