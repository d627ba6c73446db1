using SignalManagement;
using System.Collections.Generic;
using System.Threading;

namespace Gallanix.Equipment.Hameg
{
    /// <summary>
    /// Single-input multimeter on a serial port: the measurement loop takes one READ? into the
    /// signal "Value" every SamplingIntervalSeconds.
    /// </summary>
    public class HMS3010 : HamegInstrument
    {
        private static int DeviceIndex = 1;
        private readonly Signal<double> _value;

        public HMS3010(HMS3010Configuration configuration)
            : base($"HMS3010_{DeviceIndex++}", configuration.ComPort, configuration.InitSequence)
        {
            _value = new Signal<double>(Name, "Value");
            Register();
        }

        public int SamplingIntervalSeconds { get; set; } = 1;

        protected override void MeasureOnce(CancellationToken token)
        {
            Read("READ?", _value);
            token.WaitHandle.WaitOne(SamplingIntervalSeconds * 1000);
        }

        public override IEnumerable<ISignal> GetSignals()
        {
            yield return _value;
        }
    }
}
