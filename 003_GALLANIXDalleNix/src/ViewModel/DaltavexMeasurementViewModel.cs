/*
 * Runs data acquisition on a sensor and shows its live values. `StartMeasurement` sets up either
 * raw or user acquisition, starts it, and picks a live view by the sensor's runtime type. It then
 * creates that view's signals and starts a 100 ms `DispatcherTimer` that polls the view and blinks
 * an LED flag. `StopMeasurement` stops the timer before acquisition. The enable state of both
 * actions and the state text all come from `_sensor.DaqRunning`. The file also holds a live view
 * that splits sensor signals into two columns, a general-info view that turns metadata entries
 * into single-value signals, and the metadata entry type.
 */
using System;
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using System.Windows.Threading;
using System.Windows;
using Gallanix.Logging;
using GALLANIX.DalleNix.ViewModel.Trinity;
using SignalManagement;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.IO;

namespace GALLANIX.DalleNix.ViewModel
{
    public class DaltavexMeasurementViewModel : Screen
    {
        IDaltavexSensor _sensor;
        DispatcherTimer _refreshTimer;
        private bool _measureRawValues = false;
        private bool _measureUserApplication = true;
        public ISignalManager SignalManager;
        private ScanListEntryRepository _repository;
        private int _ledCounter;
        private bool _ledState;

