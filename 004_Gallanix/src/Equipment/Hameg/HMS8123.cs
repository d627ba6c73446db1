/*
 * Drives a multimeter with an eight-input scanner. The constructor builds one scan and one signal
 * per channel 1 to 8, in the same order. Each pass of the base class's loop visits the active
 * scans in channel order.
 */
using SignalManagement;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Gallanix.Equipment.Hameg
{
    /// <summary>
    /// Multimeter with an eight-channel scanner on a serial port. The measurement loop walks the
    /// active scans: ROUT:CLOS (@n), T1 ms, READ? into the channel's signal, T2 ms.
    /// </summary>
    public class HMS8123 : HamegInstrument
    {
        private static int DeviceIndex = 1;
        private readonly List<HMS8123Scan> _scans;
        private readonly List<Signal<double>> _signals;

        public HMS8123(HMS8123Configuration configuration)
            : base($"HMS8123_{DeviceIndex++}", configuration.ComPort, configuration.InitSequence)
        {
            _scans = Enumerable.Range(1, 8).Select(n => new HMS8123Scan(n)).ToList();
            _signals = _scans.Select(s => new Signal<double>(Name, s.ChannelName)).ToList();
            Register();
        }

        public IEnumerable<HMS8123Scan> Scans => _scans;

        protected override void MeasureOnce(CancellationToken token)
        {
            // The active set is taken once per pass, so toggling Active takes effect on the next
            // pass.
            var active = _scans.Where(s => s.Active).ToList();
            // With nothing active, the pass sleeps 100 ms so that the outer loop does not spin.
            if (active.Count == 0)
                Thread.Sleep(100);
            // TakeWhile stops between channels once cancellation is requested; a scan that has
            // already begun still runs its T1 and T2 waits.
            foreach (var scan in active.TakeWhile(s => !token.IsCancellationRequested))
            {
                ExecuteCommand($"ROUT:CLOS (@{scan.Channel})");
                Thread.Sleep(scan.T1);
                // Channel n maps to signal index n-1, so CH3 goes to _signals[2], because both
                // lists come from Range(1, 8).
                Read("READ?", _signals[scan.Channel - 1]);
                Thread.Sleep(scan.T2);
            }
        }

        public override IEnumerable<ISignal> GetSignals() => _signals;
    }
}
