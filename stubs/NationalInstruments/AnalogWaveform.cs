// Stand-in for NationalInstruments.AnalogWaveform<T> (NI Measurement Studio, NationalInstruments.Common):
// one channel's block of samples with the name of the channel it came from.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("NationalInstruments.DAQmx")]

namespace NationalInstruments
{
    public class AnalogWaveform<T>
    {
        private T[] _samples;

        public AnalogWaveform(int sampleCount)
        {
            _samples = new T[sampleCount];
        }

        public string ChannelName { get; internal set; }

        /// <summary>The samples; with copy false the waveform's own buffer.</summary>
        public T[] GetBuffer(bool copy)
        {
            return copy ? (T[])_samples.Clone() : _samples;
        }

        internal void SetSamples(T[] samples)
        {
            _samples = samples;
        }
    }
}