        /// <summary>
        /// A failure to create the logging directory only shows a message box. Construction goes on
        /// and the same path is still given to the signal manager. The timer is created here but
        /// only started by `StartMeasurement`.
        /// </summary>
        public DaltavexMeasurementViewModel(IDaltavexSensor sensor, ScanListEntryRepository repository)
        {
            _repository = repository;
            SignalManager = IoC.Get<ISignalManager>();
            try
            {
                if (!Directory.Exists(Properties.Settings.Default.LoggingDirectory))
                {
                    Directory.CreateDirectory(Properties.Settings.Default.LoggingDirectory);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Cannot create logging directory [" + Properties.Settings.Default.LoggingDirectory + "]: " + ex.Message);
            }

            SignalManager.LoggingDirectory = Properties.Settings.Default.LoggingDirectory;
            LoggingDirectory = Properties.Settings.Default.LoggingDirectory;
            _sensor = sensor;

            _refreshTimer = new DispatcherTimer();
            _refreshTimer.Interval = TimeSpan.FromMilliseconds(100);
            _refreshTimer.Tick += _refreshTimer_Tick;
        }

        /// <summary>
        /// The LED setter raises no change. The timer tick and `Refresh()` publish it.
        /// </summary>
        public int Prescaler { get; set; }
        public bool LedState
        {
            get => _ledState;
            set => _ledState = value;
        }
        private Screen _liveViewModel;
        public Screen LiveViewModel
        {
            get => _liveViewModel;
            set
            {
                if (Equals(value, _liveViewModel)) return;
                _liveViewModel = value;
                NotifyOfPropertyChange(() => LiveViewModel);
            }
        }

        public bool MeasureRawValues
        {
            get => _measureRawValues; set
            {
                _measureRawValues = value;
                NotifyOfPropertyChange(() => MeasureRawValues);
            }
        }
        public bool MeasureUserApplication
        {
            get => _measureUserApplication; set
            {
                _measureUserApplication = value;
                NotifyOfPropertyChange(() => MeasureUserApplication);
            }
        }

        private void CreateLiveValues()
        {
            // Duotec and Trinity are tested before DaltavexSensor, so a more specific type gets its
            // own view. If no type matches, LiveViewModel keeps its previous value.
            if (_sensor is DuotecSensor)
            {
                LiveViewModel = new DuotecLiveValuesViewModel(_sensor as DuotecSensor, _repository);
            }
            else if (_sensor is TrinitySensor)
            {
                // Only on this Trinity branch does `MeasureUserApplication` matter. When true, the
                // view is built from the sensor's `Application`, which `CanMeasureUserApplication`
                // requires to be non-null.
                if (MeasureUserApplication)
                    LiveViewModel = new DynamicLiveValueViewModel((_sensor as TrinitySensor).Application);
                else
                    LiveViewModel = new TrinityLiveValuesViewModel(_sensor as TrinitySensor, _repository);
            }
            else if (_sensor is DaltavexSensor)
            {
                LiveViewModel = new DaltavexLiveValuesViewModel(_sensor as DaltavexSensor);
            }
        }
        /// <summary>
        /// True only for a `TrinitySensor` whose `Application` is set. For any other sensor type
        /// the cast gives null and this is false.
        /// </summary>
        public bool CanMeasureUserApplication
        {
            get => (_sensor as TrinitySensor)?.Application != null;
        }
        /// <summary>
        /// Derived from `DaqRunning` through `CanStopMeasurement`. It changes on screen only when
        /// `Refresh()` runs after start or stop.
        /// </summary>
        public string MeasurementState
        {
            get
            {
                if (CanStopMeasurement) return "Running";
                else return "Stopped";
            }
        }
        /// <summary>
        /// Each 100 ms tick updates the live view if it implements `ILiveValuesViewModel`. The LED
        /// flips on every third tick, that is every 300 ms, giving a 600 ms blink period.
        /// </summary>
        private void _refreshTimer_Tick(object sender, EventArgs e)
        {
            (LiveViewModel as ILiveValuesViewModel)?.Update();
            _ledCounter++;
            if (_ledCounter % 3 == 0)
            {
                LedState = !LedState;
                NotifyOfPropertyChange(() => LedState);
            }
        }

        /// <summary>
        /// Order matters here. Acquisition is started first, so `Refresh()` sees `DaqRunning` and
        /// updates the Can guards and the state text. The live view is then created, its signals
        /// are created after it exists, and the timer starts last so `Update` never runs before
        /// `CreateSignals`.
        /// </summary>
        public void StartMeasurement()
        {
            var metaDataGenerator = new LoggingMetadataGenerator();
            metaDataGenerator.Sensor = _sensor;
            if (MeasureRawValues)
            {
                _sensor.SetupRawDataMeasurement();
                _sensor.StartDaq();
            }
            else
            {
                _sensor.SetupUserMeasurement();
                _sensor.StartUserDaq();
            }
            CreateLiveValues();
            Refresh();
            (LiveViewModel as ILiveValuesViewModel)?.CreateSignals();
            _refreshTimer.Start();
        }
        public void Activate()
        {
            _sensor.Activate();
        }
        public void Deactivate()
        {
            _sensor.Deactivate();
        }

        private ObservableCollection<SignalValueViewModel> _signals0 = new ObservableCollection<SignalValueViewModel>();
        public ObservableCollection<SignalValueViewModel> Signals0 => _signals0;

        private ObservableCollection<SignalValueViewModel> _signals1 = new ObservableCollection<SignalValueViewModel>();
        public ObservableCollection<SignalValueViewModel> Signals1 => _signals1;

        /// <summary>
        /// Pads the serial number to at least four digits. For example, serial 42 gives "SN0042".
        /// </summary>
        private string CreateSensorName()
        {
            return $"SN{_sensor.SerialNumber:0000}";
        }


        public string LoggingDirectory { get; set; }

        static ILogger Logger = Logger<DaltavexMeasurementViewModel>.Create();


        /// <summary>
        /// The timer is stopped first so no `Update` runs while acquisition stops. `StopDaq` is
        /// called whichever setup was used. `Refresh()` then publishes `LedState` false and the new
        /// Can guards.
        /// </summary>
        public void StopMeasurement()
        {
            _refreshTimer.Stop();
            LedState = false;
            _sensor.StopDaq();
            Refresh();
        }
        /// <summary>
        /// Caliburn.Micro pairs this guard with `StartMeasurement` by name to enable or disable the
        /// action. `CanStopMeasurement` is its opposite.
        /// </summary>
        public bool CanStartMeasurement
        {
            get => !_sensor.DaqRunning;
        }
        public bool CanStopMeasurement
        {
            get => _sensor.DaqRunning;
        }
    }
    public class DaltavexLiveValuesViewModel : Screen, ILiveValuesViewModel
    {
        readonly DaltavexSensor _sensor;
        private ObservableCollection<SignalValueViewModel> _signals0 = new ObservableCollection<SignalValueViewModel>();
        private ObservableCollection<SignalValueViewModel> _signals1 = new ObservableCollection<SignalValueViewModel>();
        private bool _ledState;

        public DaltavexLiveValuesViewModel(DaltavexSensor sensor)
        {
            _sensor = sensor;
        }

        /// <summary>
        /// Splits the sensor's signals at half the count, using integer division. With 7 signals,
        /// `mask` is 3, so 3 go to `Signals0` and 4 to `Signals1`. `GetSignals()` is enumerated
        /// three times, so the split relies on it returning the same sequence each time.
        /// </summary>
        public void CreateSignals()
        {
            _signals0.Clear();
            _signals1.Clear();
            var numberOfSignals = _sensor.GetSignals().ToList().Count;
            var mask = numberOfSignals / 2;
            foreach (var signal in _sensor.GetSignals().Take(mask))
            {
                _signals0.Add(new SignalValueViewModel(signal));
            }
            foreach (var signal in _sensor.GetSignals().Skip(mask))
            {
                _signals1.Add(new SignalValueViewModel(signal));
            }
        }
        public ObservableCollection<SignalValueViewModel> Signals0 => _signals0;
        public ObservableCollection<SignalValueViewModel> Signals1 => _signals1;

