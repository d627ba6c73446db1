/*
 * Wraps a device's calculated signals for display and drives them from a 100 ms DispatcherTimer
 * started in the constructor. Each tick first recomputes the device's calculated signals, then
 * tells every wrapper view model to re-read Value and ForeGround, so bindings show the freshly
 * updated values.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using GALLANIX.DalleNix.Model;
using Caliburn.Micro;

namespace GALLANIX.DalleNix.ViewModel
{
    public class CalculatedSignalDeviceViewModel : Screen
    {
        private readonly CalculatedSignalDevice _device;
        public string Name => _device.Name;

        private ObservableCollection<CalculatedSignalViewModel> _signals =
            new ObservableCollection<CalculatedSignalViewModel>();

        public CalculatedSignalDeviceViewModel(CalculatedSignalDevice device)
        {
            DisplayName = "Device";
            _device = device;
            // Only signals that are CalculatedSignal get a view model; other signal types of the
            // device are skipped.
            foreach (var s in device.GetSignals())
            {
                if (s is CalculatedSignal)
                    _signals.Add(new CalculatedSignalViewModel(s as CalculatedSignal));
            }

            var timer = new DispatcherTimer() {Interval = TimeSpan.FromMilliseconds(100)};
            timer.Tick += _timer_Tick;
            timer.Start();
        }

        private void _timer_Tick(object sender, EventArgs e)
        {
            // Signals are updated before the notifications go out, so bindings read the values
            // from this tick.
            foreach (var s in _device.GetSignals())
            {
                (s as CalculatedSignal)?.Update();
            }

            foreach (var s in Signals)
            {
                s.NotifyOfPropertyChange("Value");
                s.NotifyOfPropertyChange("ForeGround");
            }
        }

        public ObservableCollection<CalculatedSignalViewModel> Signals => _signals;
    }
}
