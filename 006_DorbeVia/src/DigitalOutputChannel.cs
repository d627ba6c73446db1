/*
 * Represents one digital output: assigning State forwards the index and state to the device writer
 * and then records 1 or 0 in an integer signal. The owning device supplies the writer, and that
 * writer performs the actual coil write.
 */
using Caliburn.Micro;
using SignalManagement;
using System;

namespace DorbeVia
{
    public class DigitalOutputChannel : PropertyChangedBase
    {
        private readonly int _index;
        private readonly Action<int, bool> _writer;
        private bool _state;

        public DigitalOutputChannel(string device, int index, Action<int, bool> writer)
        {
            _index = index;
            _writer = writer;
            Name = string.Format("DO{0:00}", index);
            Signal = new Signal<int>(device, Name);
        }

        public bool State
        {
            get { return _state; }
            // The writer runs on every assignment, including repeats and the device's own
            // initialisation. If it throws, _state is already changed but the signal is not
            // updated.
            set
            {
                _state = value;
                _writer(_index, _state);
                Signal.AddValue(_state ? 1 : 0);
            }
        }

        public string Name { get; private set; }
        public ISignal Signal { get; }
    }
}
