// Stand-in for NI-DAQmx's Task, its channel collections, stream and timing, DaqSystem and
// DaqException (NationalInstruments.DAQmx): channels are checked against the simulated device.
using System;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.DAQmx
{
    public enum AITerminalConfiguration { Rse, Nrse, Differential }
    public enum AIVoltageUnits { Volts }
    public enum AOVoltageUnits { Volts }
    public enum ChannelLineGrouping { OneChannelForEachLine }
    public enum SampleClockActiveEdge { Rising }
    public enum SampleQuantityMode { FiniteSamples, ContinuousSamples }
    public enum TaskAction { Verify }

    public class DaqException : Exception
    {
        public DaqException(string message) : base(message) { }
    }

    public class DaqSystem
    {
        public static DaqSystem Local { get; } = new DaqSystem();

        public string[] Devices => SimulatedDaq.Devices;
    }

    internal class DaqChannel
    {
        public string PhysicalName;
        public double Minimum;
        public double Maximum;
    }

    public class Task : IDisposable
    {
        internal readonly List<DaqChannel> Channels = new List<DaqChannel>();
        internal bool Disposed;

        public Task()
        {
            AIChannels = new AIChannelCollection(this);
            AOChannels = new AOChannelCollection(this);
            DIChannels = new DIChannelCollection(this);
            DOChannels = new DOChannelCollection(this);
            Stream = new DaqStream(this);
        }

        public AIChannelCollection AIChannels { get; }
        public AOChannelCollection AOChannels { get; }
        public DIChannelCollection DIChannels { get; }
        public DOChannelCollection DOChannels { get; }
        public DaqStream Stream { get; }
        public Timing Timing { get; } = new Timing();

        internal void AddChannels(string physicalChannelNames, double minimum, double maximum)
        {
            if (minimum >= maximum)
                throw new DaqException($"Minimum {minimum} is not below maximum {maximum}.");
            // Names are split on commas only, so a DAQmx range such as Dev1/ai0:3 stays one
            // channel here instead of four.
            foreach (var name in physicalChannelNames.Split(','))
            {
                SimulatedDaq.Check(name);
                Channels.Add(new DaqChannel { PhysicalName = name.Trim(), Minimum = minimum, Maximum = maximum });
            }
        }

        internal void CheckUsable()
        {
            if (Disposed)
                throw new DaqException("The task has been disposed.");
            if (Channels.Count == 0)
                throw new DaqException("The task contains no channels.");
            foreach (var channel in Channels)
                SimulatedDaq.Check(channel.PhysicalName);
        }

        public void Control(TaskAction action)
        {
            CheckUsable();
            if (Timing.SampleQuantityMode == SampleQuantityMode.ContinuousSamples && (Timing.SampleRate <= 0 || Timing.SamplesPerChannel <= 0))
                throw new DaqException("Sample clock rate and buffer size must be positive.");
        }

        public void Dispose()
        {
            // Dispose only sets a flag and releases nothing; later use fails in CheckUsable.
            Disposed = true;
        }
    }

    public class AIChannelCollection
    {
        private readonly Task _task;
        internal AIChannelCollection(Task task) { _task = task; }

        /// <summary>
        /// nameToAssignChannel, terminalConfiguration and units are ignored; DAQmx uses them for
        /// the virtual channel's name and the input wiring.
        /// </summary>
        public void CreateVoltageChannel(string physicalChannelName, string nameToAssignChannel, AITerminalConfiguration terminalConfiguration,
            double minimumValue, double maximumValue, AIVoltageUnits units)
        {
            _task.AddChannels(physicalChannelName, minimumValue, maximumValue);
        }
    }

    public class AOChannelCollection
    {
        private readonly Task _task;
        internal AOChannelCollection(Task task) { _task = task; }

        public void CreateVoltageChannel(string physicalChannelName, string nameToAssignChannel, double minimumValue, double maximumValue, AOVoltageUnits units)
        {
            _task.AddChannels(physicalChannelName, minimumValue, maximumValue);
        }
    }

    public class DIChannelCollection
    {
        private readonly Task _task;
        internal DIChannelCollection(Task task) { _task = task; }

        public void CreateChannel(string lines, string nameToAssignChannel, ChannelLineGrouping lineGrouping)
        {
            _task.AddChannels(lines, 0, 1);
        }
    }

    public class DOChannelCollection
    {
        private readonly Task _task;
        internal DOChannelCollection(Task task) { _task = task; }

        public void CreateChannel(string lines, string nameToAssignChannel, ChannelLineGrouping lineGrouping)
        {
            _task.AddChannels(lines, 0, 1);
        }
    }

    public class DaqStream
    {
        internal DaqStream(Task task) { Task = task; }
        internal Task Task { get; }
    }

    public class Timing
    {
        internal double SampleRate;
        internal int SamplesPerChannel;
        internal SampleQuantityMode SampleQuantityMode = SampleQuantityMode.FiniteSamples;

        /// <summary>
        /// signalSource and activeEdge are ignored; only rate, mode and buffer size are kept.
        /// </summary>
        public void ConfigureSampleClock(string signalSource, double rate, SampleClockActiveEdge activeEdge, SampleQuantityMode sampleMode, int samplesPerChannel)
        {
            SampleRate = rate;
            SampleQuantityMode = sampleMode;
            SamplesPerChannel = samplesPerChannel;
        }
    }
}
