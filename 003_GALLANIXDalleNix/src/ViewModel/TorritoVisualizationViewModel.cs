/*
 * Polls up to three level sensors on a 320 ms dispatcher timer and turns their readings into tank
 * states for a fresh-water tank and a gray-water tank, which the view shows as text. The
 * constructor loads the configuration first, builds one moving-average filter per sensor, opens
 * each sensor on its configured COM port, and only then starts the timer. Each tick reads raw and
 * filtered values into the public properties, advances one hysteresis state machine per tank, and
 * raises change notifications by property name. If the configuration file is missing, no sensors,
 * filters or timer are created and Config stays unset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Xml;
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using GALLANIX.DalleNix.Properties;
using Gallanix.Equipment.LevelController;
using SignalManagement;

namespace GALLANIX.DalleNix.ViewModel
{
    /// <summary>
    /// Screen view model that also acts as a signal source, so it exposes a name and a set of
    /// signals besides its bindable properties.
    /// </summary>
    public class TorritoVisualizationViewModel : Screen, ISignalSource
    {
        #region Fields

        /// <summary>
        /// Created only when the configuration loads, so it is null on the missing-file path.
        /// </summary>
        private readonly DispatcherTimer _refreshTimer;
        /// <summary>
        /// One filter per sensor, all sized from LZV_FilterLength; only the LZV readings go through
        /// them.
        /// </summary>
        private MovingAverage _s1LzvFilter, _s2LzvFilter, _s3LzvFilter;
        private GarvedexSensorAdapter _s1FreshTop, _s2FreshBottom, _s3Gray;
        /// <summary>
        /// Each tank has its own current state, carried from tick to tick; the next state depends
        /// on it as well as on the new readings.
        /// </summary>
        private TorritoState _freshWaterState, _grayWaterState;
        private int _s2CTLong;
        private readonly ShellViewModel _shellViewModel;

        private ISignal _freshStateSignal;
        private ISignal _freshDecistionSignal;
        private ISignal _grayStateSignal;
        private ISignal _grayDecisionSignal;

        #endregion

        #region Properties

        public TorritoConfiguration Config { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Config must be set before the filters and sensors are created, because all of them read
        /// from it.
        /// </summary>
        public TorritoVisualizationViewModel(ShellViewModel shellViewModel)
        {
            _shellViewModel = shellViewModel;

            #region Configuration file

            // Each construction serialises a default TorritoConfiguration to TorritoConfig.xml in
            // the working directory and overwrites any file there. The file actually read is the
            // one under Settings.Default.ConfigurationDirectory.
            var writer = new StreamWriter("TorritoConfig.xml");
            var xmlWriter =
                XmlWriter.Create(writer,
                                 new XmlWriterSettings
                                     {
                                         Indent = true,
                                         IndentChars = "\t",
                                         NewLineOnAttributes = true,
                                         OmitXmlDeclaration = true
                                     });

            XamlWriter.Save(new TorritoConfiguration(), xmlWriter);
            writer.Close();

            // This is the file that is read, and it is only read when it exists.
            var configFilePath = Path.Combine(Settings.Default.ConfigurationDirectory, @"TorritoConfig.xml");
            if (File.Exists(configFilePath))
            {
                using (var stream = new FileStream(configFilePath, FileMode.Open, FileAccess.Read))
                    Config = (TorritoConfiguration)XamlReader.Load(stream);

                // Values below 1, such as 0 or -3, become 1, so the filters are built with a
                // length of one.
                if (Config.LZV_FilterLength < 1)
                    Config.LZV_FilterLength = 1;

                _s1LzvFilter = new MovingAverage(Config.LZV_FilterLength);
                _s2LzvFilter = new MovingAverage(Config.LZV_FilterLength);
                _s3LzvFilter = new MovingAverage(Config.LZV_FilterLength);

                #region Initialize sensors

                // Fresh-water state needs both the top and bottom sensors, while gray-water state
                // needs only the third one.
                CreateFreshWaterSensorTop();
                CreateFreshWaterSensorBottom();
                CreateGrayWaterSensor();

                #endregion

                #region Start Timer

                // DispatcherTimer ticks run on the UI thread, so the property updates and
                // notifications happen on the thread the bindings use.
                _refreshTimer = new DispatcherTimer();
                _refreshTimer.Interval = TimeSpan.FromMilliseconds(320);
                _refreshTimer.Tick += _refreshTimer_Tick;
                _refreshTimer.Start();

                #endregion
            }
            else
            {
                // In this case none of the fields above are set, and later property reads see zero
                // values.
                MessageBox.Show("Configuration file missing: \\Configuration\\TorritoConfig.xml");
            }

            #endregion
        }

        private void _refreshTimer_Tick(object sender, EventArgs e)
        {
            UpdateVisualization();
        }


        public Visibility ValuesVisible
        {
            get
            {
                if (File.Exists("ct.dll"))
                    return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// A null or empty port name skips creation, which leaves the field null.
        /// UpdateFreshWaterSensor then returns early on every tick. A null result or an exception
        /// from Create shows a message, and the field ends up null either way. The two methods
        /// below follow the same pattern for their own sensors.
        /// </summary>
        private void CreateFreshWaterSensorTop()
        {
            try
            {
                if (!string.IsNullOrEmpty(Config.ComPortFreshWaterTop))
                {
                    _s1FreshTop = GarvedexSensorAdapter.Create(Config.ComPortFreshWaterTop);

                    if (_s1FreshTop == null)
                        MessageBox.Show("Fehler beim Initialisieren von Sensor1!");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fehler beim Initialisieren von Sensor1:\n " + ex.Message);
                _s1FreshTop = null;
            }
        }

        private void CreateFreshWaterSensorBottom()
        {
            try
            {
                if (!string.IsNullOrEmpty(Config.ComPortFreshWaterBottom))
                {
                    _s2FreshBottom = GarvedexSensorAdapter.Create(Config.ComPortFreshWaterBottom);

                    if (_s2FreshBottom == null)
                        MessageBox.Show("Fehler beim Initialisieren von Sensor2!");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fehler beim Initialisieren von Sensor2:\n " + ex.Message);
                _s2FreshBottom = null;
            }
        }

        private void CreateGrayWaterSensor()
        {
            try
            {
                if (!string.IsNullOrEmpty(Config.ComPortGreyWater))
                {
                    _s3Gray = GarvedexSensorAdapter.Create(Config.ComPortGreyWater);

                    if (_s3Gray == null)
                        MessageBox.Show("Fehler beim Initialisieren von Sensor3!");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fehler beim Initialisieren von Sensor3:\n " + ex.Message);
                _s3Gray = null;
            }
        }

        /// <summary>
        /// Reads the top sensor's short, long-term and filtered values and the bottom sensor's
        /// short and filtered values, then moves through NoTank, EmptyTank, LevelOverLowerThreshold
        /// and LevelOverUpperThreshold. It moves at most one step per tick.
        /// </summary>
        private void UpdateFreshWaterSensor()
        {
            // Without both sensors, the readings and the state stay as they were, and no
            // notifications are raised.
            if (_s1FreshTop == null || _s2FreshBottom == null)
                return;

            S1Callavik = (int)_s1FreshTop.CallavikSignal.GetValue();
            S1CTShort = (int)_s1FreshTop.DaltavexShortSignal.GetValue();
            // The raw value is cast to int before filtering, and the filter result is cast again,
            // so fractional parts are dropped twice.
            S1LZV = (int)_s1LzvFilter.Filter((int)_s1FreshTop.LzvSignal.GetValue());

            S2CTShort = (int)_s2FreshBottom.DaltavexShortSignal.GetValue();
            S2LZV = (int)_s2LzvFilter.Filter((int)_s2FreshBottom.LzvSignal.GetValue());

            //State machine
            switch (_freshWaterState)
            {
                // Entry and exit use separate limits. For example, with S1_IT_Max 500 and
                // S1_IT_Min 300, a reading of 400 keeps NoTank as NoTank and EmptyTank as
                // EmptyTank.
                case TorritoState.NoTank:
                    // Transition
                    if (S1Callavik > Config.S1_IT_Max)
                    {
                        _freshWaterState = TorritoState.EmptyTank;
                    }
                    break;

                case TorritoState.EmptyTank:
                    // Transition
                    if (S1Callavik < Config.S1_IT_Min)
                    {
                        _freshWaterState = TorritoState.NoTank;
                    }
                    else if (S2CTShort > Config.S2_CT_Max && S2LZV > Config.S2_LZV_Max)
                    {
                        _freshWaterState = TorritoState.LevelOverLowerThreshold;
                    }
                    break;

                // The NoTank check comes first, so losing the tank overrides any level change on
                // the same tick.
                case TorritoState.LevelOverLowerThreshold:
                    // Transition
                    if (S1Callavik < Config.S1_IT_Min)
                    {
                        _freshWaterState = TorritoState.NoTank;
                    }
                    else if (S2CTShort < Config.S2_CT_Min || S2LZV < Config.S2_LZV_Max)
                    {
                        _freshWaterState = TorritoState.EmptyTank;
                    }
                    else if (S1CTShort > Config.S1_CT_Max && S1LZV > Config.S1_LZV_Max)
                    {
                        _freshWaterState = TorritoState.LevelOverUpperThreshold;
                    }
                    break;

                // A fall in the top sensor's values drops the state back only one step, to the
                // lower threshold. A further fall reaches EmptyTank on the next tick.
                case TorritoState.LevelOverUpperThreshold:
                    // Transition
                    if (S1Callavik < Config.S1_IT_Min)
                    {
                        _freshWaterState = TorritoState.NoTank;
                    }
                    else if (S1CTShort < Config.S1_CT_Min || S1LZV < Config.S1_LZV_Max)
                    {
                        _freshWaterState = TorritoState.LevelOverLowerThreshold;
                    }
                    break;
            }

            // These strings must match the property names exactly, or bound controls stop
            // updating.
            NotifyOfPropertyChange("S1Callavik");
            NotifyOfPropertyChange("S1CTShort");
            NotifyOfPropertyChange("S1LZV");
            NotifyOfPropertyChange("S2CTShort");
            NotifyOfPropertyChange("S2LZV");
            NotifyOfPropertyChange("FreshWaterState");
        }

        /// <summary>
        /// The same hysteresis scheme as the fresh-water tank, but with a single sensor and only
        /// the NoTank, EmptyTank and FullTank states.
        /// </summary>
        private void UpdateGrayWaterSensor()
        {
            // Without the third sensor, the gray values and state stay as they were.
            if (_s3Gray == null)
                return;

            S3Callavik = (int)_s3Gray.CallavikSignal.GetValue();
            S3CTShort = (int)_s3Gray.DaltavexShortSignal.GetValue();
            S3LZV = (int)_s3LzvFilter.Filter((int)_s3Gray.LzvSignal.GetValue());

            //State machine
            switch (_grayWaterState)
            {
                case TorritoState.NoTank:
                    // Transition
                    if (S3Callavik > Config.S3_IT_Max)
                    {
                        _grayWaterState = TorritoState.EmptyTank;
                    }
                    break;
                case TorritoState.EmptyTank:
                    // Transition
                    if (S3Callavik < Config.S3_IT_Min)
                    {
                        _grayWaterState = TorritoState.NoTank;
                    }
                    else if (S3CTShort > Config.S3_CT_Max && S3LZV > Config.S3_LZV_Max)
                    {
                        _grayWaterState = TorritoState.FullTank;
                    }
                    break;
                case TorritoState.FullTank:
                    // Transition
                    if (S3Callavik < Config.S3_IT_Min)
                    {
                        _grayWaterState = TorritoState.NoTank;
                    }
                    else if (S3CTShort < Config.S3_CT_Min || S3LZV < Config.S3_LZV_Max)
                    {
                        _grayWaterState = TorritoState.EmptyTank;
                    }
                    break;
            }

            NotifyOfPropertyChange("S3Callavik");
            NotifyOfPropertyChange("S3CTShort");
            NotifyOfPropertyChange("S3LZV");
            NotifyOfPropertyChange("GrayWaterState");
        }

        /// <summary>
        /// Fresh water is updated before gray water. An exception in the fresh-water update skips
        /// the gray-water update for that tick.
        /// </summary>
        private void UpdateVisualization()
        {
            try
            {
                UpdateFreshWaterSensor();
                UpdateGrayWaterSensor();
            }
            catch (DivideByZeroException)
            {
            }
            catch (Exception ex)
            {
                // After any exception other than DivideByZeroException, polling stops and nothing
                // restarts it. A DivideByZeroException only skips the current tick.
                _refreshTimer.Stop();
                MessageBox.Show("Es ist ist folgender Fehler aufgetreten: " + ex.Message +
                                "\nDie Anwendung muss neu gestartet werden.");
            }
        }

        #endregion

        #region Public Properties

        public int S1Callavik { get; set; }

        public int S1CTShort { get; set; }

        public int S1LZV { get; set; }

        public int S2CTShort { get; set; }

        public int S2LZV { get; set; }

        public int S3Callavik { get; set; }

        public int S3CTShort { get; set; }

        public int S3LZV { get; set; }

        /// <summary>
        /// The state is recomputed into text on each read, so the FreshWaterState notification is
        /// enough to refresh the label.
        /// </summary>
        public string FreshWaterState
        {
            get { return StateToString(_freshWaterState); }
        }

        public string GrayWaterState
        {
            get { return StateToString(_grayWaterState); }
        }

        /// <summary>
        /// Maps each state to a German display label. The two level labels carry the fixed volumes
        /// shown in the text.
        /// </summary>
        private string StateToString(TorritoState state)
        {
            switch (state)
            {
                case TorritoState.NoTank:
                    return "Kein Tank";

                case TorritoState.EmptyTank:
                    return "Leerer Tank";

                case TorritoState.LevelOverLowerThreshold:
                    return "Füllstand > 600 ml";

                case TorritoState.LevelOverUpperThreshold:
                    return "Füllstand > 1200 ml";

                case TorritoState.FullTank:
                    return "Voller Tank";

                // Only the five listed states have labels, so any other enum value makes the bound
                // getter throw.
                default:
                    throw new ArgumentOutOfRangeException("state", state, null);
            }
        }

        #endregion

        #region ISignalSource implementation

        /// <summary>
        /// Yields four signals in a fixed order: fresh state, fresh decision, gray state and gray
        /// decision.
        /// </summary>
        public IEnumerable<ISignal> GetSignals()
        {
            yield return _freshStateSignal;
            yield return _freshDecistionSignal;
            yield return _grayStateSignal;
            yield return _grayDecisionSignal;
        }

        /// <summary>
        /// A constant identifier for this source.
        /// </summary>
        public string Name
        {
            get { return "TorritoVisu"; }
        }

        #endregion
    }


    /// <summary>
    /// Lets a trigger sink run any delegate that is assigned to it.
    /// </summary>
    public class SensorTriggerAdapter : ITriggerSink
    {
        #region Properties

        public Action TriggerAction { set; get; }

        #endregion

        #region Methods

        /// <summary>
        /// Does nothing when no action is set. Otherwise it calls the action synchronously on the
        /// caller's thread.
        /// </summary>
        public void Trigger()
        {
            if (TriggerAction != null)
                TriggerAction();
        }

        #endregion
    }
}
