using System.Collections.Generic;
using SignalManagement;

namespace GALLANIX.DalleNix.Model
{
    /// <summary>
    /// Callavik signals for one scan list. Names end in the scan list index, for example "Count_0".
    /// Count is a uint, while Channel and Time are ushort.
    /// </summary>
    public class ScanSignalListCallavik : IScanSignalList
    {
        private readonly string _deviceName;
        private readonly int _scanListIndex;

        public ScanSignalListCallavik(int scanListIndex, string deviceName)
        {
            _deviceName = deviceName;
            _scanListIndex = scanListIndex;
        }


        #region IScanSignalList Implementation
        
        /// <summary>
        /// Yields nulls until CreateSignals has run.
        /// </summary>
        public IEnumerable<ISignal> GetSignals()
        {
            yield return Channel;
            yield return Time;
            yield return Count;
        }

        public void CreateSignals()
        {
            Channel = new Signal<ushort>(_deviceName, "Channel_" + _scanListIndex);
            Time = new Signal<ushort>(_deviceName, "Time_" + _scanListIndex);
            Count = new Signal<uint>(_deviceName, "Count_" + _scanListIndex);
        }

        public ISignal Channel { get; set; }
        public ISignal Time { get; set; }
        public ISignal Count { get; set; } 
        #endregion
    }
}
