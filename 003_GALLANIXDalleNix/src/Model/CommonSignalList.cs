/*
 * Groups named signals for one device. The constructor stores the device name, CreateSignals
 * builds each signal under that name, and GetSignals yields the signals in a fixed order.
 * GetSignals reads the properties only as it is enumerated, so enumerating it before CreateSignals
 * yields nulls unless the properties were set directly. CommonSignalList2 follows the same pattern
 * with three signals instead of five.
 */
using System.Collections.Generic;
using SignalManagement;

namespace GALLANIX.DalleNix.Model
{
    public class CommonSignalList
    {
        private readonly string _deviceName;

        public CommonSignalList(string deviceName)
        {
            _deviceName = deviceName;
        }

        public IEnumerable<ISignal> GetSignals()
        {
            // The yield order (K1, K3, K4, K5, T) differs from the creation order, and consumers
            // see this order.
            yield return this.K1;
            yield return this.K3;
            yield return this.K4;
            yield return this.K5;
            yield return this.T;
        }

        public void CreateSignals()
        {
            // T is a signed 16-bit signal, while every K signal is unsigned 16-bit.
            this.T = new Signal<short>(this._deviceName, "T");
            this.K1 = new Signal<ushort>(this._deviceName, "K1");
            this.K3 = new Signal<ushort>(this._deviceName, "K3");
            this.K4 = new Signal<ushort>(this._deviceName, "K4");
            this.K5 = new Signal<ushort>(this._deviceName, "K5");
        }

        public ISignal K1 { get; set; }
        public ISignal K3 { get; set; }
        public ISignal K4 { get; set; }
        public ISignal K5 { get; set; }
        public ISignal T { get; set; }
    }

    public class CommonSignalList2
    {
        private readonly string _deviceName;

        public CommonSignalList2(string deviceName)
        {
            _deviceName = deviceName;
        }

        public IEnumerable<ISignal> GetSignals()
        {
            yield return this.T;
            yield return this.K1;
            yield return this.K3;
        }

        public void CreateSignals()
        {
            // The yield order below puts T first, unlike the five-signal list.
            this.T = new Signal<short>(this._deviceName, "T");
            this.K1 = new Signal<ushort>(this._deviceName, "K1");
            this.K3 = new Signal<ushort>(this._deviceName, "K3");
        }

        public ISignal T { get; set; }
        public ISignal K1 { get; set; }
        public ISignal K3 { get; set; }
    }
}
