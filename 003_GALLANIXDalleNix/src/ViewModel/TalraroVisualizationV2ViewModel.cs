/*
 * Shows a tank's state (no tank, empty, full, biofilm) as four flags and an image, taken from one
 * of two sources that a serial port's RTS line selects between. A 100 ms dispatcher timer, started
 * by Activate, calls UpdateVisualization. While a DuotecSensor exists, that sensor's trigger runs
 * CalculateLevel, which writes _tankState, _level and _bio; each tick then passes those fields to
 * the evaluation and maps the result onto the flags. Without a sensor, each tick reads the CTS
 * input instead. Toggle, reached through GALLANIXSensorEnabled at most once per second, creates or
 * tears down the sensor and flips RTS.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using SignalManagement;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Windows.Threading;
using Gallanix.Equipment.LevelController;

namespace GALLANIX.DalleNix.ViewModel
{
	 /// <summary>
	 /// Shows tank state from one of two sources. A non-null _sensor means GALLANIX mode; null means
	 /// the serial CTS line is read.
	 /// </summary>
	 public class TalraroVisualizationV2ViewModel : Screen {
        /// <summary>
        /// Created in ActivateGallanixSensor with CalculateLevel as its action and subscribed to
        /// _sensor, so each sensor trigger recomputes level and bio.
        /// </summary>
        private SensorTriggerAdapter _sensorTrigger;
        private readonly ShellViewModel _shellViewModel;
        private readonly DispatcherTimer _refreshTimer;
        /// <summary>
        /// Non-null selects sensor mode in UpdateVisualization. ActivateGallanixSensor sets it and
        /// ActivateTalraroSensor stops, deinitialises and clears it.
        /// </summary>
        private DuotecSensor _sensor;
        /// <summary>
        /// Its PortName is handed to CreateSensor after the port is closed. ActivateTalraroSensor
        /// reopens it with RTS raised.
        /// </summary>
        private SerialPort _inactiveGallanixSensor;
        /// <summary>
        /// Opened once in the constructor and never closed here. Its RTS output selects the mode
        /// and its CTS input is the tank signal in Talraro mode.
        /// </summary>
        private SerialPort _talraroSensor;
        private uint _prescaler;

        /// <summary>
        /// Constructed with 10 and 20. Both are fed only from CalculateLevel, so they advance once
        /// per sensor trigger, not once per timer tick.
        /// </summary>
        private MovingAverage _bioFilter;
        private MovingAverage _levelFilter;
        /// <summary>
        /// Turns tank presence, level in metres and bio into an EvaluationState plus a BioFilm
        /// flag, using the ranges built in the constructor.
        /// </summary>
        private GenericEvaluationSimplified _evaluation;

        private string _value1;
        private string _value2;
        private string _value3;
        private string _value4;

        /// <summary>
        /// Maps short keys such as "N4" and "Adc4" to the sensor's signals. PrepareSignals builds
        /// it and V reads it.
        /// </summary>
        private Dictionary<string, Signal<UInt16>> _signals;

        /// <summary>
        /// Written by CalculateLevel and read by UpdateVisualization. _level holds the value after
        /// the ×1000 scaling, so the display and the evaluation divide it by 1000 again.
        /// </summary>
        bool _tankState;
        Double _level;
        Double _bio;

        int _biofilmCounter; // biofilm detection shall be prevalent for a specific time

        private EvaluationState _state;
        private bool _noTankActive;
        private bool _emptyTankActive;
        private bool _fullTankActive;
        private bool _biofilmActive;
        private bool _gallanixSensorEnabled;
        private string _diff1;
        private string _diffBio;

        /// <summary>
        /// Status text for the active source. Toggle sets it only after the activation call
        /// succeeded.
        /// </summary>
        public string SensorSelection
        {
            get { return _sensorSelection; }
            set
            {
                _sensorSelection = value;
                NotifyOfPropertyChange(() => SensorSelection);
            }
        }

        /// <summary>
        /// Time of the last accepted toggle, which enforces the one-second gap in the
        /// GALLANIXSensorEnabled setter.
        /// </summary>
        private DateTime LastToggle = DateTime.Now;
        public bool TalraroSensorEnabled { get; set; } = true;
        private string _sensorSelection = "Talraro sensor connected";
        /// <summary>
        /// Starts with the same image the NoTank state uses, until the first tick replaces it.
        /// </summary>
        private BitmapImage _stateImage = new BitmapImage(new Uri("../Resources/1-ohne.png", UriKind.Relative));

        /*
         * Main view model to display deionized water control values to the user and visualize the current calculated level
         */
        public TalraroVisualizationV2ViewModel(ShellViewModel svm) {
            DisplayName = "Visualization";
            _shellViewModel = svm;

            _bioFilter = new MovingAverage(10);
            _levelFilter = new MovingAverage(20);

            // The ranges are adjacent without gaps: full 0–452, empty 453–460, no tank 461–500.
            // How values are matched against them is decided inside GenericEvaluationSimplified.
            EvaluationParameters ep = new EvaluationParameters {
                NoTankMinimum = 461,
                NoTankMaximum = 500,
                EmptyTankMinimum = 453,
                EmptyTankMaximum = 460,
                FullTankMaximum = 452,
                FullTankMinimum = 0,
                BioFilmThreshold = 0
            };

            _evaluation = new GenericEvaluationSimplified(ep);

            // If any step throws, the message is shown and the constructor still returns normally,
            // so the steps after the failing one, including timer creation, will not have run.
            try
            {
                // The two ports come from the settings: the conventional sensor's line and the port
                // of the Gallanix sensor it switches to.
                _talraroSensor = new SerialPort(Properties.Settings.Default.TalraroSensorPort);
                _inactiveGallanixSensor = new SerialPort(Properties.Settings.Default.GallanixSensorPort);
                _talraroSensor.Open();
                // RTS low at start matches the default Talraro mode selected below.
                _talraroSensor.RtsEnable = false;

                // create refresh timer
                _refreshTimer = new DispatcherTimer();
                // Ten ticks per second. The timer is only created and wired here; Activate starts
                // it.
                _refreshTimer.Interval = TimeSpan.FromMilliseconds(100);
                _refreshTimer.Tick += _refreshTimer_Tick;

                // start the default sensor (talraro sensor)
                ActivateTalraroSensor();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        /*
         * Starts visualization of Talraro data to the UI
         */
        public void Activate() {
            // Nothing refreshes the display until this starts the timer. A timer stopped by the
            // error handlers stays stopped until this is called again.
            _refreshTimer.Start();
        }

        /*
         * Defines a visualization option
         */
        public bool GALLANIXSensorEnabled {
            get { return _gallanixSensorEnabled; }
            set {
                // A set within one second of the last accepted one is dropped silently and the
                // getter keeps returning the old value. For example, a set 0.5 s after an accepted
                // toggle has no effect.
                if (DateTime.Now.Subtract(LastToggle).TotalSeconds > 1)
                {
                    LastToggle = DateTime.Now;
                    _gallanixSensorEnabled = value;
                    Toggle(_gallanixSensorEnabled);
                }
            }
        }

        /*
         * Timer update handler
         */
        private void _refreshTimer_Tick(object sender, EventArgs e) {
            UpdateVisualization();
        }

        /// <summary>
        /// Diff1 and DiffBio are only ever cleared, in Talraro mode.
        /// </summary>
        public string Diff1 {
            get {
                return _diff1;
            }
            set {
                _diff1 = value;
                NotifyOfPropertyChange("Diff1");
            }
        }

        public string DiffBio {
            get {
                return _diffBio;
            }
            set {
                _diffBio = value;
                NotifyOfPropertyChange("DiffBio");
            }
        }


        /// <summary>
        /// view labels
        /// </summary>
        public string Value1{
            // The Value setters raise no change notification; UpdateVisualization raises them for
            // all four after setting them.
            get { return _value1;}
            set {
                if (value == _value1) return;
                _value1 = value;
            } 
        }

        public string Value2
        {
            get  {return _value2;}
            set {
                if (value == _value2) return;
                _value2 = value;
            } 
        }

        public string Value3
        {
            get {return _value3;}
            set { 
                if (value == _value3) return;
                _value3 = value;
            } 
        }

        public string Value4
        {
            get  {return _value4;}
            set  {
                if (value == _value4) return;
                _value4 = value;
            } 
        }


        /*
         * Calculate current tank level using GALLANIX sensor
         */
        private void CalculateLevel()
        {
            // ruler height 220 mm -> 0.22m
            double liRuler = 220.0; 
            // offset of Ruler for empty tank
            double li0 = 464.0;

            // liRef and _ld enter the level and bio formulas below, and _ld also drives the
            // tank-presence check.
            double liRef = 523.0;

            double _ld = 472.0;

            // Get Position Difference

            // Desired Resolution (in mikroSteps)
            double res = liRuler * 1000 / 2 / 4096;

            // Get different ruler lengths dependent on current height measurement
            // Get values of left capacity and half of it (measurement will be performed until capacity is reached
            double Li0_C1 = -(V("Adc4") / V("N4") - V("Adc8") / V("N8")) * res;

            // Get values of right capacity and half of it (measurement will be performed until capacity is reached
            double Li0_C2 = -(V("Adc18") / V("N18") - V("Adc22") / V("N22")) * res;
            // Each pair term is the negated difference of two Adc/N ratios, scaled by res, which
            // is 220·1000/2/4096 ≈ 26.855. V returns double, so the ratios use floating division
            // and a zero N gives infinity or NaN rather than an exception. Example: Adc4/N4 = 10
            // and Adc8/N8 = 9 give −1 × 26.855 = −26.86.
            double Li0_C3 = -(V("Adc19") / V("N19") - V("Adc23") / V("N23")) * res;

            // average all differences
            double Li0_avg = (Li0_C1 + Li0_C2 + Li0_C3) / 3.0;
            // ---------------------------====
            // calculate raw value of distance between liRef and flow sensors
            double S1Signal = V("Adc16") / V("N16");
            double S2Signal = V("Adc20") / V("N20");
            // S3Signal uses the same pair form. It appears in the denominators of the level and
            // bio formulas.
            double S3Signal = -(V("Adc17") / V("N17") - V("Adc21") / V("N21")) * res;

            // --------------------------====
            // calculate level from flow sensors:
            double Level1 = -(V("Adc7") / V("N7") - V("Adc11") / V("N11")) * res;
            double Level2 = -(V("Adc6") / V("N6") - V("Adc10") / V("N10")) * res;
            // Level3 is the third pair's term corrected by three times the difference Level1 −
            // Level2.
            double Level3 = -(V("Adc5") / V("N5") - V("Adc9") / V("N9")) * res - 3 * Level2 + 3 * Level1;

            // level:
            double level = (li0 - Level3) / (liRef - S3Signal) * (_ld - Li0_C1) * 1.218 - 12.78; // base-line offset
            level *= 1000; // m -> mm
            // Only the numerator li0 − Level3 passes through _bioFilter; the division uses the
            // current, unfiltered liRef − S3Signal. If S3Signal equals 523, the double division
            // yields infinity instead of throwing.
            _bio = _bioFilter.Filter(li0 - Level3) / (liRef - S3Signal);

            // saturate tank level to its minimum
            if (level < 25000)
                level = 25000;

            // The clamp runs before filtering, so the average never sees values below 25000. For
            // example, a computed 12000 enters the filter as 25000 and displays as 25.000.
            level = _levelFilter.Filter(level);

            // check if tank is inside the sensor
            if (_ld - Li0_C1 < 13) //if the difference is lower than 13mm the tank is not inside the sensor
            {
                _tankState = false;
                _level = 0;
            }
            else
            {
                _tankState = true;
                _level = level;
            }
        }

        /*
         * Update UI labels with calculated tank information
         */
        private void UpdateVisualization()
        {
            try
            {
                _prescaler++;
                // The mode is read from _sensor on every tick, so a toggle takes effect on the
                // next tick.
                if (_sensor != null) //GALLANIX sensor mode
                {

                    // update all tank values
                    try
                    {
                        Value1 = "TANK:\t"+_tankState+"";
                        // Example: _level 25000 displays as "LEVEL:\t25.000".
                        Value2 = "LEVEL:\t"+(_level / 1000.0).ToString("F3")+""; // mm -> m
                        Value3 = "BIO:\t"+(_bio / 1).ToString("F3")+"";
                        Value4 = "";


                        NotifyOfPropertyChange(()=>Value1);
                        NotifyOfPropertyChange(()=>Value2);
                        NotifyOfPropertyChange(()=>Value3);
                        NotifyOfPropertyChange(()=>Value4);

                        /// detect tank state
                        _state = _evaluation.Update(_tankState, _level/1000.0, _bio);
                        // Only these three states change the flags and the image. Any other result
                        // leaves the previous tick's flags and image in place.
                        if(_state== EvaluationState.NoTank){
                            NoTankActive = true;
                            EmptyTankActive = false;
                            FullTankActive = false;
                            BiofilmActive = false;
                            _stateImage = new BitmapImage(new Uri("../Resources/1-ohne.png", UriKind.Relative));
                        }
                        
                        if(_state== EvaluationState.EmptyTank){
                            NoTankActive = false;
                            EmptyTankActive = true;
                            FullTankActive = false;
                            BiofilmActive = false;
                            _stateImage = new BitmapImage(new Uri("../Resources/1-leer.png", UriKind.Relative));
                        }

                        if(_state== EvaluationState.FullTank){
                            NoTankActive = false;
                            EmptyTankActive = false;
                            FullTankActive = true;
                            BiofilmActive = false;
                            _stateImage = new BitmapImage(new Uri("../Resources/1-wasser.png", UriKind.Relative));
                        }

                        // if biofilm is still active after 5 ticks -> goes to visible
                        if (_evaluation.BioFilm && _state == EvaluationState.EmptyTank)
                        {
                            _biofilmCounter++;
                            if (_biofilmCounter > 5)
                            {
                                BiofilmActive = true;
                            }
                        }
                        else
                        {
                            _biofilmCounter = 0;
                            BiofilmActive = false;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                else //Talraro sensor mode
                {
                    // check cts input for tank state
                    if(_talraroSensor.CtsHolding){
                        NoTankActive = false;
                        EmptyTankActive = true;
                        FullTankActive = false;
                        BiofilmActive = false;
                        _stateImage = new BitmapImage(new Uri("../Resources/1-leer.png", UriKind.Relative));
                    }
                    else{
                        NoTankActive = false;
                        EmptyTankActive = false;
                        FullTankActive = true;
                        BiofilmActive = false;
                        _stateImage = new BitmapImage(new Uri("../Resources/1-wasser.png", UriKind.Relative));
                    }

                    Diff1 = "";
                    DiffBio = "";
                }
                // Raised in both modes, because a new BitmapImage instance is assigned on every
                // tick.
                NotifyOfPropertyChange(() => StateImage);
            }
            catch (Exception e)
            {
                // Any failure stops refreshing for good: the timer only restarts if Activate is
                // called.
                _refreshTimer.Stop();
                MessageBox.Show("Es ist ist folgender Fehler aufgetreten: " + e.Message + "\nDie Anwendung muss neu gestartet werden.");
            }
        }
        /*
         * Toggle between GALLANIX sensor and Talraro sensor for level information
         */
        public void Toggle(bool gallanixSensorEnabled)
        {
            try
            {
                // True creates the sensor through the shell; false tears it down and restores the
                // Talraro wiring.
                if (gallanixSensorEnabled)
                {
                    ActivateGallanixSensor();
                    SensorSelection = "GALLANIX sensor connected";
                }
                else
                {
                    ActivateTalraroSensor();
                    SensorSelection = "Talraro sensor connected";
                    // Returning to the Talraro sensor empties the shell's DaltavexSensorViewModels
                    // collection.
                    _shellViewModel.DaltavexSensorViewModels.Clear();
                }

            }
            catch (Exception e)
            {
                // Same handling as in UpdateVisualization. Since SensorSelection is assigned after
                // the activation call, a failure leaves the previous text.
                _refreshTimer.Stop();
                MessageBox.Show("Es ist ist folgender Fehler aufgetreten: " + e.Message + "\nDie Anwendung muss neu gestartet werden.");
            }
        }

        /*
         * Return visualization image for tank state
         */
        public BitmapImage StateImage {
            // Read-only. UpdateVisualization replaces the backing image and raises the change
            // notification.
            get { return _stateImage; }
        }

        /*
         * Switch internal state machine to gallanix sensor
         */
        public void ActivateGallanixSensor() {
            // The inactive port is closed before RTS is raised on the other line; the sensor then
            // connects on it, and ActivateTalraroSensor opens it again.
            if (_inactiveGallanixSensor != null)
            {
                _inactiveGallanixSensor.Close();
            }

            // toggle output signal to Gallanix option
            _talraroSensor.RtsEnable = true;

            // A repeated call creates no second sensor but still closes the port and raises RTS.
            if (_sensor == null)
            {
                // The shell connects the sensor on the port just closed and shows its tile.
                _sensor = (DuotecSensor)_shellViewModel.CreateSensor(_inactiveGallanixSensor.PortName);
                _sensor.ConfigureDaq(1, 1);
                _sensor.SetupRawDataMeasurement();
                // Signals must be mapped before Subscribe, because the trigger runs
                // CalculateLevel, which reads them through V.
                PrepareSignals();

                _sensorTrigger = new SensorTriggerAdapter();
                _sensorTrigger.TriggerAction = CalculateLevel;

                _sensor.Subscribe(_sensorTrigger);
                _sensor.StartDaq();
            }
        }

        public double V(string name) {
            // An unknown key throws KeyNotFoundException. Before PrepareSignals has run, _signals
            // is null and the lookup throws.
            return _signals[name].Value;
        }

        private void PrepareSignals() {
            // Builds 32 entries: "N{k}" → "Steps_{k}" and "Adc{k}" → "Adc_{k}" for k = 4–11 and
            // 16–23. First throws InvalidOperationException if a name is missing, and the as cast
            // stores null for a signal of another type.
            _signals = new Dictionary<string, Signal<UInt16>> {
                {"N4", _sensor.GetSignals().First(s => (s.Name == "Steps_4")) as Signal<UInt16>},
                {"N5", _sensor.GetSignals().First(s => (s.Name == "Steps_5")) as Signal<UInt16>},
                {"N6", _sensor.GetSignals().First(s => (s.Name == "Steps_6")) as Signal<UInt16>},
                {"N7", _sensor.GetSignals().First(s => (s.Name == "Steps_7")) as Signal<UInt16>},
                {"N8", _sensor.GetSignals().First(s => (s.Name == "Steps_8")) as Signal<UInt16>},
                {"N9", _sensor.GetSignals().First(s => (s.Name == "Steps_9")) as Signal<UInt16>},
                {"N10", _sensor.GetSignals().First(s => (s.Name == "Steps_10")) as Signal<UInt16>},
                {"N11", _sensor.GetSignals().First(s => (s.Name == "Steps_11")) as Signal<UInt16>},
                {"N16", _sensor.GetSignals().First(s => (s.Name == "Steps_16")) as Signal<UInt16>},
                {"N17", _sensor.GetSignals().First(s => (s.Name == "Steps_17")) as Signal<UInt16>},
                {"N18", _sensor.GetSignals().First(s => (s.Name == "Steps_18")) as Signal<UInt16>},
                {"N19", _sensor.GetSignals().First(s => (s.Name == "Steps_19")) as Signal<UInt16>},
                {"N20", _sensor.GetSignals().First(s => (s.Name == "Steps_20")) as Signal<UInt16>},
                {"N21", _sensor.GetSignals().First(s => (s.Name == "Steps_21")) as Signal<UInt16>},
                {"N22", _sensor.GetSignals().First(s => (s.Name == "Steps_22")) as Signal<UInt16>},
                {"N23", _sensor.GetSignals().First(s => (s.Name == "Steps_23")) as Signal<UInt16>},
                {"Adc4", _sensor.GetSignals().First(s => (s.Name == "Adc_4")) as Signal<UInt16>},
                {"Adc5", _sensor.GetSignals().First(s => (s.Name == "Adc_5")) as Signal<UInt16>},
                {"Adc6", _sensor.GetSignals().First(s => (s.Name == "Adc_6")) as Signal<UInt16>},
                {"Adc7", _sensor.GetSignals().First(s => (s.Name == "Adc_7")) as Signal<UInt16>},
                {"Adc8", _sensor.GetSignals().First(s => (s.Name == "Adc_8")) as Signal<UInt16>},
                {"Adc9", _sensor.GetSignals().First(s => (s.Name == "Adc_9")) as Signal<UInt16>},
                {"Adc10", _sensor.GetSignals().First(s => (s.Name == "Adc_10")) as Signal<UInt16>},
                {"Adc11", _sensor.GetSignals().First(s => (s.Name == "Adc_11")) as Signal<UInt16>},
                {"Adc16", _sensor.GetSignals().First(s => (s.Name == "Adc_16")) as Signal<UInt16>},
                {"Adc17", _sensor.GetSignals().First(s => (s.Name == "Adc_17")) as Signal<UInt16>},
                {"Adc18", _sensor.GetSignals().First(s => (s.Name == "Adc_18")) as Signal<UInt16>},
                {"Adc19", _sensor.GetSignals().First(s => (s.Name == "Adc_19")) as Signal<UInt16>},
                {"Adc20", _sensor.GetSignals().First(s => (s.Name == "Adc_20")) as Signal<UInt16>},
                {"Adc21", _sensor.GetSignals().First(s => (s.Name == "Adc_21")) as Signal<UInt16>},
                {"Adc22", _sensor.GetSignals().First(s => (s.Name == "Adc_22")) as Signal<UInt16>},
                {"Adc23", _sensor.GetSignals().First(s => (s.Name == "Adc_23")) as Signal<UInt16>},
            };
        }

        /*
         * Switch internal state machine to Talraro sensor
         */
        public void ActivateTalraroSensor()
        { 
            // Stopping acquisition before Deinit, then clearing the field, switches the next tick
            // back to CTS mode.
            if (_sensor != null)
            {
                _sensor.StopDaq();
                _sensor.Deinit();
                _sensor = null;
            }
 
            // RTS low selects the Talraro option, the inverse of ActivateGallanixSensor.
            _talraroSensor.RtsEnable = false;

            // The port must be closed here, since SerialPort.Open on an open port throws
            // InvalidOperationException. This holds after construction and after
            // ActivateGallanixSensor closed it.
            _inactiveGallanixSensor.Open();
            _inactiveGallanixSensor.RtsEnable = true;
        }

        /// <summary>
        /// All four flag setters skip the notification when the value does not change, so repeated
        /// ticks in the same state raise nothing.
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
    }
}
