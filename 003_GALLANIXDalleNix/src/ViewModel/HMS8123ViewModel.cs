/*
 * Shows the scan channels of a Hameg HMS8123 and runs command scripts on it. Each configured scan
 * gets an HMS8123ChannelViewModel, which looks up the device signal with the same name and formats
 * its value; T1, T2 and Active pass straight through to the scan. A 1 s DispatcherTimer refreshes
 * the channel values and runs only between Start and Stop. Execute skips trimmed lines that begin
 * with "#" and echoes every other line into Output, together with its reply or error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;

namespace GALLANIX.DalleNix.ViewModel
{
    public class HMS8123ChannelViewModel : Caliburn.Micro.PropertyChangedBase
    {
        readonly Gallanix.Equipment.Hameg.HMS8123 _device;
        readonly Gallanix.Equipment.Hameg.HMS8123Scan _scan;
        readonly SignalManagement.ISignal _signal;

        ScaledFormatter _formatter = new ScaledFormatter();

        public HMS8123ChannelViewModel(Gallanix.Equipment.Hameg.HMS8123 device, Gallanix.Equipment.Hameg.HMS8123Scan scan)
        {
            _device = device;
            _scan = scan;
            // Resolved once, by exact name, at construction, so a signal added or renamed later is
            // not picked up.
            _signal = _device.GetSignals()
                .FirstOrDefault(s => s.Name == _scan.ChannelName);
        }

        public string Value
        {
            get
            {
                // Inactive scans show "-" and do not read the signal. Active scans read the
                // current value as a double and scale it with the scan's unit through
                // ScaledFormatter.
                if (this._scan.Active)
                {
                    var value = (double)_signal.GetValue();
                    return _formatter.Format(value, this._scan.Unit);
                }
                return "-";
            }
        }

        public string Name { get { return this._scan.ChannelName; } }

        /// <summary>
        /// These setters write to the scan without raising a change notification.
        /// </summary>
        public int T1 { get { return this._scan.T1; } set { this._scan.T1 = value; } }
        public int T2 { get { return this._scan.T2; } set { this._scan.T2 = value; } }
        public bool Active { get { return this._scan.Active; } set { this._scan.Active = value; } }
    }

    public class HMS8123ViewModel : Caliburn.Micro.Screen
    {
        readonly Gallanix.Equipment.Hameg.HMS8123 _device;
        DispatcherTimer _timer;
        public HMS8123ViewModel(Gallanix.Equipment.Hameg.HMS8123 device)
        {
            _device = device;
            this.Text = _device.InitSequence;
            // The list is filled once from the device's scans and is not observable, so the set of
            // channels is fixed for the life of the view model.
            this.Channels = new List<HMS8123ChannelViewModel>();
            foreach (var c in _device.Scans)
            {
                var vm = new HMS8123ChannelViewModel(_device, c);
                this.Channels.Add(vm);
            }

            _timer = new DispatcherTimer();
            // The timer is created in the stopped state; Start starts it.
            _timer.Interval = TimeSpan.FromSeconds(1);
            _timer.Tick += _timer_Tick;
        }

        private void _timer_Tick(object sender, EventArgs e)
        {
            // Raised by name on each channel, so the view re-reads Value, which reads the signal
            // again.
            foreach (var c in this.Channels)            
                c.NotifyOfPropertyChange(nameof(HMS8123ChannelViewModel.Value));
        }

        string _output;
        public string Output
        {
            get { return _output; }
            set
            {
                if (value == _output) return;
                _output = value;
                NotifyOfPropertyChange(() => this.Output);
            }
        }

        public string Name { get { return _device.Name; } }
        public string Text { get; set; }

        public List<HMS8123ChannelViewModel> Channels { get; }

        public void Start()
        {
            this._device.StartMeasurement();
            NotifyOfPropertyChange(() => this.CanStart);
            NotifyOfPropertyChange(() => this.CanStop);
            NotifyOfPropertyChange(() => this.CanExecute);
            // The refresh timer starts after the device does, and Stop halts it after stopping the
            // device.
            this._timer.Start();
        }

        public void Stop()
        {
            this._device.StopMeasurement();
            NotifyOfPropertyChange(() => this.CanStart);
            NotifyOfPropertyChange(() => this.CanStop);
            NotifyOfPropertyChange(() => this.CanExecute);
            this._timer.Stop();
        }

        public bool CanExecute
        {
            get { return !this._device.MeasurementRunning; }
        }

        public bool CanStart
        {
            get { return !this._device.MeasurementRunning; }
        }

        public bool CanStop
        {
            get { return this._device.MeasurementRunning; }
        }

        public void Execute()
        {
            Output = "";
            // Replies and errors are appended in script order.
            foreach (var item in this.Text.Split('\n'))
            {
                var l = item.Trim('\r', '\n', ' ');
                if (l.StartsWith("#"))
                    continue;

                try
                {
                    var result = this._device.ExecuteCommand(l);
                    Output += ">>>\t" + l + "\n";
                    if (!string.IsNullOrEmpty(result))
                        Output += "<<<\t" + result + "\n";
                }
                catch (Exception ex)
                {
                    Output += "Error:\t" + ex.Message + "\n";
                }
            }
        }
    }
}
