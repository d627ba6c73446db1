/*
 * Watches two cartridge drawers through one optical sensor and shows their fill state, an optional
 * scale weight and raw or temperature-corrected channel values. The constructor loads
 * TwinDosConfiguration, registers the TWINDOS signal source, loads one picture per pair of drawer
 * states, opens the scale only when a port is set, wires Evaluate to the sensor through a trigger
 * adapter and maps channel names to sensor signals. Each Evaluate publishes four corrected
 * channels and steps both drawer state machines, and a 100 ms timer scrolls the weight plot and
 * refreshes the displayed values.
 */
using Caliburn.Micro;
using Gallanix.Equipment.KernUndSohn;
using MaterialDesignThemes.Wpf;
using OxyPlot;
using SignalManagement;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace GALLANIX.DalleNix.ViewModel.Visualizations
{
    public class TwinDosVisualizationViewModel : Screen, ISignalSource, IDisposable
    {

        public string Name => "TWINDOS";

        /// <summary>
        /// Yields the four calibrated signals in a fixed order; Evaluate appends to these same
        /// instances.
        /// </summary>
        public IEnumerable<ISignal> GetSignals()
        {
            yield return _T0Signal;
            yield return _T1Signal;
            yield return _T12Signal;
            yield return _T13Signal;
        }

        private PCB3500 _scale;
        private Model.CortecSensorSTM32 _sensor;
        DispatcherTimer _timer;
        private Dictionary<int, BitmapImage> _images = new Dictionary<int, BitmapImage>();
        private ObservableCollection<DataPoint> _data = new ObservableCollection<DataPoint>();
        private ObservableCollection<DataPoint> _highData = new ObservableCollection<DataPoint>();
        private ObservableCollection<DataPoint> _lowData = new ObservableCollection<DataPoint>();
        private double _time;
        /// <summary>
        /// Reference temperature for VC: the correction is zero when the Temperature signal reads
        /// 300.
        /// </summary>
        private double TREF = 300;

        private TwinDosConfiguration _configuration;
        SensorTriggerAdapter _sensorTrigger;


        private ISignal _T0Signal = new Signal<double>("TWINDOS", "T0CAL");
        private ISignal _T1Signal = new Signal<double>("TWINDOS", "T1CAL");
        private ISignal _T12Signal = new Signal<double>("TWINDOS", "T12CAL");
        private ISignal _T13Signal = new Signal<double>("TWINDOS", "T13CAL");

        /// <summary>
        /// Maps T0 to T13 onto Transmission_0 to Transmission_13 and T onto Temperature; filled
        /// once in the constructor.
        /// </summary>
        private Dictionary<string, Signal<int>> _signals = new Dictionary<string, Signal<int>>();
        /// <summary>
        /// Holds coefficients for T0, T1, T12 and T13 only, so VC works just for those four names.
        /// </summary>
        private Dictionary<string, double> _tks = new Dictionary<string, double>();

        ShellViewModel _shell;
        public TwinDosVisualizationViewModel(ShellViewModel shellViewModel)
        {

            _shell = shellViewModel;
            // The loaded object is cast directly, so the file has to produce a
            // TwinDosConfiguration or the cast fails.
            _configuration = (TwinDosConfiguration)IoC.Get<Model.ConfigurationManager>().LoadConfiguration($"{Properties.Settings.Default.ConfigurationDirectory}\\TwinDosConfiguration.xml");

            IoC.Get<ISignalManager>().RegisterSignalSource(this);
            // Keys are Drawer1 value * 10 + Drawer2 value, matching StateImage: the tens digit
            // picks the S1 part of the file name and the units digit the S2 part. Paths are built
            // from the current working directory.
            _images.Add(0, new BitmapImage(new Uri($"{Directory.GetCurrentDirectory()}\\Visu\\Resources\\S1_OHNE___S2_OHNE.PNG")));
            _images.Add(1, new BitmapImage(new Uri($"{Directory.GetCurrentDirectory()}\\Visu\\Resources\\S1_OHNE___S2_LEER.PNG")));
            _images.Add(2, new BitmapImage(new Uri($"{Directory.GetCurrentDirectory()}\\Visu\\Resources\\S1_OHNE___S2_HALB.PNG")));
            _images.Add(3, new BitmapImage(new Uri($"{Directory.GetCurrentDirectory()}\\Visu\\Resources\\S1_OHNE___S2_VOLL.PNG")));
            _images.Add(10, new BitmapImage(new Uri($"{Directory.GetCurrentDirectory()}\\Visu\\Resources\\S1_LEER___S2_OHNE.PNG")));
            _images.Add(11, new BitmapImage(new Uri($"{Directory.GetCurrentDirectory()}\\Visu\\Resources\\S1_LEER___S2_LEER.PNG")));
            _images.Add(12, new BitmapImage(new Uri($"{Directory.GetCurrentDirectory()}\\Visu\\Resources\\S1_LEER___S2_HALB.PNG")));
            _images.Add(13, new BitmapImage(new Uri($"{Directory.GetCurrentDirectory()}\\Visu\\Resources\\S1_LEER___S2_VOLL.PNG")));
            _images.Add(20, new BitmapImage(new Uri($"{Directory.GetCurrentDirectory()}\\Visu\\Resources\\S1_HALB___S2_OHNE.PNG")));
            _images.Add(21, new BitmapImage(new Uri($"{Directory.GetCurrentDirectory()}\\Visu\\Resources\\S1_HALB___S2_LEER.PNG")));
            _images.Add(22, new BitmapImage(new Uri($"{Directory.GetCurrentDirectory()}\\Visu\\Resources\\S1_HALB___S2_HALB.PNG")));
            _images.Add(23, new BitmapImage(new Uri($"{Directory.GetCurrentDirectory()}\\Visu\\Resources\\S1_HALB___S2_VOLL.PNG")));
            _images.Add(30, new BitmapImage(new Uri($"{Directory.GetCurrentDirectory()}\\Visu\\Resources\\S1_VOLL___S2_OHNE.PNG")));
            _images.Add(31, new BitmapImage(new Uri($"{Directory.GetCurrentDirectory()}\\Visu\\Resources\\S1_VOLL___S2_LEER.PNG")));
            _images.Add(32, new BitmapImage(new Uri($"{Directory.GetCurrentDirectory()}\\Visu\\Resources\\S1_VOLL___S2_HALB.PNG")));
            _images.Add(33, new BitmapImage(new Uri($"{Directory.GetCurrentDirectory()}\\Visu\\Resources\\S1_VOLL___S2_VOLL.PNG")));

            // Without a scale port _scale stays null, and Weight and the plot fall back to "-" and
            // 0.
            if (!string.IsNullOrEmpty(_configuration.ScaleComPort))
            {
                _scale = new PCB3500();

                _scale.Init(_configuration.ScaleComPort);
            }

            // The sensor comes from the shell's factory for the configured port, not from the
            // signal manager.
            _sensor = _shell.CortecFactory(_configuration.Sensor1ComPort);
            _sensorTrigger = new SensorTriggerAdapter();
            _sensorTrigger.TriggerAction = Evaluate;
            _sensor.Subscribe(_sensorTrigger);

            _shell.AutoCreateMeasurements(new List<string> { "DE6K05A", "TWINDOS" });
            _shell.StartAllMeasurements();

            for (int i = 0; i < 14; i++)
            {
                // Fourteen transmission channels plus Temperature give 15 entries; First throws
                // when a name is missing, and the as-cast leaves null when a signal is not a
                // Signal<int>, which fails later when its Value is read.
                _signals.Add($"T{i}", _sensor.GetSignals().First(s => s.Name == $"Transmission_{i}") as Signal<int>);
            }

            _signals.Add($"T", _sensor.GetSignals().First(s => s.Name == $"Temperature") as Signal<int>);


            _tks.Add("T0", _configuration.TkT0);
            _tks.Add("T1", _configuration.TkT1);
            _tks.Add("T12", _configuration.TkT12);
            _tks.Add("T13", _configuration.TkT13);

            _sensor.StartMeasurement();
            // Pre-fills 100 points at x = 0 to 99 so the plot starts at full width; _time ends at
            // 100 and the timer continues from there.
            for (int i = 0; i < 100; i++)
            {
                Data.Add(new DataPoint(_time, 0));
                HighThreshold.Add(new DataPoint(_time, 400));
                LowThreshold.Add(new DataPoint(_time, 50));
                _time++;
            }

            // A DispatcherTimer ticks on the dispatcher of the thread that created it, so the
            // bound collections are changed on that thread.
            _timer = new System.Windows.Threading.DispatcherTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(100);
            _timer.Tick += _timer_Tick;
            _timer.Start();
        }

        public double T => _signals["T"].Value;

        /// <summary>
        /// V flips the sign of the raw value, e.g. -250 becomes 250; VC adds (T - 300) *
        /// coefficient, so with T = 310 and 0.05 it gives 250 + 0.5 = 250.5.
        /// </summary>
        public double V(string name) => _signals[name].Value * -1;
        public double VC(string name) => (_signals[name].Value * -1) + ((T - TREF) * _tks[name]);
        /// <summary>
        /// Keys containing C are read as corrected: "T0C" has every C removed, calls VC("T0") and
        /// returns "T0C", a tab and the value with one decimal. Other keys, e.g. "T5", return V
        /// unformatted. A corrected key outside T0, T1, T12 and T13 has no coefficient and throws
        /// KeyNotFoundException.
        /// </summary>
        public string this[string key]
        {
            get
            {
                if (key.Contains("C"))
                {
                    return $"{key}\t{VC(key.Replace("C", "")):F1}";
                }
                else
                {
                    return $"{key}\t{V(key)}";
                }
            }
        }

        void Evaluate()
        {
            // All four corrected values are published before the drawer states are updated from
            // the same channels; each VC call reads the signal value at that moment.
            _T0Signal.AddValue(VC("T0"));
            _T1Signal.AddValue(VC("T1"));
            _T12Signal.AddValue(VC("T12"));
            _T13Signal.AddValue(VC("T13"));
            Evaluate1();
            Evaluate2();
        }

        void Evaluate1()
        {
            // While in NA the call only moves to Empty and returns, so threshold checks begin with
            // the next reading.
            switch (Drawer1State)
            {
                case DrawerState.NA:
                    {
                        Drawer1State = DrawerState.Empty;
                        return;
                    }
            }
            // The hysteresis bands hold the state near a threshold: with EmptyThreshold 100 and
            // EmptyHysteresis 10, Empty is left only above 110 and re-entered only below 90. On
            // leaving Empty, T0 is compared with the full threshold without hysteresis to choose
            // Full or HalfFull.
            if (Drawer1State == DrawerState.Empty)
            {
                if (VC("T12") > _configuration.Drawer1EmptyThreshold + _configuration.Drawer1EmptyHysteresis)
                {
                    if (VC("T0") > _configuration.Drawer1FullThreshold)
                    {
                        Drawer1State = DrawerState.Full;
                    }
                    else
                    {
                        Drawer1State = DrawerState.HalfFull;
                    }
                }
            }
            else if (Drawer1State == DrawerState.HalfFull)
            {
                // The empty check comes before the full check, so once T12 falls below the band
                // the drawer goes to Empty whatever T0 reads.
                if (VC("T12") < _configuration.Drawer1EmptyThreshold - _configuration.Drawer1EmptyHysteresis)
                {
                    Drawer1State = DrawerState.Empty;
                }
                else if (VC("T0") > _configuration.Drawer1FullThreshold + _configuration.Drawer1FullHysteresis)
                {
                    Drawer1State = DrawerState.Full;
                }
            }
            else if (Drawer1State == DrawerState.Full)
            {
                // From Full the drawer drops to HalfFull only when T0 falls below the full
                // threshold minus its hysteresis.
                if (VC("T12") < _configuration.Drawer1EmptyThreshold - _configuration.Drawer1EmptyHysteresis)
                {
                    Drawer1State = DrawerState.Empty;
                }
                else if (VC("T0") < _configuration.Drawer1FullThreshold - _configuration.Drawer1FullHysteresis)
                {
                    Drawer1State = DrawerState.HalfFull;
                }
            }
        }

        /// <summary>
        /// Runs the same state machine as Evaluate1 for drawer 2, using T13 in place of T12, T1 in
        /// place of T0 and the Drawer2 thresholds.
        /// </summary>
        void Evaluate2()
        {
            switch (Drawer2State)
            {
                case DrawerState.NA:
                    {
                        Drawer2State = DrawerState.Empty;
                        return;
                    }
            }
            if (Drawer2State == DrawerState.Empty)
            {
                if (VC("T13") > _configuration.Drawer2EmptyThreshold + _configuration.Drawer2EmptyHysteresis)
                {
                    if (VC("T1") > _configuration.Drawer2FullThreshold)
                    {
                        Drawer2State = DrawerState.Full;
                    }
                    else
                    {
                        Drawer2State = DrawerState.HalfFull;
                    }
                }
            }
            else if (Drawer2State == DrawerState.HalfFull)
            {
                if (VC("T13") < _configuration.Drawer2EmptyThreshold - _configuration.Drawer2EmptyHysteresis)
                {
                    Drawer2State = DrawerState.Empty;
                }
                else if (VC("T1") > _configuration.Drawer2FullThreshold + _configuration.Drawer2FullHysteresis)
                {
                    Drawer2State = DrawerState.Full;
                }
            }
            else if (Drawer2State == DrawerState.Full)
            {
                if (VC("T13") < _configuration.Drawer2EmptyThreshold - _configuration.Drawer2EmptyHysteresis)
                {
                    Drawer2State = DrawerState.Empty;
                }
                else if (VC("T1") < _configuration.Drawer2FullThreshold - _configuration.Drawer2FullHysteresis)
                {
                    Drawer2State = DrawerState.HalfFull;
                }
            }
        }

        /// <summary>
        /// Hidden rather than Collapsed, so the value area keeps its layout space when ShowValues
        /// is off.
        /// </summary>
        public Visibility TestMode
        {
            get
            {
                if (_configuration.ShowValues)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Hidden;
                }
            }
        }


        private void _timer_Tick(object sender, EventArgs e)
        {
            // While live view runs, the oldest point is dropped once Data holds more than 100, so
            // the plot settles at 101 points: 100 after the pre-fill, 101 after the first tick,
            // then one removed and one added per tick. The three collections shift together and
            // stay the same length.
            if (_updateLiveView)
            {
                if (Data.Count > 100)
                {
                    Data.RemoveAt(0);
                    LowThreshold.RemoveAt(0);
                    HighThreshold.RemoveAt(0);
                }
                if (_scale != null)
                {
                    Data.Add(new DataPoint(_time++, _scale.Weight));
                }
                else
                {
                    Data.Add(new DataPoint(_time++, 0));
                }

                LowThreshold.Add(new DataPoint(_time, 25));
                HighThreshold.Add(new DataPoint(_time, 400));
            }
            // "Item[]" makes WPF re-read every indexer binding; these three notifications run even
            // while the plot is paused, so the values keep updating.
            NotifyOfPropertyChange("Item[]");
            NotifyOfPropertyChange(nameof(Weight));
            NotifyOfPropertyChange(nameof(T));
        }
        bool _updateLiveView = true;
        /// <summary>
        /// Pauses or resumes only the plot scrolling; IconKind shows play while paused and pause
        /// while running.
        /// </summary>
        public void ToggleLiveView()
        {
            _updateLiveView = !_updateLiveView;
            NotifyOfPropertyChange(nameof(IconKind));
        }

        public PackIconKind IconKind => _updateLiveView ? PackIconKind.PauseCircleOutline : PackIconKind.PlayCircleOutline;

        public string Weight
        {
            get
            {
                if (_scale != null)
                {
                    return $"{_scale.Weight} g";
                }
                else
                {
                    return "-";
                }
            }
        }

        public ObservableCollection<DataPoint> Data => _data;
        public ObservableCollection<DataPoint> HighThreshold => _highData;
        public ObservableCollection<DataPoint> LowThreshold => _lowData;

        private DrawerState _drawer1State;
        /// <summary>
        /// The text and picture are derived from the state, so they are notified with it; an equal
        /// value raises nothing.
        /// </summary>
        public DrawerState Drawer1State
        {
            get
            {
                return _drawer1State;
            }

            set
            {
                if (value == _drawer1State)
                {
                    return;
                }

                _drawer1State = value;
                NotifyOfPropertyChange(nameof(Drawer1State));
                NotifyOfPropertyChange(nameof(Drawer1Text));
                NotifyOfPropertyChange(nameof(StateImage));
            }
        }

        private DrawerState _drawer2State;
        public DrawerState Drawer2State
        {
            get
            {
                return _drawer2State;
            }

            set
            {
                if (value == _drawer2State)
                {
                    return;
                }

                _drawer2State = value;
                NotifyOfPropertyChange(nameof(Drawer2State));
                NotifyOfPropertyChange(nameof(Drawer2Text));
                NotifyOfPropertyChange(nameof(StateImage));
            }
        }

        /// <summary>
        /// E.g. states 2 and 1 give key 21; only keys 0 to 3, 10 to 13, 20 to 23 and 30 to 33
        /// exist, so each DrawerState must cast to 0 to 3 or the lookup throws
        /// KeyNotFoundException.
        /// </summary>
        public BitmapImage StateImage => _images[(int)Drawer1State * 10 + (int)Drawer2State];

        /// <summary>
        /// Full and any state not listed share the last text.
        /// </summary>
        public string Drawer1Text
        {
            get
            {
                switch (Drawer1State)
                {
                    case DrawerState.NA:
                        return "Keine Kartusche";
                    case DrawerState.Empty:
                        return "Leere Kartusche";
                    case DrawerState.HalfFull:
                        return "Fast leere Kartusche";
                    case DrawerState.Full:
                    default:
                        return "Volle Kartusche";
                }
            }
        }

        public string Drawer2Text
        {
            get
            {
                switch (Drawer2State)
                {
                    case DrawerState.NA:
                        return "Keine Kartusche";
                    case DrawerState.Empty:
                        return "Leere Kartusche";
                    case DrawerState.HalfFull:
                        return "Fast leere Kartusche";
                    case DrawerState.Full:
                    default:
                        return "Volle Kartusche";
                }
            }
        }

        /// <summary>
        /// Stops and unhooks the timer before stopping the sensor; the scale is disposed only when
        /// it was created.
        /// </summary>
        public void Dispose()
        {
            _timer.Stop();
            _timer.Tick -= _timer_Tick;
            _sensor.StopMeasurement();
            _scale?.Dispose();
        }
    }

    /// <summary>
    /// Settings read from TwinDosConfiguration.xml; the drawer thresholds are compared with the
    /// temperature-corrected values from VC.
    /// </summary>
    public class TwinDosConfiguration
    {
        public string ScaleComPort { get; set; }
        public string Sensor1ComPort { get; set; }
        public string Sensor2ComPort { get; set; }
        public bool ShowValues { get; set; }

        public double Drawer1FullThreshold { get; set; }
        public double Drawer1FullHysteresis { get; set; }
        public double Drawer1EmptyThreshold { get; set; }
        public double Drawer1EmptyHysteresis { get; set; }
        public double Drawer2FullThreshold { get; set; }
        public double Drawer2FullHysteresis { get; set; }
        public double Drawer2EmptyThreshold { get; set; }
        public double Drawer2EmptyHysteresis { get; set; }

        /// <summary>
        /// These are the starting values of a new instance and become the per-channel coefficients
        /// in _tks.
        /// </summary>
        public double TkT0 { get; set; } = 0.05;
        public double TkT1 { get; set; } = 0.05;
        public double TkT12 { get; set; } = 0.01;
        public double TkT13 { get; set; } = 0.01;

    }
}
