/*
 * Typed signal that keeps only its latest value, replacing it on each AddValue. FullName joins
 * device and signal name with a colon, so device "Pump" and signal "Pressure" give
 * "Pump:Pressure", the form SignalObserver matches against.
 */
using System.Collections.Generic;

namespace SignalManagement
{
    public class Signal<T> : ISignal
    {
        private readonly string _name;
        private readonly string _deviceName;
        private readonly List<T> _history;
        private T _actualValue;

        public Signal(string deviceName, string name)
        {
            this._deviceName = deviceName;
            this._name = name;
            this._history = new List<T>();
        }
        public string Name
        {
            get
            {
                return this._name;
            }
        }

        public string FullName => _deviceName+":"+_name;

        public string FormattedValue
        {
            get
            {
                return this._actualValue?.ToString() ?? "";
            }
        }

        public T Value
        {
            get
            {
                return this._actualValue;
            }
        }

        public void AddValue(T data)
        {
            this._actualValue = data;
        }

        public override string ToString()
        {
            // A null value prints as an empty string, so a logged row gets an empty cell instead
            // of failing.
            return this._actualValue?.ToString() ?? "";
        }

        public void AddValue(object value)
        {
            // The cast is an unboxing conversion: a boxed int passed to a Signal<double> throws
            // InvalidCastException.
            this.AddValue((T)value);
        }

        public object GetValue()
        {
            return _actualValue;
        }
    }
}
