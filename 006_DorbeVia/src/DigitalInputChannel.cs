/*
 * Represents one digital input whose state is pushed in by the owning device's polling through
 * Update. Each update is recorded in an integer signal, so the history stores 1 and 0 rather than
 * booleans.
 */
using Caliburn.Micro;
using SignalManagement;

namespace DorbeVia
{
    public class DigitalInputChannel : PropertyChangedBase
    {
        private readonly int _index;
        private bool _state;

        public DigitalInputChannel(string device, int index)
        {
            _index = index;
            Name = string.Format("DI{0:00}", index);
            // Index 5 gives the name "DI05".
            Signal = new Signal<int>(device, Name);
        }

        public bool State
        {
            get { return _state; }
            private set
            {
                _state = value;
                // A true state is stored as 1 and false as 0 to match the Signal<int> type.
                Signal.AddValue(_state ? 1 : 0);
            }
        }

        public string Name { get; private set; }

        public void Update(bool value)
        {
            this.State = value;
        }
        public ISignal Signal { get;}
    }
}
