/*
 * Polls the first DaltavexSensor registered with the signal manager every 100 ms once Activate
 * starts the timer, turns its raw ADC readings and step counts into three filtered ratios, and
 * shows them as tab-separated text plus a round tank image. The constructor must have found and
 * started the sensor and created the timer before Activate is called. Each tick reads the named
 * signals, chooses between the full and empty tank states by comparing the CT3 ratio with a
 * configured level, and publishes the results through property setters that mostly skip unchanged
 * values. All four tank flags are assigned on every tick, so exactly one of them is set after each
 * successful update.
 */
using System;
using System.Linq;
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using GALLANIX.DalleNix.Model.Applications.Selnobex;
using GALLANIX.DalleNix.Model.Applications.Synolia;
using System.Windows.Threading;
using Gallanix.Logging;
using System.IO.Ports;
using Gallanix.Equipment.LevelController;
using System.Windows;
using System.Windows.Media.Imaging;

namespace GALLANIX.DalleNix.ViewModel.Applications
{
    public class AquariumVisualizationViewModel : Screen
    {
        private readonly ShellViewModel _shellViewModel;
        private readonly DispatcherTimer _refreshTimer;
        private DaltavexSensor _sensor;
        private SerialPort _inactiveGallanixSensor;
        private SerialPort _talraroSensor;

        private DateTime LastToggle = DateTime.Now;
        /// <summary>
        /// Each derived quantity has its own filter, so their histories never mix; _outputFilter
        /// smooths the 0/1 full-tank decision rather than a measured value.
        /// </summary>
        private MovingAverage _filterCT3 = new MovingAverage(20);
        private MovingAverage _filterLZV_NAH = new MovingAverage(10);
        private MovingAverage _filterLZV_FERN = new MovingAverage(10);
        private MovingAverage _outputFilter = new MovingAverage(10);
        private bool _noTankActive;
        private bool _emptyTankActive = false;
        private bool _fullTankActive = false;
        private bool _biofilmActive = false;
        private bool _gallanixSensorEnabled;
        private string _lzvDiff;
        private string _ct3;
        private string _lzvFern;
        /// <summary>
        /// Starts as the empty-tank picture, so the view shows it until the first tick replaces it.
        /// </summary>
        private BitmapImage _stateImage = new BitmapImage(new Uri(@"../Resources/2_Rund_leer.png", UriKind.Relative));
        
        public string SensorSelection
        {
            get
            {
                return _sensorSelection;
            }
            set
            {
                // Unlike the other setters, this one raises a notification even when the value is
                // unchanged.
                _sensorSelection = value;
                NotifyOfPropertyChange(() => SensorSelection);
            }
        }

