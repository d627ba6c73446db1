using System.Linq;

namespace SignalManagement
{
    /// <summary>
    /// A signal is continuesly logged on disk in a tab separated file (it can analysed with excel)
    /// </summary>
    public interface ISignal
    {
        /// <summary>
        /// Add a value to the signal
        /// </summary>
        /// <param name="value"></param>
        void AddValue(object value);
        /// <summary>
        /// The name of the signal (not including devicename
        /// </summary>
        string Name { get; }
        /// <summary>
        /// The name of the signal including name of signalsource
        /// </summary>
        string FullName { get; }
        /// <summary>
        /// The formatted value, might be different from Valuel.ToString()
        /// </summary>
        string FormattedValue { get; }
        /// <summary>
        /// The current value
        /// </summary>
        /// <returns></returns>
        object GetValue();
    }
}
