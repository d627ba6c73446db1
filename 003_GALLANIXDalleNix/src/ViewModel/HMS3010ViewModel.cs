/*
 * Lets the view send a free-text command script to a Hameg HMS3010 and start or stop its
 * measurement. Text starts as the device's InitSequence. Execute runs the script line by line and
 * collects a transcript in Output. CanStart, CanStop and CanExecute all derive from the device's
 * MeasurementRunning flag, and Start and Stop raise their notifications again after calling the
 * device.
 */
using System;

namespace GALLANIX.DalleNix.ViewModel
{
    public class HMS3010ViewModel : Caliburn.Micro.Screen
    {
        readonly Gallanix.Equipment.Hameg.HMS3010 _device;

        string _output;

        public HMS3010ViewModel(Gallanix.Equipment.Hameg.HMS3010 device)
        {
            DisplayName = "Device";
            _device = device;
            this.Text = _device.InitSequence;
        }

        public string Name { get { return _device.Name; } }
        /// <summary>
        /// Plain auto-property with no change notification; the view writes the script here.
        /// </summary>
        public string Text { get; set; }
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

        /// <summary>
        /// Passed straight to the device, with no change notification.
        /// </summary>
        public int SamplingIntervalSeconds
        {
            get { return _device.SamplingIntervalSeconds; }
            set { _device.SamplingIntervalSeconds = value; }
        }

        public void Start()
        {
            this._device.StartMeasurement();
            NotifyOfPropertyChange(() => CanStart);
            NotifyOfPropertyChange(() => CanStop);
            NotifyOfPropertyChange(() => CanExecute);
        }

        public void Stop()
        {
            this._device.StopMeasurement();
            NotifyOfPropertyChange(() => CanStart);
            NotifyOfPropertyChange(() => CanStop);
            NotifyOfPropertyChange(() => CanExecute);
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
            // After trimming, lines that begin with "#" are treated as comments and skipped. Blank
            // lines are not skipped and go to the device as empty commands. A failing command
            // appends an "Error:" line, and the script continues with the next line.
            foreach (var item in this.Text.Split('\n'))
            {
                var l = item.Trim('\r', '\n', ' ');
                if (l.StartsWith("#"))
                    continue;

                try
                {
                    var result = this._device.ExecuteCommand(l);
                    // The command is echoed only after ExecuteCommand returns, so a failed line
                    // appears only as its error message.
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