        private string _sensorSelection="Talraro sensor connected";
        public AquariumVisualizationViewModel(ShellViewModel svm)
        {
           
            _shellViewModel = svm;

            try
            {
                // Acquisition is configured and set up for raw data before it is started. Any
                // exception is shown in a message box instead of failing construction, and the
                // refresh timer is then not created. The sensor is the one the shell connected.
                _sensor = IoC.Get<SignalManagement.ISignalManager>().SignalSources.OfType<DaltavexSensor>().First();
                _sensor.ConfigureDaq(1, 1);
                _sensor.SetupRawDataMeasurement();
                _sensor.StartDaq();

                // The timer is only configured here and nothing updates until Activate starts it;
                // a DispatcherTimer raises Tick on the dispatcher of the creating thread, so the
                // bound properties are written on that thread.
                _refreshTimer = new DispatcherTimer();
                _refreshTimer.Interval = TimeSpan.FromMilliseconds(100);
                _refreshTimer.Tick += _refreshTimer_Tick;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        public void Activate()
        {
            _refreshTimer.Start();
        }
        private void _refreshTimer_Tick(object sender, EventArgs e)
        {
            UpdateVisualization();
        }
        private void UpdateVisualization()
        {
            // With no sensor the readings are skipped, but StateImage is still announced at the
            // end.
            if (_sensor != null)
            {
                try
                {
                    // First throws when no signal has the name, and each match must be a
                    // Signal<UInt16> for .Value to work; because the catch below rethrows, one
                    // missing signal ends the tick before any property changes.
                    UInt16 adc0 = ((_sensor.GetSignals().First(s => s.Name == "Adc_0") as SignalManagement.Signal<System.UInt16>).Value);
                    UInt16 adc1 = ((_sensor.GetSignals().First(s => s.Name == "Adc_1") as SignalManagement.Signal<System.UInt16>).Value);
                    UInt16 adc2 = ((_sensor.GetSignals().First(s => s.Name == "Adc_2") as SignalManagement.Signal<System.UInt16>).Value);
                    UInt16 adc3 = ((_sensor.GetSignals().First(s => s.Name == "Adc_3") as SignalManagement.Signal<System.UInt16>).Value);
                    UInt16 adc4 = ((_sensor.GetSignals().First(s => s.Name == "Adc_4") as SignalManagement.Signal<System.UInt16>).Value);
                    UInt16 adc5 = ((_sensor.GetSignals().First(s => s.Name == "Adc_5") as SignalManagement.Signal<System.UInt16>).Value);
                    UInt16 adc6 = ((_sensor.GetSignals().First(s => s.Name == "Adc_6") as SignalManagement.Signal<System.UInt16>).Value);
                    UInt16 steps1 = ((_sensor.GetSignals().First(s => s.Name == "Steps_1") as SignalManagement.Signal<System.UInt16>).Value);
                    UInt16 steps2 = ((_sensor.GetSignals().First(s => s.Name == "Steps_2") as SignalManagement.Signal<System.UInt16>).Value);
                    UInt16 steps3 = ((_sensor.GetSignals().First(s => s.Name == "Steps_3") as SignalManagement.Signal<System.UInt16>).Value);
                    UInt16 steps4 = ((_sensor.GetSignals().First(s => s.Name == "Steps_4") as SignalManagement.Signal<System.UInt16>).Value);
                    UInt16 steps5 = ((_sensor.GetSignals().First(s => s.Name == "Steps_5") as SignalManagement.Signal<System.UInt16>).Value);
                    UInt16 C1 = ((_sensor.GetSignals().First(s => s.Name == "C_1") as SignalManagement.Signal<System.UInt16>).Value);
                    UInt16 C2 = ((_sensor.GetSignals().First(s => s.Name == "C_2") as SignalManagement.Signal<System.UInt16>).Value);
                    UInt16 C3 = ((_sensor.GetSignals().First(s => s.Name == "C_3") as SignalManagement.Signal<System.UInt16>).Value);
                    UInt16 C4 = ((_sensor.GetSignals().First(s => s.Name == "C_4") as SignalManagement.Signal<System.UInt16>).Value);

                    // Subtracting two UInt16 values yields an int in C#, so a reversed pair gives
                    // a negative difference instead of wrapping. Example: adc1 520, adc0 500 →
                    // 20000 goes into the filter, and a filter output of 20000 with steps1 40
                    // gives 500.
                    double LZV_NAH = ( (_filterLZV_NAH.Filter((adc1 - adc0) * 1000)) / steps1);
                    double LZV_FERN = ((_filterLZV_FERN.Filter((adc3 -adc2) * 1000 )) / steps3);
                    // CT3 also divides by 1024 times steps5: with adc6 − adc5 = 512 and steps5 =
                    // 10, a filter output of 512000 gives 512000 / 10240 = 50.
                    double CT3 = (_filterCT3.Filter((adc6 - adc5) * 1000))/ (1024 * steps5);

                    // Positive when the far reading exceeds the near one; it is only displayed and
                    // plays no part in the tank decision.
                    double diff = (LZV_FERN - LZV_NAH);
                    double outT = 0.0;

                    // The threshold comes from application settings; the 1 or 0 result is
                    // filtered, and the tank counts as full only while the filtered value is above
                    // 0.5, so the state follows the filtered flag rather than the raw comparison.
                    if (CT3 > Properties.Settings.Default.CT3_Level) outT = _outputFilter.Filter(1);
                    else outT = _outputFilter.Filter(0);

                    if (outT>0.5)
                    {
                        // NoTankActive and BiofilmActive are cleared in both branches; nothing in
                        // this class sets them true.
                        NoTankActive = false;
                        EmptyTankActive = false;
                        FullTankActive = true;
                        BiofilmActive = false;
                        // A new image is created on every tick whatever the previous state, and
                        // the field is written directly because StateImage has no setter; the
                        // notification at the end of the method publishes it.
                        _stateImage = new BitmapImage(new Uri(@"../Resources/2_Rund_Wasser.png", UriKind.Relative));
                    }
                    else
                    {
                        NoTankActive = false;
                        EmptyTankActive = true;
                        FullTankActive = false;
                        BiofilmActive = false;
                        _stateImage = new BitmapImage(new Uri(@"../Resources/2_Rund_leer.png", UriKind.Relative));
                    }
                    
                    // F2 fixes two decimals and PadRight(5) pads only shorter results, so 3.14
                    // becomes "3.14 " while 123.45 stays as it is.
                    this.CT3 = string.Format("DALTAVEX:\t{0}", (string.Format("{0:F2}", CT3).PadRight(5)));
                    this.LZV_Fern = string.Format("FILM (F):\t{0}", (string.Format("{0:F2}", LZV_FERN).PadRight(5)));
                    this.LZV_Diff = string.Format("FILM (D):\t{0}", (string.Format("{0:F2}", diff).PadRight(5)));
                }
                catch (Exception)
                {
                    // Rethrows unchanged, so a failed read leaves the tick handler and skips the
                    // image notification below.
                    throw;
                }
              
            }
            // Raised on every tick, because StateImage has no setter of its own to notify when the
            // field is replaced.
            NotifyOfPropertyChange(() => StateImage);
        }

        public string LZV_Diff
        {
            get
            {
                return _lzvDiff;
            }
            set
            {
                // Equals is called on the incoming value, so this setter needs a non-null string;
                // the only caller passes a formatted string.
                if (value.Equals(_lzvDiff))
                {
                    return;
                }
                _lzvDiff = value;
                NotifyOfPropertyChange("LZV_Diff");
            }
        }
        public string CT3
        {
            get
            {
                return _ct3;
            }
            set
            {
                if (value.Equals(_ct3))
                {
                    return;
                }
                _ct3 = value;
                NotifyOfPropertyChange("CT3");
            }
        }

        public string LZV_Fern
        {
            get
            {
                return _lzvFern;
            }
            set
            {
                // Uses ==, which also accepts null, unlike the Equals calls in the other two
                // string setters.
                if (value == _lzvFern)
                {
                    return;
                }
                _lzvFern = value;
                NotifyOfPropertyChange("LZV_Fern");
            }
        }
    

        
        public BitmapImage StateImage
        {
            get
            {
                return _stateImage;
            }
        }

        /// <summary>
        /// Like the other flag setters, this returns early when the value is unchanged, so
        /// reassigning the same state on every tick raises no notifications.
        /// </summary>
        public bool NoTankActive
        {
            get
            {
                return _noTankActive;
            }
            set
            {
                if (value == _noTankActive)
                {
                    return;
                }

                _noTankActive = value;

                NotifyOfPropertyChange(() => NoTankActive);
            }
        }

        public bool EmptyTankActive
        {
            get
            {
                return _emptyTankActive;
            }
            set
            {
                if (value == _emptyTankActive)
                {
                    return;
                }

                _emptyTankActive = value;

                NotifyOfPropertyChange(() => EmptyTankActive);
            }
        }

        public bool FullTankActive
        {
            get
            {
                return _fullTankActive;
            }
            set
            {
                if (value == _fullTankActive)
                {
                    return;
                }

                _fullTankActive = value;

                NotifyOfPropertyChange(() => FullTankActive);
            }
        }

        public bool BiofilmActive
        {
            get
            {
                return _biofilmActive;
            }
            set
            {
                if (value == _biofilmActive)
                {
                    return;
                }

                _biofilmActive = value;

                NotifyOfPropertyChange(() => BiofilmActive);
            }
        }
    }
}
