/*
 * Turns sensor readings into a fill-level estimate and shows it beside the level controller's own
 * reading. The constructor registers this object as the QUAVILOR signal source, takes the first
 * fill-level controller and the first matching sensor, hands Evaluate to a trigger adapter
 * subscribed to that sensor, then starts measurements and the sensor. Each Evaluate reads
 * transmission and temperature values, derives gain and compensation, updates the bound properties
 * and appends to the two published signals. DesiredLevel and ControlActive pass through to the
 * level controller.
 */
using Caliburn.Micro;
using OxyPlot;
using SignalManagement;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Threading;
using Gallanix.Equipment.LevelController;
using System.Windows.Media.Imaging;

namespace GALLANIX.DalleNix.ViewModel.Visualizations
{
    public class QuavilorVisualizationViewModel : Screen, ISignalSource, IDisposable
    {
        public string Name => "QUAVILOR";

        /// <summary>
        /// Yields the same two signal instances on every enumeration, gain first, so values
        /// appended in Evaluate show up on them.
        /// </summary>
        public IEnumerable<ISignal> GetSignals()
        {
            yield return _NormalizedGainSignal;
            yield return _SensorLevelSignal;
        }

        private Model.CortecSensorSTM32 _sensor;
        DispatcherTimer _timer;
        private Dictionary<int, BitmapImage> _images = new Dictionary<int, BitmapImage>();
        private ObservableCollection<DataPoint> _data = new ObservableCollection<DataPoint>();
        private ObservableCollection<DataPoint> _highData = new ObservableCollection<DataPoint>();
        private ObservableCollection<DataPoint> _lowData = new ObservableCollection<DataPoint>();
        private double _time;
        private double TREF = 300;

        /// <summary>
        /// _maverT0 filters the Transmission_0 reading and _maver filters TGC; both instances live
        /// as long as the view model and are shared by every Evaluate call.
        /// </summary>
        MovingAverage _maverT0 = new MovingAverage(100);
        MovingAverage _maver = new MovingAverage(20);
        public int Maximum { get; set; } = 75;
        /// <summary>
        /// Added to the controller's actual level to give ReferenceLevel, and applied in both
        /// directions by DesiredLevel; with -11 a controller reading of 50 shows as 39.
        /// </summary>
        public double ReferenceOffset { get; set; } = -11;
        /// <summary>
        /// Offset and Slope map TGC linearly to SensorLevel: with these defaults a TGC of 1000
        /// gives -0.0523 * 1000 + 71 = 18.7.
        /// </summary>
        public double Offset { get; set; } = 71;
        public double Slope { get; set; } = -0.0523;
        

        SensorTriggerAdapter _sensorTrigger;

        FillLevelViewModel _levelController;

        /// <summary>
        /// These two signals are published to the signal manager under source name QUAVILOR through
        /// GetSignals.
        /// </summary>
        ISignal _NormalizedGainSignal = new Signal<double>("QUAVILOR", "NormalizedGain");
        ISignal _SensorLevelSignal = new Signal<double>("QUAVILOR", "SensorLevel");

        ShellViewModel _shell;
        public QuavilorVisualizationViewModel(ShellViewModel shellViewModel)
        {
            _shell = shellViewModel;
            // Registered before AutoCreateMeasurements below, whose list includes QUAVILOR, this
            // source's Name, so the source is already known to the signal manager when those
            // measurements are created.
            IoC.Get<ISignalManager>().RegisterSignalSource(this);
            // First throws InvalidOperationException when the shell holds no FillLevelViewModel,
            // so the level controller has to exist before this view model is built.
            _levelController = _shell.DeviceViewModels.OfType<FillLevelViewModel>().First();

            // Also uses First, so at least one CortecSensorSTM32 must already be registered as a
            // signal source or construction fails.
            _sensor = IoC.Get<ISignalManager>().SignalSources.OfType<Model.CortecSensorSTM32>().First();
            _sensorTrigger = new SensorTriggerAdapter();
            
            // The action is assigned before Subscribe so it is in place by the time the sensor
            // holds the adapter.
            _sensorTrigger.TriggerAction = Evaluate;
            _sensor.Subscribe(_sensorTrigger);

            _shell.AutoCreateMeasurements(new List<string> { "QUAVILOR", "LevelController1"});
            _shell.StartAllMeasurements();

            // The sensor starts last, after the trigger wiring and the measurements are set up.
            _sensor.StartMeasurement();

            _timer = new System.Windows.Threading.DispatcherTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(200);
            _timer.Tick += _timer_Tick;
            _timer.Start();

        }

        /// <summary>
        /// Keeps no local state: reads and writes go straight to the level controller, and no
        /// change notification is raised here.
        /// </summary>
        public bool ControlActive
        {
            get
            {
                return _levelController.ControlActive;
            }

            set
            {
                _levelController.ControlActive = value;
            }
        }
        public int Minimum { get; set; }

        string _sensorResult;
        /// <summary>
        /// Evaluate fills this from AlternativeLevel or SensorLevel depending on the sign of TGC;
        /// an equal string raises no notification.
        /// </summary>
        public string SensorResult
        {
            get
            {
                return _sensorResult;
            }

            set
            {
                if (value == _sensorResult)
                {
                    return;
                }

                _sensorResult = value;
                NotifyOfPropertyChange(nameof(SensorResult));
            }
        }

        private double _tempComp;
        public double TTC
        {
            get
            {
                return _tempComp;
            }

            set
            {
                if (value.Equals(_tempComp))
                {
                    return;
                }

                _tempComp = value;
                NotifyOfPropertyChange(nameof(TTC));
            }
        }

