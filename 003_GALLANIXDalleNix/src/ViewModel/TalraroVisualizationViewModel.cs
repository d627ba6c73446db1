/*
 * Drives a live tank-state display from one of two sensors whose serial ports are named in the
 * settings. By default the _talraroSensor port is open with RTS low, and the tank state is read
 * from its CTS line. Enabling the other sensor closes the second port and has the shell create a
 * DuotecSensor on it. That sensor's ADC and capacitance signals are turned into two difference
 * values and fed to TalraroEvaluation. A 250 ms DispatcherTimer, started by Activate, refreshes
 * the flags, texts and image on each tick, and any unexpected error stops that timer.
 */
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using SignalManagement;
using System;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace GALLANIX.DalleNix.ViewModel
{
    public class TalraroVisualizationViewModel : Screen
    {
        private readonly ShellViewModel _shellViewModel;
        private readonly DispatcherTimer _refreshTimer;
        /// <summary>
        /// Non-null only while the shell-created sensor is active. UpdateVisualization uses this to
        /// choose between signal evaluation and the CTS line.
        /// </summary>
        private DuotecSensor _sensor;
        /// <summary>
        /// Kept open with RTS high while the _talraroSensor mode is active. It is closed before
        /// switching, so the shell can open a sensor on the same port name.
        /// </summary>
        private SerialPort _inactiveGallanixSensor;
        private SerialPort _talraroSensor;
        /// <summary>
        /// Tick counter, advanced once per 250 ms refresh; used modulo 4 to time the wetting blink.
        /// </summary>
        private uint _prescaler;
        private TalraroEvaluation _evaluation;

        private bool _noTankActive;
        private bool _emptyTankActive;
        private bool _fullTankActive;
        private bool _biofilmActive;
        private bool _gallanixSensorEnabled;
        private string _sensorSelection = "Talraro sensor connected";
        private string _diff1;
        private string _diffBio;

        public string SensorSelection
        {
            get { return _sensorSelection; }
            set
            {
                _sensorSelection = value;
                NotifyOfPropertyChange(() => SensorSelection);
            }
        }

        // AR3598-14
        public bool TalraroSensorEnabled { get; set; } = true;
        public bool GALLANIXSensorEnabled
        {
            get { return _gallanixSensorEnabled; }
            set
            {
                // A change within one second of the last accepted one, or of construction, is
                // ignored: the flag keeps its old value and Toggle is not called.
                if (DateTime.Now.Subtract(LastToggle).TotalSeconds > 1)
                {
                    LastToggle = DateTime.Now;
                    _gallanixSensorEnabled = value;
                    Toggle(_gallanixSensorEnabled);
                }
            }
        }
        private DateTime LastToggle = DateTime.Now;
        // AR3598-14

        public TalraroVisualizationViewModel(ShellViewModel svm)
        {
            DisplayName = "Visualization";
            _shellViewModel = svm;

            _evaluation = new TalraroEvaluation();

            try
            {
                // The two ports come from the settings: the conventional sensor's line and the port
                // of the Gallanix sensor it switches to.
                _talraroSensor = new SerialPort(Properties.Settings.Default.TalraroSensorPort);
                _inactiveGallanixSensor = new SerialPort(Properties.Settings.Default.GallanixSensorPort);
                // Only the _talraroSensor port is opened here; ActivateTalraroSensor then opens
                // the other one. A failure at any step shows its message and skips the steps after
                // it.
                _talraroSensor.Open();
                _talraroSensor.RtsEnable = false;

                _refreshTimer = new DispatcherTimer();
                // Four refreshes per second; the wetting blink below counts these ticks.
                _refreshTimer.Interval = TimeSpan.FromMilliseconds(250);
                _refreshTimer.Tick += _refreshTimer_Tick;
                ActivateTalraroSensor();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// Updates begin only once this is called; the constructor only prepares the timer.
        /// </summary>
        public void Activate()
        {
            _refreshTimer.Start();
        }

        public string Diff1
        {
            get { return _diff1; }
            set
            {
                _diff1 = value;
                NotifyOfPropertyChange("Diff1");
            }
        }
        
        public string DiffBio
        {
            get { return _diffBio; }
            set
            {
                _diffBio = value;
                NotifyOfPropertyChange("DiffBio");
            }
        }

        public string Wetting { get { return _wetting1; } set { if (value == _wetting1) return; _wetting1 = value; NotifyOfPropertyChange("Wetting"); } }
        private string _wetting1;

        /// <summary>
        /// Image shown until a refresh replaces it.
        /// </summary>
        private BitmapImage _stateImage = new BitmapImage(new Uri("../Resources/1-ohne.png", UriKind.Relative));
        private void _refreshTimer_Tick(object sender, EventArgs e)
        {
            UpdateVisualization();
        }

        private void UpdateVisualization()
        {
            try
            {
                _prescaler++;

                // With a sensor active, the display comes from its signals; otherwise it comes
                // from the CTS line of the _talraroSensor port.
                if (_sensor != null)
                {
                    try
                    {
                        // Each read searches the sensor's signal list by name. A missing name
                        // makes First throw, and a signal of another type makes the cast yield
                        // null; either case ends in the inner catch, leaving this tick's display
                        // unchanged.
                        ushort adc1 = (_sensor.GetSignals().First(s => s.Name == "Adc_1") as Signal<ushort>).Value;
                        ushort adc2 = (_sensor.GetSignals().First(s => s.Name == "Adc_2") as Signal<ushort>).Value;
                        ushort steps1 = (_sensor.GetSignals().First(s => s.Name == "Steps_1") as Signal<ushort>).Value;
                        ushort steps2 = (_sensor.GetSignals().First(s => s.Name == "Steps_2") as Signal<ushort>).Value;

                        ushort capa1 = (_sensor.GetSignals().First(s => s.Name == "C_1") as Signal<ushort>).Value;
                        ushort capa2 = (_sensor.GetSignals().First(s => s.Name == "C_2") as Signal<ushort>).Value;
                        ushort capa3 = (_sensor.GetSignals().First(s => s.Name == "C_3") as Signal<ushort>).Value;
                        ushort capa4 = (_sensor.GetSignals().First(s => s.Name == "C_4") as Signal<ushort>).Value;

                        // When both step counts are positive, C_1 and C_2 are replaced by values
                        // derived from the ADC readings: adc1 1000 and steps1 2000 give
                        // 1000*2200/2000 = 1100. With a zero count, the C_1 and C_2 signals are
                        // used as read. The product is computed in int, and the cast to ushort
                        // keeps only the low 16 bits.
                        if (steps1 > 0 && steps2 > 0)
                        {
                            capa1 = (ushort)((adc1 * 2200) / steps1);
                            capa2 = (ushort)((adc2 * 2200) / steps2);
                        }

                        // The differences are ints and may be negative, for example 1100 - 1000 =
                        // 100. These locals shadow the _diff1 field, which only the Diff1 setter
                        // writes.
                        var _diff1 = (capa1 - capa2);
                        var _diff2 = (capa3 - capa4);

                        // Each text is a label, a tab and the value padded on the right to five
                        // characters, so 100 becomes 100 followed by two spaces.
                        Diff1 = $"DALTAVEX:\t{$"{_diff1:F0}".PadRight(5)}";
                        DiffBio = $"BIOFILM:\t{$"{_diff2:F0}".PadRight(5)}";

                        // GALLANIX evaluation
                        _evaluation.Update(_diff1, _diff2);
                        // The state checks are independent ifs, so a State outside these four
                        // leaves the flags and image from the previous tick. DirtyTank sets the
                        // empty-tank flag together with the biofilm flag.
                        if (_evaluation.State == EvaluationState.NoTank)
                        {
                            NoTankActive = true;
                            EmptyTankActive = false;
                            FullTankActive = false;
                            BiofilmActive = false;
                            _stateImage = new BitmapImage(new Uri("../Resources/1-ohne.png", UriKind.Relative));
                        }
                        if (_evaluation.State == EvaluationState.EmptyTank)
                        {
                            NoTankActive = false;
                            EmptyTankActive = true;
                            FullTankActive = false;
                            BiofilmActive = false;
                            _stateImage = new BitmapImage(new Uri("../Resources/1-leer.png", UriKind.Relative));
                        }
                        if (_evaluation.State == EvaluationState.FullTank)
                        {
                            NoTankActive = false;
                            EmptyTankActive = false;
                            FullTankActive = true;
                            BiofilmActive = false;
                            _stateImage = new BitmapImage(new Uri("../Resources/1-wasser.png", UriKind.Relative));
                        }
                        if (_evaluation.State == EvaluationState.DirtyTank)
                        {
                            NoTankActive = false;
                            EmptyTankActive = true;
                            FullTankActive = false;
                            BiofilmActive = true;
                            _stateImage = new BitmapImage(new Uri("../Resources/1-biofilm.png", UriKind.Relative));
                        }

                        // While wetting is reported, the text flips every fourth tick, once a
                        // second, which makes it blink; a null starting value first turns into the
                        // empty string. Without wetting, the text is cleared.
                        if (_evaluation.Wetting)
                        {
                            if (_prescaler % 4 == 0)
                            {
                                Wetting = (Wetting == "" ? "Benetzung!" : "");
                            }
                        }
                        else
                        {
                            Wetting = "";
                        }
                    }
                    catch (Exception)
                    {
                        // no sensor
                    }
                }
                else
                {
                    // no sensor
                    if (_talraroSensor.CtsHolding)
                    {
                        // CTS asserted on the _talraroSensor port is shown as an empty tank; the
                        // else branch shows a full tank.
                        NoTankActive = false;
                        EmptyTankActive = true;
                        FullTankActive = false;
                        BiofilmActive = false;
                        _stateImage = new BitmapImage(new Uri("../Resources/1-leer.png", UriKind.Relative));
                    }
                    else
                    {
                        NoTankActive = false;
                        EmptyTankActive = false;
                        FullTankActive = true;
                        BiofilmActive = false;
                        _stateImage = new BitmapImage(new Uri("../Resources/1-wasser.png", UriKind.Relative));
                    }
                    // No signal values exist in this mode, so all three texts are cleared.
                    Wetting = "";
                    Diff1 = "";
                    DiffBio = "";
                }

                // StateImage has no setter, so the change is announced here on every tick, whether
                // or not the image changed.
                NotifyOfPropertyChange(() => StateImage);
            }
            catch (Exception ex)
            {
                // Any error outside the inner catch stops refreshing until Activate starts the
                // timer again.
                _refreshTimer.Stop();
                MessageBox.Show("Es ist ist folgender Fehler aufgetreten: " + ex.Message + "\nDie Anwendung muss neu gestartet werden.");
            }
        }

        // AR3598-14
        public void Toggle(bool gallanixSensorEnabled)
        {
            // Switching to the shell-created sensor starts it. Switching back tears it down and
            // empties the shell's list of sensor view models. Errors stop the refresh timer, as in
            // UpdateVisualization.
            try
            {
                if (gallanixSensorEnabled)
                {
                    ActivateGallanixSensor();
                    SensorSelection = "GALLANIX sensor connected";
                }
                else
                {
                    ActivateTalraroSensor();
                    SensorSelection = "Talraro sensor connected";
                    _shellViewModel.DaltavexSensorViewModels.Clear();
                }
            }
            catch (Exception ex)
            {
                _refreshTimer.Stop();
                MessageBox.Show("Es ist ist folgender Fehler aufgetreten: " + ex.Message + "\nDie Anwendung muss neu gestartet werden.");
            }
        }

        public BitmapImage StateImage { get { return this._stateImage; } }

        /// <summary>
        /// The idle port is closed before CreateSensor because the shell is given that same port
        /// name, and RTS on the _talraroSensor port is raised. If a sensor already exists, only the
        /// port close and the RTS change happen.
        /// </summary>
        public void ActivateGallanixSensor()
        {
            if (_inactiveGallanixSensor != null)
            {
                _inactiveGallanixSensor.Close();
            }
            _talraroSensor.RtsEnable = true;

            if (_sensor == null)
            {
                // The shell connects the sensor on the port just closed and shows its tile.
                _sensor = (DuotecSensor)_shellViewModel.CreateSensor(_inactiveGallanixSensor.PortName);
                // The sensor is configured, set up for raw data and started, in this order.
                _sensor.ConfigureDaq(1, 1);
                _sensor.SetupRawDataMeasurement();
                _sensor.StartDaq();
            }
        }

        /// <summary>
        /// Stops and deinitialises the shell-created sensor before its port is reopened here. Then
        /// RTS is set low on the _talraroSensor port and high on the reopened port.
        /// </summary>
        public void ActivateTalraroSensor()
        {
            if (_sensor != null)
            {
                _sensor.StopDaq();
                _sensor.Deinit();
                _sensor = null;
            }
            _talraroSensor.RtsEnable = false;

            _inactiveGallanixSensor.Open();
            _inactiveGallanixSensor.RtsEnable = true;
        }

        /// <summary>
        /// The four flag setters notify only on change, so repeating the same state on each tick
        /// raises no events.
        /// </summary>
        public bool NoTankActive
        {
            get { return _noTankActive; }
            set
            {
                if (value == _noTankActive) return;
                _noTankActive = value;
                NotifyOfPropertyChange(() => NoTankActive);
            }
        }

        public bool EmptyTankActive
        {
            get { return _emptyTankActive; }
            set
            {
                if (value == _emptyTankActive) return;
                _emptyTankActive = value;
                NotifyOfPropertyChange(() => EmptyTankActive);
            }
        }

        public bool FullTankActive
        {
            get { return _fullTankActive; }
            set
            {
                if (value == _fullTankActive) return;
                _fullTankActive = value;
                NotifyOfPropertyChange(() => FullTankActive);
            }
        }

        public bool BiofilmActive
        {
            get { return _biofilmActive; }
            set
            {
                if (value == _biofilmActive) return;
                _biofilmActive = value;
                NotifyOfPropertyChange(() => BiofilmActive);
            }
        }

        // AR3598-14
    }
}
