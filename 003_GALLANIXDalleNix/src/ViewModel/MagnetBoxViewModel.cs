/*
 * Controls a MagnetBox: starts, pauses, resumes and stops its run, edits its configuration and
 * shows its cycle count. The configuration properties read and write _box.Configuration directly,
 * and Configure stops the box before calling DownloadConfiguration. _running and _pause track the
 * run. Start and Stop raise changes on the Can properties that Caliburn.Micro uses as guards for
 * the matching actions. A 100 ms timer refreshes CycleCount only while the box runs unpaused.
 */
using System;
using System.Windows.Threading;
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;

namespace GALLANIX.DalleNix.ViewModel
{
    public class MagnetBoxViewModel : Screen
    {
        private readonly MagnetBox _box;
        public string Name => _box.Name;
        public string Connection => _box.Connection;

        private readonly DispatcherTimer _timer;
        private bool _running;
        private bool _pause;
        private string _pauseButtonText = "Pause";

        public MagnetBoxViewModel(MagnetBox box)
        {
            DisplayName = "Device";
            _box = box;
            // The timer is created stopped; Start and resuming from Pause start it, while Stop and
            // pausing stop it.
            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(100);
            _timer.Tick += _timer_Tick; ;
        }

        private void _timer_Tick(object sender, EventArgs e)
        {
            NotifyOfPropertyChange("CycleCount");
        }

        public string CycleCount => _box.CycleCount.ToString();
        /// <summary>
        /// Built from the version's Major, Minor and Revision; for example, version 2.1.5 shows as
        /// the name followed by V2.1.5.
        /// </summary>
        public string Software => $"{_box.SoftwareName} V{_box.SoftwareVersion.Major}.{_box.SoftwareVersion.Minor}.{_box.SoftwareVersion.Revision}";

        public uint SerialNumber
        {
            get => _box.Configuration.SerialNumber;
            set => _box.Configuration.SerialNumber = value;
        }

        public uint ProductionDate => _box.Configuration.ProductionDate;

        public ushort MagnetOnTime
        {
            get => _box.Configuration.MagnetOnTime;
            set => _box.Configuration.MagnetOnTime = value;
        }

        public ushort MagnetOffTime
        {
            get => _box.Configuration.MagnetOffTime;
            set => _box.Configuration.MagnetOffTime = value;
        }

        public ushort MicroSwitch
        {
            get => _box.Configuration.MicroSwitch;
            set => _box.Configuration.MicroSwitch = value;
        }

        public uint NumberOfCycles
        {
            get => _box.Configuration.NumberOfCycles;
            set => _box.Configuration.NumberOfCycles = value;
        }

        public void Start()
        {
            _running = true;
            _box.Start();
            NotifyOfPropertyChange("CanStart");
            NotifyOfPropertyChange("CanStop");
            NotifyOfPropertyChange("CanConfigure");
            _timer.Start();
        }

        public void Stop()
        {
            // Stop works in any state: it stops the timer, clears both flags, stops the box and
            // resets the button text to Pause, so a later Start begins unpaused.
            _timer.Stop();
            _running = false;
            _pause = false;
            _box.Stop();
            PauseButtonText = "Pause";
            NotifyOfPropertyChange("CanStart");
            NotifyOfPropertyChange("CanStop");
            NotifyOfPropertyChange("CanConfigure");
            NotifyOfPropertyChange("PauseButtonText");
        }

        public void Pause()
        {
            // When not running, neither branch matches and Pause does nothing; resuming calls
            // _box.Start rather than a separate resume call.
            if (!_pause && _running)
            {
                PauseButtonText = "Resume";
                _timer.Stop();
                _box.Pause();
                _pause = true;
            }
            else if (_pause && _running)
            {
                PauseButtonText = "Pause";
                _box.Start();
                _timer.Start();
                _pause = false;
            }
        }

        public void Configure()
        {
            // Stopping first clears _running, so CanStart and CanConfigure become true again
            // before the configuration is sent.
            Stop();
            _box.DownloadConfiguration();
        }

        public void Disconnect()
        {
            _box.Disconnect();
        }

        public bool CanStart
        {
            get
            {
                return !_running;
            }
        }

        public bool CanStop
        {
            get
            {
                return _running;
            }
        }

        public bool CanPause
        {
            get
            {
                return !_pause;
            }
        }

        /// <summary>
        /// Configuring is allowed only while stopped, the same condition as CanStart.
        /// </summary>
        public bool CanConfigure { get
            {
                return !_running;
            } }

        public string PauseButtonText
        {
            get { return _pauseButtonText; }
            set
            {
                _pauseButtonText = value;
                NotifyOfPropertyChange("PauseButtonText");
            }
        }
    }
}