        private double _gainComp;
        public double TGC
        {
            get
            {
                return _gainComp;
            }

            set
            {
                if (value.Equals(_gainComp))
                {
                    return;
                }

                _gainComp = value;
                NotifyOfPropertyChange(nameof(TGC));
            }
        }


        private double _alternativeLevel;
        public double AlternativeLevel
        {
            get
            {
                return _alternativeLevel;
            }

            set
            {
                if (value.Equals(_alternativeLevel))
                {
                    return;
                }

                _alternativeLevel = value;
                NotifyOfPropertyChange(nameof(AlternativeLevel));
            }
        }

        string _referenceResult;
        public string ReferenceResult
        {
            get
            {
                return _referenceResult;
            }

            set
            {
                if (value == _referenceResult)
                {
                    return;
                }

                _referenceResult = value;
                NotifyOfPropertyChange(nameof(ReferenceResult));
            }
        }

        private void Evaluate()
        {
            // Every lookup uses First, so a missing signal name throws InvalidOperationException;
            // only Transmission_0 passes through a filter before use.
            Transmission0 = _maverT0.Filter((int)_sensor.GetSignals().First(s => s.Name == "Transmission_0").GetValue());
            Transmission1 = (int)_sensor.GetSignals().First(s => s.Name == "Transmission_1").GetValue();
            int T = (int)_sensor.GetSignals().First(s => s.Name == "Temperature").GetValue();
            double b = -700;
            double x1 = 0.45;
            double p3 = 1000;
            double tk = -0.75;
            // A filtered Transmission0 of zero would divide by zero, so the gain falls back to 1;
            // otherwise gain = -700 / T0 + 0.45, e.g. T0 = 1400 gives -0.5 + 0.45 = -0.05.
            if (Transmission0 != 0)
            {
                NormalizedGain = b / (double)Transmission0 + x1;
            }
            else
            {
                NormalizedGain = 1;
            }
            // Temperature compensation around 300: Transmission1 = 500 at T = 320 gives 500 +
            // (-0.75 * 20) = 485.
            TTC = Transmission1 + (tk * (T - 300));
            // Continuing the example, 485 * -0.05 + 1000 = 975.75 goes into _maver, and its output
            // becomes TGC.
            TGC = _maver.Filter(TTC * NormalizedGain + p3);

            // The cubic is evaluated in decimal on t = TGC - 322; the double-to-decimal cast
            // throws OverflowException when TGC is NaN, infinite or outside the decimal range.
            decimal t = (decimal)(TGC - 322) * 1M;
            decimal P = -0.00000009043795635703212m * t * t * t + 0.00000002519371057708723m * t * t + -0.042659943517694m * t + 53.790763283648836m;
            AlternativeLevel = (double)P;

            SensorLevel = Slope * TGC + Offset;
            // double.Parse uses the current culture and throws on text that is not a number, so
            // ActualFillLevel must hold a parseable value each time Evaluate runs.
            ReferenceLevel = double.Parse(_levelController.ActualFillLevel) + ReferenceOffset;

            // A TGC at or above zero selects the polynomial result and one below zero selects the
            // linear one; both are shown with one decimal place.
            if (TGC >= 0)
            {
                SensorResult = $"{AlternativeLevel:F1}";                
            }
            else
            {
                SensorResult = $"{SensorLevel:F1}";
            }
            ReferenceResult = $"{ReferenceLevel:F1}";
            // Values are appended on every call even when unchanged; only the property setters
            // above skip equal values.
            _NormalizedGainSignal.AddValue(NormalizedGain);
            _SensorLevelSignal.AddValue(SensorLevel);
        }

        private double _transmission0;
        public double Transmission0
        {
            get
            {
                return _transmission0;
            }

            set
            {
                if (value == _transmission0)
                {
                    return;
                }

                _transmission0 = value;
                NotifyOfPropertyChange(nameof(Transmission0));
            }
        }


        private double _transmission1;
        public double Transmission1
        {
            get
            {
                return _transmission1;
            }

            set
            {
                if (value == _transmission1)
                {
                    return;
                }

                _transmission1 = value;
                NotifyOfPropertyChange(nameof(Transmission1));
            }
        }

        private double _normalizedGain;
        public double NormalizedGain
        {
            get
            {
                return _normalizedGain;
            }

            set
            {
                if (value.Equals(_normalizedGain))
                {
                    return;
                }

                _normalizedGain = value;
                NotifyOfPropertyChange(nameof(NormalizedGain));
            }
        }

        /// <summary>
        /// Works in the reference frame: setting 40 with ReferenceOffset -11 writes 51 to the
        /// controller, and reading then returns 51 + (-11) = 40. No notification is raised here.
        /// </summary>
        public double DesiredLevel
        {
            get
            {
                return _levelController.DesiredFillLevel + ReferenceOffset;
            }

            set
            {
                _levelController.DesiredFillLevel = value - ReferenceOffset;
            }
        }

        private double _referenceLevel;
        public double ReferenceLevel
        {
            get
            {
                return _referenceLevel;
            }

            set
            {
                if (value == _referenceLevel)
                {
                    return;
                }

                _referenceLevel = value;
                NotifyOfPropertyChange(nameof(ReferenceLevel));
            }
        }

        private double _sensorLevel;
        public double SensorLevel
        {
            get
            {
                return _sensorLevel;
            }

            set
            {
                if (value == _sensorLevel)
                {
                    return;
                }

                _sensorLevel = value;
                NotifyOfPropertyChange(nameof(SensorLevel));
            }
        }


        private void _timer_Tick(object sender, EventArgs e)
        {            
        }

        /// <summary>
        /// Stops the sensor measurement that the constructor started.
        /// </summary>
        public void Dispose()
        {
            _sensor.StopMeasurement();
        }
    }
}
