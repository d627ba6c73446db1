/*
 * Turns raw readings from one sensor on a serial port into four filtered values and a tray state,
 * and keeps the view up to date with them. Each sensor trigger runs CalculateGrayWaterSensor,
 * which scales 24 ADC channels and combines them into C_FN, C_OU, C_LZV and C_SSF. It smooths each
 * one with its own filter and calls the State method that matches the current state to pick the
 * next one, pushing every result into a signal. Separately, a 250 ms dispatcher timer only raises
 * property-change notifications so the view re-reads the latest values. Config must be loaded
 * before CreateGrayWaterSensor runs, because the sensor setup, filter lengths and all thresholds
 * read it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Xml.Serialization;
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using Gallanix.Equipment.LevelController;
using Gallanix.Framework.Xcp.Protocol;
using Gallanix.Framework.Xcp.Transport;
using System.Linq;
using System.Windows.Markup;
using System.Windows.Threading;
using SignalManagement;

namespace GALLANIX.DalleNix.ViewModel
{
	/// <summary>
	/// Reads the drip-tray sensor, filters four derived channels, runs a four-state tray state
	/// machine and publishes these values as signals under the source name "DalrivikVisu".
	/// </summary>
	public class DalrivikVisualizationViewModel : Screen, ISignalSource
	{
        /// <summary>
        /// Loaded from DalrivikConfig.xml in the constructor and left null when that file is
        /// missing; the sensor setup and every threshold comparison read it.
        /// </summary>
        public DalrivikConfiguration Config { get; set; }

        private readonly ShellViewModel _shellViewModel;
        private readonly DispatcherTimer _refreshTimer;
        /// <summary>
        /// Both catch blocks set this to null, and CalculateGrayWaterSensor checks it first, so
        /// after any error later triggers are ignored.
        /// </summary>
        private DuotecSensor         _grayWaterSensor;
        /// <summary>
        /// Starts as Undefined, so the first processed trigger goes through StateInit; every
        /// processed trigger then replaces it with the result of the matching State method.
        /// </summary>
        private DalrivikState _state = DalrivikState.Undefined;

        private SensorTriggerAdapter _triggerAdapter;
        
        private ISignal _cfnSignal;
        private ISignal _clzvSignal;
        private ISignal _couSignal;
        private ISignal _cssfSignal;
        /// <summary>
        /// STATE carries the state as its enum integer, and DECISION carries a code from 1 to 6
        /// naming the branch of a State method that decided it.
        /// </summary>
        private ISignal _stateSignal;
        private ISignal _transitionSignal;

        /// <summary>
        /// Writes the text into a memory stream using StreamWriter's default UTF-8 encoding, then
        /// rewinds to position 0 so the reader starts at the first byte. The writer is flushed but
        /// not disposed, because disposing it would also close the returned stream.
        /// </summary>
        public static Stream GenerateStreamFromString(string s)
        {
            var stream = new MemoryStream();
            var writer = new StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }

        public string Decrypt(string raw)
        {
            return raw;
        }

        /// <summary>
        /// Registration with the signal manager happens first and runs even when the configuration
        /// is missing. The refresh timer is only created when the file exists, and Activate relies
        /// on it.
        /// </summary>
        public DalrivikVisualizationViewModel(ShellViewModel svm)
		{
			this._shellViewModel = svm;
			var signalManager = IoC.Get<ISignalManager>();
			signalManager.RegisterSignalSource(this);

			// Only the directory comes from application settings; the file name is fixed.
			var configFile = Path.Combine(Properties.Settings.Default.ConfigurationDirectory, @"DalrivikConfig.xml");

			if (File.Exists(configFile))
			{
				// The file is parsed as XAML, so its root element must be a DalrivikConfiguration.
				// Any other root makes the cast throw here, outside the try in
				// CreateGrayWaterSensor.
				Config = (DalrivikConfiguration)XamlReader.Load(GenerateStreamFromString(Decrypt(File.ReadAllText(configFile))));
				// Sensor setup catches its own exceptions, so the refresh timer below is created
				// even when setup fails.
				CreateGrayWaterSensor();

                _refreshTimer          = new DispatcherTimer();
                // This interval only sets the display refresh rate; sensor values arrive through
                // the trigger callback at their own pace.
                _refreshTimer.Interval = TimeSpan.FromMilliseconds(250);
                _refreshTimer.Tick     += _refreshTimer_Tick;
                _refreshTimer.Start();
            }
            else
			{
				MessageBox.Show("Configuration file missing: \\Configuration\\DalrivikConfig.xml");
			}
			// Set after both branches, so the screen has its title even without a configuration.
			Title = "Abtropfschale";
		}

		/// <summary>
		/// Builds the whole sensor chain only when a COM port name is configured: filters, a serial
		/// port at 115200 baud, the XCP protocol, the sensor, the trigger callback, data
		/// acquisition and the output signals. Any exception is shown in a message box and leaves
		/// the sensor null, which disables CalculateGrayWaterSensor; steps that finished before the
		/// failure are not undone.
		/// </summary>
		private void CreateGrayWaterSensor()
		{
			try
			{
				if (!string.IsNullOrEmpty(Config.ComPortGreyWater))
				{
                    // There is one filter per derived channel, keyed by the names
                    // CalculateGrayWaterSensor looks up. A second call would throw, because
                    // Dictionary.Add rejects keys that already exist.
                    _filters.Add("C_FN", new MovingAverage((int)Config.FilterLength_C_FN));
                    _filters.Add("C_OU", new MovingAverage((int)Config.FilterLength_C_OU));
                    _filters.Add("C_LZV", new MovingAverage((int)Config.FilterLength_C_LZV));
                    _filters.Add("C_SSF", new MovingAverage((int)Config.FilterLength_C_SSF));

                    var serialport = new System.IO.Ports.SerialPort(Config.ComPortGreyWater, 115200);
                    serialport.Open();
					// The port is opened before it is wrapped, and the protocol is started before
					// the factory receives it.
					var xcpProtocol = new XcpProtocol(new Rs232XTransport(serialport));
					xcpProtocol.Start();

					// Any sensor type other than DuotecSensor makes this cast throw
					// InvalidCastException, which ends up in the catch below.
					_grayWaterSensor = (DuotecSensor)DaltavexSensorFactory.Create(xcpProtocol);

					_grayWaterSensor.Init();

					//trigger adapter
					var triggerAdapter          = new SensorTriggerAdapter();
					// Every sensor trigger runs CalculateGrayWaterSensor, so all value processing
					// and state changes happen in that callback.
					triggerAdapter.TriggerAction = CalculateGrayWaterSensor;
                    _grayWaterSensor.Subscribe(triggerAdapter);

                    _grayWaterSensor.ConfigureDaq(1, 1);
					_grayWaterSensor.SetupRawDataMeasurement();
					_grayWaterSensor.StartDaq();

					// Every signal uses the source name DalrivikVisu, the same string that Name
					// returns and that AutoCreateMeasurements is given.
					_cfnSignal = new Signal<double>("DalrivikVisu", "C_FN");
					_couSignal = new Signal<double>("DalrivikVisu", "C_OU");
                    _clzvSignal = new Signal<double>("DalrivikVisu", "C_LZV");
                    _cssfSignal = new Signal<double>("DalrivikVisu", "C_SSF");

                    _stateSignal = new Signal<int>("DalrivikVisu", "STATE");
                    _transitionSignal = new Signal<int>("DalrivikVisu", "DECISION");

                    _shellViewModel.AddSensor(_grayWaterSensor);
				}

                // Measurements are created and started only when CT.dll exists in the working
                // directory. This check runs even when no COM port is configured.
                if (File.Exists("CT.dll"))
                {
                    _shellViewModel.AutoCreateMeasurements(new List<string> { "DalrivikVisu" });
                    _shellViewModel.StartAllMeasurements();
                }
            }
			catch (Exception e)
			{
				MessageBox.Show("Fehler beim Initialisieren des Abtropschalensensors:\n " + e.Message);
				_grayWaterSensor = null;
			}
		}
        /// <summary>
        /// Picks the next state from the filtered properties and records the deciding branch as a
        /// code on the DECISION signal. It checks C_FN against T_FN_OL first, then against T_FN_VO,
        /// then checks C_SSF, C_LZV and C_OU. For example, with T_FN_OL 10, T_FN_VO 5, T_LZV 2 and
        /// T_OU 4, the values C_FN 7, C_LZV 3 and C_OU 1 lead to code 5 and NoTank. Undefined comes
        /// back only when no comparison holds, as with NaN values, and then no code is recorded.
        /// </summary>
        public DalrivikState StateInit()
        {
            var state = DalrivikState.Undefined;
            // Trockenlauf FN
            if (C_FN < Config.GreyWater_T_FN_OL )
            {
                // kein Wasser == State: No Tank
                if (C_FN < Config.GreyWater_T_FN_VO)
                {
                    // When the channel is dry, C_SSF above its threshold gives EmptyTank with code
                    // 2, and C_SSF at or below it gives FullTank with code 3.
                    if (C_SSF > Config.GreyWater_T_SSF)
                    {
                        _transitionSignal.AddValue(2);
                        state = DalrivikState.EmptyTank;
                    }
                    else if (C_SSF <= Config.GreyWater_T_SSF)
                    {
                        _transitionSignal.AddValue(3);
                        state = DalrivikState.FullTank;
                    }   
                }
                // Wasser im Kanal
                else if (C_FN >= Config.GreyWater_T_FN_VO)
                {
                    // Tank ist voll, Messung kann abgebrochen werden...
                    if (C_LZV <= Config.GreyWater_T_LZV)
                    {
                        // A C_LZV exactly equal to T_LZV also lands here, giving code 4 and
                        // EmptyTank.
                        _transitionSignal.AddValue(4);
                        state = DalrivikState.EmptyTank;
                    }
                    // Noch Platz im Tank
                    else if (C_LZV > Config.GreyWater_T_LZV)
                    {
                        // A C_OU exactly equal to T_OU counts as reaching it and gives code 6;
                        // only values below it give NoTank with code 5.
                        if (C_OU >= Config.GreyWater_T_OU)
                        {
                            //Error nicht plausibel, wenn Wasser im Kanal und doch noch Platz im Tank...
                            _transitionSignal.AddValue(6);
                            state = DalrivikState.EmptyTank;
                        }
                        else if (C_OU < Config.GreyWater_T_OU)
                        {
                            // Tank ist nicht vorhanden...
                            _transitionSignal.AddValue(5);
                            state = DalrivikState.NoTank;
                        }
                    }
                }
            }
            else if (C_FN >= Config.GreyWater_T_FN_OL)
            {
                // Wasser im Kanal == State: Empty Tank
                _transitionSignal.AddValue(1);
                // At or above T_FN_OL the other three values are not consulted.
                state = DalrivikState.EmptyTank;
            }

            return state;
        }

        /// <summary>
        /// Makes the same decisions with the same codes as StateInit. The next state therefore does
        /// not depend on the state this method is called from; only the NaN fallback differs, and
        /// here it keeps NoTank.
        /// </summary>
        public DalrivikState StateNoTank()
        {
            var state = DalrivikState.NoTank;
            // Trockenlauf FN
            if (C_FN < Config.GreyWater_T_FN_OL )
            {
                // kein Wasser == State: No Tank
                if (C_FN < Config.GreyWater_T_FN_VO)
                {
                    if (C_SSF > Config.GreyWater_T_SSF)
                    {
                        _transitionSignal.AddValue(2);
                        state = DalrivikState.EmptyTank;
                    }
                    else if (C_SSF <= Config.GreyWater_T_SSF)
                    {
                        _transitionSignal.AddValue(3);
                        state = DalrivikState.FullTank;
                    }   
                }
                // Wasser im Kanal
                else if (C_FN >= Config.GreyWater_T_FN_VO)
                {
                    // Tank ist voll, Messung kann abgebrochen werden...
                    if (C_LZV <= Config.GreyWater_T_LZV)
                    {
                        _transitionSignal.AddValue(4);
                        state = DalrivikState.EmptyTank;
                    }
                    // Noch Platz im Tank
                    else if (C_LZV > Config.GreyWater_T_LZV)
                    {
                        if (C_OU >= Config.GreyWater_T_OU)
                        {
                            //Error nicht plausibel, wenn Wasser im Kanal und doch noch Platz im Tank...
                            _transitionSignal.AddValue(6);
                            state = DalrivikState.EmptyTank;
                        }
                        else if (C_OU < Config.GreyWater_T_OU)
                        {
                            // Tank ist nicht vorhanden...
                            _transitionSignal.AddValue(5);
                            state = DalrivikState.NoTank;
                        }
                    }
                }
            }
            else if (C_FN >= Config.GreyWater_T_FN_OL)
            {
                // Wasser im Kanal == State: Empty Tank
                _transitionSignal.AddValue(1);
                state = DalrivikState.EmptyTank;
            }

            return state;
        }

        /// <summary>
        /// Uses the same decision tree as StateInit; when no comparison holds, as with NaN values,
        /// it keeps EmptyTank.
        /// </summary>
        public DalrivikState StateEmptyTank()
        {
            var state = DalrivikState.EmptyTank;
            // Trockenlauf FN
            if (C_FN < Config.GreyWater_T_FN_OL )
            {
                // kein Wasser == State: No Tank
                if (C_FN < Config.GreyWater_T_FN_VO)
                {
                    if (C_SSF > Config.GreyWater_T_SSF)
                    {
                        _transitionSignal.AddValue(2);
                        state = DalrivikState.EmptyTank;
                    }
                    else if (C_SSF <= Config.GreyWater_T_SSF)
                    {
                        _transitionSignal.AddValue(3);
                        state = DalrivikState.FullTank;
                    }   
                }
                // Wasser im Kanal
                else if (C_FN >= Config.GreyWater_T_FN_VO)
                {
                    // Tank ist voll, Messung kann abgebrochen werden...
                    if (C_LZV <= Config.GreyWater_T_LZV)
                    {
                        _transitionSignal.AddValue(4);
                        state = DalrivikState.EmptyTank;
                    }
                    // Noch Platz im Tank
                    else if (C_LZV > Config.GreyWater_T_LZV)
                    {
                        if (C_OU >= Config.GreyWater_T_OU)
                        {
                            //Error nicht plausibel, wenn Wasser im Kanal und doch noch Platz im Tank...
                            _transitionSignal.AddValue(6);
                            state = DalrivikState.EmptyTank;
                        }
                        else if (C_OU < Config.GreyWater_T_OU)
                        {
                            // Tank ist nicht vorhanden...
                            _transitionSignal.AddValue(5);
                            state = DalrivikState.NoTank;
                        }
                    }
                }
            }
            else if (C_FN >= Config.GreyWater_T_FN_OL)
            {
                // Wasser im Kanal == State: Empty Tank
                _transitionSignal.AddValue(1);
                state = DalrivikState.EmptyTank;
            }

            return state;
        }

        /// <summary>
        /// Uses the same decision tree as StateInit; when no comparison holds, as with NaN values,
        /// it keeps FullTank.
        /// </summary>
        public DalrivikState StateFullTank()
        {
            var state = DalrivikState.FullTank;
            // Trockenlauf FN
            if (C_FN < Config.GreyWater_T_FN_OL )
            {
                // kein Wasser == State: No Tank
                if (C_FN < Config.GreyWater_T_FN_VO)
                {
                    if (C_SSF > Config.GreyWater_T_SSF)
                    {
                        _transitionSignal.AddValue(2);
                        state = DalrivikState.EmptyTank;
                    }
                    else if (C_SSF <= Config.GreyWater_T_SSF)
                    {
                        _transitionSignal.AddValue(3);
                        state = DalrivikState.FullTank;
                    }   
                }
                // Wasser im Kanal
                else if (C_FN >= Config.GreyWater_T_FN_VO)
                {
                    // Tank ist voll, Messung kann abgebrochen werden...
                    if (C_LZV <= Config.GreyWater_T_LZV)
                    {
                        _transitionSignal.AddValue(4);
                        state = DalrivikState.EmptyTank;
                    }
                    // Noch Platz im Tank
                    else if (C_LZV > Config.GreyWater_T_LZV)
                    {
                        if (C_OU >= Config.GreyWater_T_OU)
                        {
                            //Error nicht plausibel, wenn Wasser im Kanal und doch noch Platz im Tank...
                            _transitionSignal.AddValue(6);
                            state = DalrivikState.EmptyTank;
                        }
                        else if (C_OU < Config.GreyWater_T_OU)
                        {
                            // Tank ist nicht vorhanden...
                            _transitionSignal.AddValue(5);
                            state = DalrivikState.NoTank;
                        }
                    }
                }
            }
            else if (C_FN >= Config.GreyWater_T_FN_OL)
            {
                // Wasser im Kanal == State: Empty Tank
                _transitionSignal.AddValue(1);
                state = DalrivikState.EmptyTank;
            }

            return state;
        }
        /// <summary>
        /// Runs on each sensor trigger. It reads the 24 ADC and step signals, derives the four raw
        /// channel values, filters and publishes each one, advances the state machine and publishes
        /// the new state. Any exception, including a missing signal name or an unknown state, shows
        /// a message and nulls the sensor, so no later trigger is processed.
        /// </summary>
        private void CalculateGrayWaterSensor()
        {
            try
            {
                // Skips all work once a setup or runtime error has set the sensor to null.
                if (_grayWaterSensor != null && !string.IsNullOrEmpty(Config.ComPortGreyWater))
                {
                    const int adcChannels = 24;
                    var adcValues = new double[adcChannels];
                    for (var i = 0; i < adcChannels; i++)
                    {
                        // GetSignals is searched twice per channel, 48 times per trigger. A
                        // missing name makes First throw, and a signal of another type makes the
                        // as-cast give null, so .Value throws.
                        var adcValue   = (_grayWaterSensor.GetSignals().First(s => s.Name == $"Adc_{i}") as Signal<ushort>).Value;
                        var stepsValue = (_grayWaterSensor.GetSignals().First(s => s.Name == $"Steps_{i}") as Signal<ushort>).Value;
                        // Each reading is scaled by its step count: an ADC value of 2048 with 10
                        // steps gives 2048 × 220000 / (4096 × 10) = 11000. Zero steps gives
                        // infinity through the floating-point division, or NaN when the ADC value
                        // is also zero. The result is rounded to float precision before it is
                        // stored.
                        adcValues[i] = (float)(adcValue * 2.2E5 / (4096 * stepsValue));
                    }

                    // Summe(d11–d01 –d10+d00(Y1_ref)+  d23–d13-d12+d02(Y2_ref)) *
                    var C_FN = (adcValues[4] - adcValues[8] + adcValues[17] - adcValues[21]) / 4; // df_sum, 0.5, 0.25
                    var C_OU = (adcValues[9] - adcValues[5] + adcValues[22] - adcValues[18]) / 4; // dv_sum, 0.5, 0.25
                    var C_SSF = (adcValues[11] - adcValues[7] + adcValues[23] - adcValues[19]) / 4; // da_sum, 0.5, 0.25
                    var ZwErw1 = (adcValues[10] - adcValues[6]) / 2; //zwErw1
                    // C_LZV works out to ((a20 − a16) − (a10 − a6)) / 2. For example, a20 12, a16
                    // 4, a10 9 and a6 7 give (8 − 2) / 2 = 3.
                    var ZwErw2 = (adcValues[20] - adcValues[16]) / 2 - ZwErw1;
                    var C_LZV = ZwErw2; //zwErw2

                    // A NaN channel skips both its filter and its signal, so the property keeps
                    // its last filtered value, and the state machine below uses that value.
                    if (!double.IsNaN(C_FN))
                    {
                        this.C_FN = _filters["C_FN"].Filter(C_FN);
                        _cfnSignal.AddValue(this.C_FN);
                    }
                    
                    if (!double.IsNaN(C_OU))
                    {
                        this.C_OU = _filters["C_OU"].Filter(C_OU);
                        _couSignal.AddValue(this.C_OU);
                    }

                    if (!double.IsNaN(C_LZV))
                    {
                        this.C_LZV = _filters["C_LZV"].Filter(C_LZV);
                        _clzvSignal.AddValue(this.C_LZV);
                    }

                    if (!double.IsNaN(C_SSF))
                    {
                        this.C_SSF = _filters["C_SSF"].Filter(C_SSF);
                        _cssfSignal.AddValue(this.C_SSF);
                    }

                    // DalriVik State Machine
                    switch (_state)
                    {
                        // The current state selects which State method runs, and its result
                        // replaces _state before it is published.
                        case DalrivikState.Undefined:
                            _state = StateInit();
                            break;
                        case DalrivikState.NoTank:
                            _state = StateNoTank();
                            break;
                        case DalrivikState.EmptyTank:
                            _state = StateEmptyTank();
                            break;
                        case DalrivikState.FullTank:
                            _state = StateFullTank();
                            break;
                        default:
                            // Only reachable with a value outside the four defined states; the
                            // exception goes to the catch below, which stops all further
                            // processing.
                            throw new ArgumentOutOfRangeException();
                    }
                                       
                    // Published on every processed trigger, whether or not the state changed.
                    _stateSignal.AddValue((int)_state);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Fehler beim Abtropschalensensor:\n " + e.Message);
                _grayWaterSensor = null;
            }
        }
        
        /// <summary>
        /// Written only by CalculateGrayWaterSensor and read by the State methods and the view.
        /// They stay 0 until the first non-NaN sample of each channel.
        /// </summary>
        public double C_FN { get; set; }
        public double C_OU { get; set; }
        public double C_LZV { get; set; }
        public double C_SSF { get; set; }

        /// <summary>
        /// Gives the German display text for the current state; the view reads it after each
        /// refresh notification.
        /// </summary>
        public string State {
            get
            {
                switch (_state)
                {
                    case DalrivikState.Undefined:
                        return $"Undefined";
                    case DalrivikState.NoTank:
                        return $"nicht vorhanden";
                    case DalrivikState.EmptyTank:
                        return $"leer";
                    case DalrivikState.FullTank:
                        return $"voll";
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }
        /// <summary>
        /// Shows the values only when ct.dll exists in the working directory. It is evaluated on
        /// each read, but it is not among the properties UpdateVisualization announces.
        /// </summary>
        public Visibility ValuesVisible
        {
            get
            {
                if (File.Exists("ct.dll"))
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }
        private readonly Dictionary<string, MovingAverage> _filters = new Dictionary<string, MovingAverage>();
        /// <summary>
        /// The timer exists only if the configuration file was found in the constructor.
        /// </summary>
        public void Activate()
        {
            _refreshTimer.Start();
        }

        void _refreshTimer_Tick(object sender, EventArgs e)
        {
            UpdateVisualization();
        }

        /// <summary>
        /// Only raises change notifications for the five displayed properties; the sensor callback
        /// has already set the values. A DivideByZeroException is ignored, while any other
        /// exception stops the timer, which freezes the display until restart.
        /// </summary>
        void UpdateVisualization()
        {
            try
            {
                this.NotifyOfPropertyChange("C_FN");
                this.NotifyOfPropertyChange("C_OU");
                this.NotifyOfPropertyChange("C_LZV");
                this.NotifyOfPropertyChange("C_SSF");
                this.NotifyOfPropertyChange("State");
            }
            catch (DivideByZeroException)
            {
                // ignore, for the first run...
            }
            catch (Exception e)
            {
                _refreshTimer.Stop();
                MessageBox.Show("Es ist ist folgender Fehler aufgetreten: " + e.Message + "\nDie Anwendung muss neu gestartet werden.");
                return;
            }
        }

        public string Title { get; }
        /// <summary>
        /// Closing is left to the shell view model.
        /// </summary>
        public void Exit()
        {
            _shellViewModel.CloseVisualization();
        }

        /// <summary>
        /// Yields the six signals in a fixed order. The fields are null until CreateGrayWaterSensor
        /// creates them, and they stay null when no COM port is configured.
        /// </summary>
        public IEnumerable<ISignal> GetSignals()
        {
            yield return _cfnSignal;
            yield return _couSignal;
            yield return _clzvSignal;
            yield return _cssfSignal;
            yield return _stateSignal;
            yield return _transitionSignal;
        }
        /// <summary>
        /// Must match the source name passed to every Signal constructor and to
        /// AutoCreateMeasurements.
        /// </summary>
        public string Name { get { return "DalrivikVisu"; } }
    }
}
