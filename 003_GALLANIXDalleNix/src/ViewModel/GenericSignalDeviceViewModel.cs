/*
 * Shows a device's signals in an editable list and refreshes them once a second. Each
 * GenericSignalViewModel wraps one ISignal, reading its formatted value and passing typed-in
 * integers to AddValue. GenericSignalDeviceViewModel creates one wrapper per signal, and its timer
 * re-raises Value on all of them unless an edit is in progress.
 */
using System.Collections.Generic;
using System.Windows.Threading;
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;

namespace GALLANIX.DalleNix.ViewModel
{
    public class GenericSignalViewModel : PropertyChangedBase
    {
        private readonly SignalManagement.ISignal _signal;
        public GenericSignalViewModel(SignalManagement.ISignal signal)
        {
            _signal = signal;
        }

        public string Name => _signal.Name;

        public string Value
        {
            get => _signal.FormattedValue;
            set
            {
                // Text that does not parse as int adds nothing: "12" adds 12, but "abc" is
                // ignored. The notification still fires, so the binding re-reads the signal's
                // current formatted value.
                if(int.TryParse(value, out var val))
                    _signal.AddValue(val);
                NotifyOfPropertyChange(()=>Value);
            }
        }

        public void Update()
        {
            NotifyOfPropertyChange("Value");
        }
    }
    
    public class GenericSignalDeviceViewModel : Screen
    {
        private readonly DispatcherTimer _dispatcherTimer;
        public string Name => _device.Name;
        public List<GenericSignalViewModel> Signals { get; set; } = new List<GenericSignalViewModel>();

        private bool _suppressUpdate;

        private readonly GenericSignalDevice _device;

        public GenericSignalDeviceViewModel(GenericSignalDevice device)
        {
            DisplayName = "Signal";
            foreach (var signal in device.GetSignals())
            {
                Signals.Add(new GenericSignalViewModel(signal));
            }
            _device = device;
            _dispatcherTimer = new DispatcherTimer();
            _dispatcherTimer.Interval = System.TimeSpan.FromMilliseconds(1000);
            _dispatcherTimer.Tick += _dispatcherTimer_Tick;
            _dispatcherTimer.Start();
        }

        private void _dispatcherTimer_Tick(object sender, System.EventArgs e)
        {
            // While _suppressUpdate is set, between BeginningEdit and CellEditEnding, refreshes
            // are skipped so that a value being typed is not replaced by the re-read value.
            if (!_suppressUpdate)
            {
                foreach (var s in Signals)
                {
                    s.Update();
                }
            }
        }

        public void BeginningEdit()
        {
            _suppressUpdate = true;
        }

        public void CellEditEnding()
        {
            _suppressUpdate = false;
        }
        
    }
}
