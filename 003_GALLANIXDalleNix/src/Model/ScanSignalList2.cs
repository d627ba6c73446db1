/*
 * Four-signal form of the scan list signals behind IScanSignalList. CreateSignals builds Steps,
 * Dac, Adc and C named with the scan list index, and GetSignals yields them as Dac, Steps, Adc, C,
 * so CreateSignals must run first.
 */
using System.Collections.Generic;
using SignalManagement;

namespace GALLANIX.DalleNix.Model
{
    public class ScanSignalList2 : IScanSignalList
    {
        private readonly string _deviceName;
        private readonly int _scanListIndex;

        public ScanSignalList2(int scanListIndex, string deviceName)
        {
            _deviceName = deviceName;
            _scanListIndex = scanListIndex;
        }


        #region IScanSignalList Implementation
        
        public IEnumerable<ISignal> GetSignals()
        {
            yield return Dac;
            yield return Steps;
            yield return Adc;
            yield return C;
        }

        public void CreateSignals()
        {
            Steps = new Signal<ushort>(_deviceName, "Steps_" + _scanListIndex);
            // Dac is a signed 16-bit signal here, unlike the byte signal in ScanSignalList.
            Dac = new Signal<short>(_deviceName, "Dac_" + _scanListIndex);
            Adc = new Signal<ushort>(_deviceName, "Adc_" + _scanListIndex);
            C = new Signal<ushort>(_deviceName, "C_" + _scanListIndex);
        }

        /// <summary>
        /// Neither created nor yielded by this class.
        /// </summary>
        public ISignal Index { get; set; }
        public ISignal Steps { get; set; }
        public ISignal Dac { get; set; }
        public ISignal Adc { get; set; }
        public ISignal C { get; set; } 
        #endregion
    }
}
