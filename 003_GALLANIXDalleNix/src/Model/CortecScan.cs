/*
 * Holds the transmission, positive and negative integer signals of one scan-list slot of a device.
 * Each signal name ends with the slot index, so the 15 slots of one device stay apart.
 * CreateSignals has to run before GetSignals, because until then the three properties are null.
 */
using GALLANIX.DalleNix.Model;
using SignalManagement;
using System.Collections.Generic;

namespace GALLANIX.DalleNix.Model
{
    public class CortecScan : IScanSignalList
    {
        private readonly string _deviceName;
        private readonly int _scanListIndex;

        public CortecScan(int scanListIndex, string deviceName)
        {
            _deviceName = deviceName;
            _scanListIndex = scanListIndex;
        }

        public IEnumerable<ISignal> GetSignals()
        {
            yield return Transmission;
            yield return Positive;
            yield return Negative;
        }

        public void CreateSignals()
        {
            // Slot 3 of a device gives Transmission_3, Positive_3 and Negative_3, each under the
            // device name passed to the constructor.
            Transmission = new Signal<int>(_deviceName, "Transmission_" + _scanListIndex);
            Positive = new Signal<int>(_deviceName, "Positive_" + _scanListIndex);
            Negative = new Signal<int>(_deviceName, "Negative_" + _scanListIndex);
        }

        public ISignal Transmission { get; set; }
        public ISignal Positive { get; set; }
        public ISignal Negative { get; set; }
    }
}
