/*
 * Groups the signals for one scan list under one device name, each named by kind and scan list
 * index, such as "Dac_2" for index 2. CreateSignals must run before GetSignals, or the enumeration
 * yields nulls. It builds seven of the fourteen properties, and GetSignals yields exactly those
 * seven; Shield, DacStep, DacCal, K1 to K3 and T stay unset unless assigned from outside.
 */
using System.Collections.Generic;
using SignalManagement;

namespace GALLANIX.DalleNix.Model
{
    public class ScanSignalList
    {
        private string _deviceName;
        private readonly int _scanListIndex;

        public ScanSignalList(int scanListIndex,string deviceName)
        {
            _deviceName = deviceName;
            _scanListIndex = scanListIndex;
        }

        public IEnumerable<ISignal> GetSignals()
        {
            // The yield order, Index, Dac, Steps, Adc, K4, K5, C, differs from the order in which
            // CreateSignals builds them.
            yield return Index;
            yield return Dac;
            yield return Steps;
            yield return Adc;
            yield return K4;
            yield return K5;
            yield return C;
        }

        public void CreateSignals()
        {
            Index = new Signal<byte>(_deviceName, "Index_" + _scanListIndex);
            Steps = new Signal<ushort>(_deviceName, "Steps_" + _scanListIndex);
            Dac = new Signal<byte>(_deviceName, "Dac_" + _scanListIndex);
            Adc = new Signal<ushort>(_deviceName, "Adc_" + _scanListIndex);
            K4 = new Signal<ushort>(_deviceName, "K4_" + _scanListIndex);
            K5 = new Signal<ushort>(_deviceName, "K5_" + _scanListIndex);
            C = new Signal<ushort>(_deviceName, "C_" + _scanListIndex);
        }

        public ISignal Index { get; set; }
        public ISignal Shield { get; set; }
        public ISignal Steps { get; set; }
        public ISignal Dac { get; set; }
        public ISignal DacStep { get; set; }
        public ISignal DacCal { get; set; }
        public ISignal Adc { get; set; }
        public ISignal K1 { get; set; }
        public ISignal K2 { get; set; }
        public ISignal K3 { get; set; }
        public ISignal K4 { get; set; }
        public ISignal K5 { get; set; }
        public ISignal T { get; set; }
        public ISignal C { get; set; }
    }
}
