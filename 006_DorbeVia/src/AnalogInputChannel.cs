/*
 * Represents one analog input as a named value, and records each update in a Signal<double> for
 * the signal manager. The owning device calls Update, which goes through the private Value setter,
 * so the stored reading and the signal history stay in step.
 */
using Caliburn.Micro;
using SignalManagement;

namespace DorbeVia
{
    public class AnalogInputChannel : PropertyChangedBase
    {
        private readonly int _index;
        private double _value;

        public string Name { get; private set; }
        public ISignal Signal { get; }

        public AnalogInputChannel(string device, int index)
        {
            _index = index;
            // Index 3 gives the name "AI03". The signal uses the same name under the device name.
            Name = string.Format("AI{0:00}", index);
            Signal = new Signal<double>(device, Name);
        }

        public double Value
        {
            get => _value;
            private set
            {
                _value = value;
                Signal.AddValue(this._value);
            }
        }

        public void Update(double value)
        {
            this.Value = value;
        }
    }
}
