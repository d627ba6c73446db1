/*
 * Presents a DOAModule sensor to a Caliburn.Micro view. Connection and motion commands are
 * forwarded to the sensor, and live readings are polled through pass-through properties.
 * StartMeasurement starts the sensor and then a 200 ms DispatcherTimer. Each tick raises change
 * notifications for the readings and copies them into the Signals list. StopMeasurement stops the
 * timer before the sensor. Signals entries are looked up by name on every tick, so the names added
 * in the constructor and the names used in the tick must stay identical. Configuration is edited
 * in the view and reaches the sensor only through DownloadUserConfiguration.
 */
using GALLANIX.DalleNix.Model;
using System;
using System.Linq;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace GALLANIX.DalleNix.ViewModel
{
    public class DOAViewModel : Caliburn.Micro.Screen
    {
        DOAModule _sensor;

        bool _isDBusConnected = false;

        /// <summary>
        /// Set from the boolean results of the sensor command methods below, not by polling. The
        /// setter raises a change notification on every set, even when the value is unchanged.
        /// </summary>
        public bool IsDBusConnected
        {
            get { return _isDBusConnected; }
            set
            {
                _isDBusConnected = value;
                NotifyOfPropertyChange(() => IsDBusConnected);
            }
        }

        public string Name { get { return this._sensor.Name; } }

        /// <summary>
        /// Built from three parts of the sensor's software version; for example Major 1, Minor 4
        /// and Revision 2 give "v1.4.2".
        /// </summary>
        public string Version { get { return $"v{this._sensor.SoftwareVersion.Major}.{this._sensor.SoftwareVersion.Minor}.{this._sensor.SoftwareVersion.Revision}"; } }
        public string SoftwareName { get { return this._sensor.SoftwareName; } }
        public string Connection { get { return this._sensor.Connection; } }


        /// <summary>
        /// These getters read the sensor on every access and raise no notification themselves. The
        /// view sees new values only when the timer tick notifies them.
        /// </summary>
        public uint Callavik0 { get { return this._sensor.Callavik0; } }
        public uint Callavik1 { get { return this._sensor.Callavik1; } }
        public int CallavikAvg { get { return this._sensor.CallavikAvg; } }
        public int Temperature { get { return this._sensor.Temperature; } }
        public int CallavikDiffSum { get { return this._sensor.InduteDiffSum; } }

        DispatcherTimer _timer;

        bool _running = false;

        bool _commXCP = true;
        bool _commUART = false;

        bool _measureAll = false;

        ObservableCollection<DOASignal> _signals;
        public ObservableCollection<DOASignal> Signals { get { return _signals; } set { _signals = value; NotifyOfPropertyChange(() => Signals); } }

        private bool _isMeasuring;

        public bool IsMeasuring
        {
            get { return _isMeasuring; }
            set { _isMeasuring = value; NotifyOfPropertyChange(()=> IsMeasuring); }
        }

        DOAConfiguration _configuration;

        public DOAConfiguration Configuration
        {
            get { return _configuration; }
            set { _configuration = value; NotifyOfPropertyChange(()=> Configuration); }
        }


        public DOAViewModel(DOAModule sensor)
        {
            DisplayName = "DOA_2021";
            this._sensor = sensor;

            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(200);
            _timer.Tick += new EventHandler(_timer_Tick);

            Signals = new ObservableCollection<DOASignal>();

            Signals.Add(new DOASignal()
            {
                Name = "Inductec0",
                Value = 0
            });

            Signals.Add(new DOASignal()
            {
                Name = "Inductec1",
                Value = 0
            });

            Signals.Add(new DOASignal()
            {
                Name = "InductecAvg",
                Value = 0
            });

            Signals.Add(new DOASignal()
            {
                Name = "Temperature",
                Value = 0
            });

            Signals.Add(new DOASignal()
            {
                Name = "CallavikDiffSum",
                Value = 0
            });

            // Taken from the sensor once at construction. Afterwards the sensor's configuration is
            // copied back here only after a successful download.
            Configuration = this._sensor.Configuration;
        }


        /// <summary>
        /// Runs on the UI thread every 200 ms while measuring. It notifies the bound properties and
        /// writes the same values into the matching Signals entries, whose Value setter raises its
        /// own notification.
        /// </summary>
        void _timer_Tick(object sender, EventArgs e)
        {
            NotifyOfPropertyChange(() => this.Callavik0);
            NotifyOfPropertyChange(() => this.Callavik1);
            NotifyOfPropertyChange(() => this.CallavikAvg);
            NotifyOfPropertyChange(() => this.Temperature);
            NotifyOfPropertyChange(() => this.CallavikDiffSum);
            Signals.FirstOrDefault(p => p.Name == "Inductec0").Value = this.Callavik0;
            Signals.FirstOrDefault(p => p.Name == "Inductec1").Value = this.Callavik1;
            Signals.FirstOrDefault(p => p.Name == "InductecAvg").Value = this.CallavikAvg;
            Signals.FirstOrDefault(p => p.Name == "Temperature").Value = this.Temperature;
            Signals.FirstOrDefault(p => p.Name == "CallavikDiffSum").Value = this.CallavikDiffSum;
        }

        public void StartMeasurement()
        {
            this._sensor.Start();
            // The flag is set and the timer started only after Start returns, so an exception from
            // Start leaves IsMeasuring false and the timer stopped.
            IsMeasuring = true;
            _timer.Start();
        }

        public void StopMeasurement()
        {
            IsMeasuring = false;
            _timer.Stop();
            this._sensor.Stop();
        }

        public void DownloadUserConfiguration()
        {
            // The edited configuration is handed to the sensor before DownloadConfiguration is
            // called. On success, UploadConfiguration reads the sensor's configuration back and it
            // is bound again, so the view shows what the sensor now holds.
            this._sensor.Configuration = Configuration;
            if (this._sensor.DownloadConfiguration())
            {
                this._sensor.UploadConfiguration();
                Configuration = this._sensor.Configuration;
                System.Windows.MessageBox.Show("Success: Configuration is downloaded!");
            }
            else
                System.Windows.MessageBox.Show("Failed: Configuration can not be downloaded!");

        }

        public void Connect()
        {
            this.IsDBusConnected = this._sensor.Connect();
        }

        public void Disconnect()
        {
            // Disconnect reports success, so the flag is its negation: a true result marks the bus
            // as disconnected.
            this.IsDBusConnected = !this._sensor.Disconnect();
        }

        public void Reference()
        {
            // Reference and the three push actions store their boolean result directly, so a false
            // return clears IsDBusConnected.
            this.IsDBusConnected = this._sensor.Reference();
        }

        public void OpenPush()
        {
            this.IsDBusConnected = this._sensor.OpenSlow();
        }

        public void ClosePush()
        {
            this.IsDBusConnected = this._sensor.CloseSlow();
        }

        public void OpenClosePush()
        {
            this.IsDBusConnected = this._sensor.OpenCloseSlow();
        }


        /// <summary>
        /// The pull actions ignore any result and leave IsDBusConnected unchanged.
        /// </summary>
        public void OpenPull()
        {
            this._sensor.OpenFast();
        }

        public void ClosePull()
        {
            this._sensor.CloseFast();
        }

        public void OpenClosePull()
        {
            this._sensor.OpenCloseFast();
        }
    }

    /// <summary>
    /// One named reading in Signals. Value raises a change notification on every set, which is how
    /// the tick's writes reach the view.
    /// </summary>
    public class DOASignal:Caliburn.Micro.Screen
    {
        public string Name { get; set; }

        public double _value;

        public double Value
        {
            get { return _value; }
            set { _value = value; NotifyOfPropertyChange(() => Value); }
        }
    }
}
