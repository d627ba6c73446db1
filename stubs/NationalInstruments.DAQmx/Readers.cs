// Stand-in for NI-DAQmx's single-sample readers and writers and the multi-channel waveform reader
// (NationalInstruments.DAQmx): they read and write the simulated device's channels and lines.
using System;
using System.Linq;
using System.Threading;
using NationalInstruments;

namespace NationalInstruments.DAQmx
{
    public class AnalogSingleChannelReader
    {
        private readonly DaqStream _stream;
        public AnalogSingleChannelReader(DaqStream stream) { _stream = stream; }

        public double ReadSingleSample()
        {
            _stream.Task.CheckUsable();
            return SimulatedDaq.GetVoltage(_stream.Task.Channels[0].PhysicalName);
        }
    }

    public class AnalogSingleChannelWriter
    {
        private readonly DaqStream _stream;
        public AnalogSingleChannelWriter(DaqStream stream) { _stream = stream; }

        /// <summary>
        /// autoStart is ignored in this stub and the voltage is set at once; in DAQmx it decides
        /// whether the write starts the task itself.
        /// </summary>
        public void WriteSingleSample(bool autoStart, double data)
        {
            _stream.Task.CheckUsable();
            var channel = _stream.Task.Channels[0];
            if (data < channel.Minimum || data > channel.Maximum)
                throw new DaqException($"Requested value {data} is outside {channel.Minimum}..{channel.Maximum} for {channel.PhysicalName}.");
            SimulatedDaq.SetVoltage(channel.PhysicalName, data);
        }
    }

    public class DigitalSingleChannelReader
    {
        private readonly DaqStream _stream;
        public DigitalSingleChannelReader(DaqStream stream) { _stream = stream; }

        public bool ReadSingleSampleSingleLine()
        {
            _stream.Task.CheckUsable();
            return SimulatedDaq.GetLine(_stream.Task.Channels[0].PhysicalName);
        }
    }

    public class DigitalSingleChannelWriter
    {
        private readonly DaqStream _stream;
        public DigitalSingleChannelWriter(DaqStream stream) { _stream = stream; }

        /// <summary>
        /// As above, autoStart is ignored and the line is set at once.
        /// </summary>
        public void WriteSingleSampleSingleLine(bool autoStart, bool data)
        {
            _stream.Task.CheckUsable();
            SimulatedDaq.SetLine(_stream.Task.Channels[0].PhysicalName, data);
        }
    }

    /// <summary>
    /// Reads blocks of samples from every channel of a clocked task, each block taking as long as
    /// the sample clock needs for it; with SynchronizeCallbacks the callback runs on the
    /// synchronization context of the thread that made the reader.
    /// </summary>
    public class AnalogMultiChannelReader
    {
        private readonly DaqStream _stream;
        private readonly SynchronizationContext _context = SynchronizationContext.Current;

        public AnalogMultiChannelReader(DaqStream stream) { _stream = stream; }

        public bool SynchronizeCallbacks { get; set; }

        public IAsyncResult BeginReadWaveform(int samplesPerChannel, AsyncCallback callback, object stateObject)
        {
            return BeginMemoryOptimizedReadWaveform(samplesPerChannel, callback, stateObject, null);
        }

        public IAsyncResult BeginMemoryOptimizedReadWaveform(int samplesPerChannel, AsyncCallback callback, object stateObject, AnalogWaveform<double>[] data)
        {
            var task = _stream.Task;
            var result = new ReadResult(stateObject);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    task.CheckUsable();
                    Thread.Sleep(TimeSpan.FromSeconds(samplesPerChannel / task.Timing.SampleRate));
                    task.CheckUsable();
                    var waveforms = data ?? task.Channels.Select(c => new AnalogWaveform<double>(samplesPerChannel)).ToArray();
                    for (int i = 0; i < task.Channels.Count; i++)
                    {
                        waveforms[i].ChannelName = task.Channels[i].PhysicalName;
                        // Every sample in the block repeats the one voltage held when the wait
                        // ends, so the block is flat, unlike a real acquisition that samples the
                        // input at each clock tick.
                        waveforms[i].SetSamples(Enumerable.Repeat(SimulatedDaq.GetVoltage(task.Channels[i].PhysicalName), samplesPerChannel).ToArray());
                    }
                    result.Data = waveforms;
                }
                catch (DaqException e)
                {
                    result.Error = e;
                }
                result.Done.Set();
                if (callback == null)
                    return;
                if (SynchronizeCallbacks && _context != null)
                    _context.Post(r => callback((IAsyncResult)r), result);
                else
                    callback(result);
            });
            return result;
        }

        public AnalogWaveform<double>[] EndReadWaveform(IAsyncResult asyncResult)
        {
            var result = (ReadResult)asyncResult;
            result.Done.WaitOne();
            if (result.Error != null)
                throw result.Error;
            return result.Data;
        }

        private class ReadResult : IAsyncResult
        {
            public ReadResult(object state) { AsyncState = state; }
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
            public AnalogWaveform<double>[] Data;
            public DaqException Error;
            public object AsyncState { get; }
            public WaitHandle AsyncWaitHandle => Done;
            public bool CompletedSynchronously => false;
            public bool IsCompleted => Done.WaitOne(0);
        }
    }
}
