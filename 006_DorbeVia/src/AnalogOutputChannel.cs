/*
 * Represents one analog output whose Value setter pushes each new value to the device through the
 * supplied writer and then records it in a Signal<double>. The owning device decides how the index
 * and value reach the hardware.
 */
using SignalManagement;
using System;

namespace DorbeVia
{
    public class AnalogOutputChannel
    {
        private readonly int _index;
        private double _value;
        private readonly Action<int, double> _writer;

        public string Name { get; private set; }
        public ISignal Signal { get; }

        public AnalogOutputChannel(string device, int index, Action<int, double> writer)
        {
            _index = index;
            _writer = writer;
            Name = string.Format("AO{0:00}", index);
            Signal = new Signal<double>(device, Name);
        }

        public double Value
        {
            get => _value;
            // The writer runs on every set, even when the value is unchanged. If the writer
            // throws, _value is already replaced but the signal gets no entry.
            set
            {
                _value = value;
                _writer(_index, _value);
                Signal.AddValue(_value);
            }
        }

        public void Update(double value)
        {
            Value = value;
        }
    }
}