        /// <summary>
        /// Re-raises every property of each signal view so bound values are read again. The timer
        /// in `DaltavexMeasurementViewModel` calls this every 100 ms.
        /// </summary>
        public void Update()
        {
            foreach (var item in Signals0)
            {
                item.Refresh();
            }
            foreach (var item in Signals1)
            {
                item.Refresh();
            }
        }
    }

    public class DaltavexSensorGeneralViewModel : PropertyChangedBase, ISignalSource, IHaveMeasurementMetadata
    {
        readonly IDaltavexSensor _sensor;
        /// <summary>
        /// Starts with one "Position" entry marked as a signal with value "0". `GetSignals`
        /// therefore yields one int signal unless the list is changed.
        /// </summary>
        public List<MetadataViewModel> Metadatas { get; set; } = new List<MetadataViewModel>()
        {
            new MetadataViewModel(){ Name = "Position", IsSignal = true , Value="0" }
        };

        public DaltavexSensorGeneralViewModel(IDaltavexSensor sensor)
        {
            _sensor = sensor;
        }
        public uint SerialNumber
        {
            get => _sensor.SerialNumber;
            set => _sensor.SerialNumber = value;
        }
        public uint ProductionDate
        {
            get => _sensor.ProductionDate;
            set => _sensor.ProductionDate = value;
        }

        public string SoftwareName => (_sensor).SoftwareName;
        public string SoftwareVersion => (_sensor).SoftwareVersionString;
        /// <summary>
        /// A production date of 0 or `uint.MaxValue` is treated as unset and replaced by today's
        /// date packed as year*10000 + month*100 + day, an eight-digit yyyymmdd number. It is
        /// written to the sensor before `DownloadGeneralInfo`, so the download includes it.
        /// </summary>
        public void ButtonDownloadSerialNumber()
        {
            if (ProductionDate == 0 || ProductionDate == uint.MaxValue)
            {
                ProductionDate = (uint)DateTime.Now.Year * 10000 + (uint)DateTime.Now.Month * 100 + (uint)DateTime.Now.Day;
            }
            _sensor.DownloadGeneralInfo();
        }
        /// <summary>
        /// Each metadata entry marked `IsSignal` becomes a one-value signal named after the sensor
        /// and the entry. Integers are tested first because any integer text also parses as a
        /// float. So "0" gives `Signal&lt;int&gt;`, "1.5" gives `Signal&lt;float&gt;`, and text
        /// that parses as neither is skipped.
        /// </summary>
        public IEnumerable<ISignal> GetSignals()
        {
            var signals = new List<ISignal>();
            foreach (var metadata in Metadatas)
            {
                if (metadata.IsSignal)
                {
                    if (metadata.IsInteger)
                    {
                        var signal = new Signal<int>(_sensor.Name, metadata.Name);
                        signal.AddValue(int.Parse(metadata.Value));
                        signals.Add(signal);
                    }
                    else if (metadata.IsDecimal)
                    {
                        var signal = new Signal<float>(_sensor.Name, metadata.Name);
                        signal.AddValue(float.Parse(metadata.Value));
                        signals.Add(signal);
                    }
                }
            }
            return signals;
        }
        public string Name => "";
        /// <summary>
        /// Unlike `GetSignals`, this lists every entry, signal or not, each as "Name:\tValue".
        /// </summary>
        public IEnumerable<string> GetMetadata()
        {
            var lines = new List<string>();
            foreach (var metadata in Metadatas)
            {
                lines.Add(metadata.Name + ":\t" + metadata.Value);
            }
            return lines;
        }
    }
    /// <summary>
    /// One name/value pair of measurement metadata. Its type is not stored; it is found by parsing
    /// `Value` each time it is asked for.
    /// </summary>
    public class MetadataViewModel
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public bool IsSignal { get; set; }
        /// <summary>
        /// Parses with the current culture on every read. A null or non-numeric `Value` makes both
        /// this and `IsDecimal` false.
        /// </summary>
        public bool IsInteger
        {
            get
            {
                int value;
                return int.TryParse(Value, out value);
            }
        }
        public bool IsDecimal
        {
            get
            {
                float value;
                return float.TryParse(Value, out value);
            }
        }
    }
}
