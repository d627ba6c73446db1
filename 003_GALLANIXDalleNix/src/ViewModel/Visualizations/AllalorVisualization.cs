/*
 * Loads AllalorConfiguration.xml, opens the configured serial port at 115200 baud, builds an XCP
 * protocol over it and starts the sensor's raw-data acquisition. Each acquisition trigger calls
 * EvaluateValues through DaltavexSwitchTriggerAdapter. EvaluateValues turns four named raw signals
 * into a difference value _d0 and its per-call change _d1, then runs a four-state edge detector
 * that sets _open, FailCode and the OpenFillBackground brush. Separately, a 100 ms DispatcherTimer
 * appends five configured signals to rolling OxyPlot series and raises the FailCode change.
 * Without a configured port, or after a failed start, the sensor stays null and the timer plots
 * nothing.
 */
using GALLANIX.DalleNix.Model;
using Gallanix.Equipment.LevelController;
using SignalManagement;
using System;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using xcp = Gallanix.Framework.Xcp;

namespace GALLANIX.DalleNix.ViewModel.Visualizations
{
    /// <summary>
    /// Settings read from AllalorConfiguration.xml. The five signal names select what the 100 ms
    /// timer plots. The two durations bound the touch detector and are counted in EvaluateValues
    /// calls, not milliseconds.
    /// </summary>
    public class AllalorConfiguration
    {
        public string SensorComPort { get; set; }
        public string Signal1Name { get; set; }
        public string Signal2Name { get; set; }
        public string Signal3Name { get; set; }
        public string Signal4Name { get; set; }
        public string Signal5Name { get; set; }
        public int MaxWishDuration { get; set; }
        public int MinWishDuration { get; set; }
    }

    /// <summary>
    /// Bridges the sensor's ITriggerSink callback to a delegate; Trigger does nothing while
    /// SensorTriggerAction is null.
    /// </summary>
    public class DaltavexSwitchTriggerAdapter : ITriggerSink
    {
        public Action SensorTriggerAction { get; set; }
        public void Trigger()
        {
            SensorTriggerAction?.Invoke();
        }
    }

    public class AllalorVisualizationViewModel : Caliburn.Micro.Screen
    {
        private ShellViewModel _shell;
        private TrinitySensor _daltavexSwitch;
        private DispatcherTimer _timer;

        /// <summary>
        /// Filled once in the constructor; the detector reads MinWishDuration and MaxWishDuration
        /// from it on every call. The cast sits outside the try, so a loader result of another type
        /// ends construction with an InvalidCastException.
        /// </summary>
        public AllalorConfiguration _configuration = null;

        DaltavexSwitchTriggerAdapter _switchTriggerAdapter;

        bool _open = false;
        /// <summary>
        /// X coordinate shared by all five series; the prefill leaves it at 100 and each tick
        /// advances it by one.
        /// </summary>
        double _time = 0;

        ObservableCollection<OxyPlot.DataPoint> _signal1 = new ObservableCollection<OxyPlot.DataPoint>();
        ObservableCollection<OxyPlot.DataPoint> _signal2 = new ObservableCollection<OxyPlot.DataPoint>();
        ObservableCollection<OxyPlot.DataPoint> _signal3 = new ObservableCollection<OxyPlot.DataPoint>();
        ObservableCollection<OxyPlot.DataPoint> _signal4 = new ObservableCollection<OxyPlot.DataPoint>();
        ObservableCollection<OxyPlot.DataPoint> _signal5 = new ObservableCollection<OxyPlot.DataPoint>();


        /// <summary>
        /// _d0 is the current difference value, _d0_tm1 the value from the previous EvaluateValues
        /// call and _d1 their difference, so edges are judged per sample.
        /// </summary>
        double _d0;
        double _d0_tm1;
        double _d1;
        /// <summary>
        /// Detector state: 0 idle, 1 falling edge seen, 2 falling edge ended and end of rise
        /// awaited, 3 open. Starts at 0.
        /// </summary>
        int _state;
        /// <summary>
        /// Counts EvaluateValues calls spent in states 1 and 2; state 0 zeroes it on every call.
        /// </summary>
        int _openingWishDuration;
        double _d0MaxValue;
        /// <summary>
        /// Baseline captured in state 0 from the previous sample; state 2 accepts the end of the
        /// rise only within a band around it.
        /// </summary>
        double _d0FallingStartValue;
        double _d0MinValue;
        double _d0RisingEndValue;
        int _t1Duration;
        /// <summary>
        /// Remaining calls of the open state; set to 10 on entry to state 3.
        /// </summary>
        int _openCounter;


        public AllalorVisualizationViewModel(ShellViewModel shellViewModel)
        {
            _shell = shellViewModel;

            // Load configuration
            _configuration =
                (AllalorConfiguration)Caliburn.Micro.IoC
                    .Get<ConfigurationManager>()
                    .LoadConfiguration($"{Properties.Settings.Default.ConfigurationDirectory}\\AllalorConfiguration.xml");

            // Prefills each series with 100 points at x = 0 to 99 and y = 10, so the plot starts
            // with a full window; _time ends at 100.
            for (int i = 0; i < 100; i++)
            {
                _signal1.Add(new OxyPlot.DataPoint(_time, 10.0));
                _signal2.Add(new OxyPlot.DataPoint(_time, 10.0));
                _signal3.Add(new OxyPlot.DataPoint(_time, 10.0));
                _signal4.Add(new OxyPlot.DataPoint(_time, 10.0));
                _signal5.Add(new OxyPlot.DataPoint(_time, 10.0));
                _time += 1.0;
            }

            // Create an initialize the Daltavex sensors
            try
            {
                // An empty port name skips the sensor; the timer still starts, but each tick
                // returns at once.
                if (!string.IsNullOrEmpty(_configuration.SensorComPort))
                {
                    var port = new SerialPort(_configuration.SensorComPort, 115200);
                    port.Open();
                    var protocol = new xcp.Protocol.XcpProtocol(new xcp.Transport.Rs232XTransport(port));
                    protocol.Start();
                    // If the factory result is not a TrinitySensor, the cast gives null and Init
                    // throws, which the catch reports like any other start failure.
                    _daltavexSwitch = DaltavexSensorFactory.Create(protocol) as TrinitySensor;
                    _daltavexSwitch.Init();

                    // Subscribe to DAQ event
                    _switchTriggerAdapter = new DaltavexSwitchTriggerAdapter()
                    {
                        SensorTriggerAction = EvaluateValues
                    };
                    // The adapter is subscribed before the DAQ is configured and started, so it is
                    // in place before the first trigger reaches EvaluateValues.
                    _daltavexSwitch.Subscribe(_switchTriggerAdapter);

                    _daltavexSwitch.ConfigureDaq(1, 1);   // PreScaler = 1
                    _daltavexSwitch.SetupRawDataMeasurement();
                    _daltavexSwitch.StartDaq();
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Daltavex sensor initialisation failed:\n{ex.Message}");
                // A null sensor makes every timer tick return early.
                _daltavexSwitch = null;
            }

            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(100);
            _timer.Tick += _timer_Tick;
            // DispatcherTimer raises Tick on the dispatcher of the creating thread, so the series
            // are changed there and not on the trigger path.
            _timer.Start();
        }

        /// <summary>
        /// Runs on every acquisition trigger. First throws if a signal name is missing, and a
        /// signal that is not Signal&lt;ushort&gt; makes the as-cast null, so .Value throws.
        /// </summary>
        private void EvaluateValues()
        {
            // Read measured values
            double r1 = (_daltavexSwitch.GetSignals().First(s => s.Name == "Adc_9") as Signal<ushort>).Value;
            double r1_steps = (_daltavexSwitch.GetSignals().First(s => s.Name == "Steps_9") as Signal<ushort>).Value;
            double r3 = (_daltavexSwitch.GetSignals().First(s => s.Name == "Adc_5") as Signal<ushort>).Value;
            double r3_steps = (_daltavexSwitch.GetSignals().First(s => s.Name == "Steps_5") as Signal<ushort>).Value;

            // Scaled difference of two ratios, each raw value over its step count; a zero step
            // count gives an infinite or NaN result.
            _d0 = 26.85546875 * ((r1 / r1_steps) - (r3 / r3_steps));
            // Negative _d1 means _d0 fell since the previous call, positive means it rose.
            _d1 = _d0 - _d0_tm1;

            // Idle: clears the counters and takes the previous sample as the falling-start
            // baseline, so the baseline is the level just before the drop that moves to state 1.
            if (_state == 0)
            {
                _openingWishDuration = 0;
                _d0MaxValue = 5000;     // Arbitraly value, should be higher than any expected _d0 to avoid touch detection when startup.
                _d0FallingStartValue = _d0_tm1;
                _d0MinValue = _d0;
                _d0RisingEndValue = 0.0;

                // A drop of 12 or more within one call starts a touch.
                if (_d1 <= -12)
                {
                    _state = 1;   // Opening falling edge detected
                }
            }
            else if (_state == 1)
            {
                _openingWishDuration++;   // Increment count

                // Tracks the lowest _d0 reached while falling or flat.
                if (_d1 <= 0)
                {
                    if (_d0 < _d0MinValue)
                    {
                        _d0MinValue = _d0;
                    }
                }

                // Look for end of falling edge
                if (_d1 > 8)
                {
                    if (_openingWishDuration < _configuration.MinWishDuration)
                    {
                        _state = 0;   // Reset
                    }
                    if (_d1 >= 12)
                    {
                        _t1Duration = _openingWishDuration;   // T1
                        if (_openingWishDuration > _configuration.MinWishDuration)
                        {
                            _state = 2;   // Falling edge ended
                        }
                        else
                        {
                            _state = 0;   // Reset
                            FailCode = "Touch too short";
                        }
                    }
                }

                // Evaluate the falling edge durration duration
                if (_openingWishDuration > _configuration.MaxWishDuration)
                {
                    _state = 0;   // Reset
                    FailCode = "Touch too long";
                }
            }
            else if (_state == 2)
            {
                // The count keeps running from the falling phase, so the MaxWishDuration + 4 limit
                // covers fall and rise together.
                _openingWishDuration++;   // Increment count

                // Look for end of raising edge
                if (_d1 <= 0)
                {
                    _d0RisingEndValue = _d0;

                    // Example with a baseline of 1000: an end value above 989 and below 1038
                    // opens, while 989 or less, or 1038 or more, resets with no FailCode.
                    if (_openingWishDuration < (_configuration.MaxWishDuration + 4))
                    {
                        if (_d0RisingEndValue <= (0.989 * _d0FallingStartValue))
                        {
                            _state = 0;   // reset
                        }
                        else if (_d0RisingEndValue >= (1.038 * _d0FallingStartValue))
                        {
                            _state = 0;   // reset
                        }
                        else
                        {
                            // States: 0=Incative, 1=Open falling edge detected, 2=Raising edge detected, 3=low level detected
                            _state = 3;
                            _openCounter = 10;   // Timeout T22 is almost 1s, in case no close has been detected
                            FailCode = "On";
                        }
                    }

                    // Evaluate the open duration
                    if (_openingWishDuration > (_configuration.MaxWishDuration + 4))
                    {
                        _state = 0;   // Reset
                        FailCode = "Touch too long";
                    }
                }

            }
            else if (_state == 3)
            {
                // States: 0=Incative, 1=Open falling edge detected, 2=Raising edge detected, 3=low level detected
                _open = true;
                // Raised on every call in state 3, so the brush stays green while the counter
                // runs.
                NotifyOfPropertyChange(() => OpenFillBackground);

                _openCounter -= 1;            // Decrement start detection timeout
                // Counting down from 10, the tenth call in state 3 clears _open, returns to idle
                // and reports Off.
                if (_openCounter == 0)
                {
                    _open = false;
                    _state = 0;              // Switch to inactive mode
                    FailCode = "Off";
                    NotifyOfPropertyChange(() => OpenFillBackground);
                }
            }

            // Stored after every branch, so _d1 on the next call always compares against this
            // sample.
            _d0_tm1 = _d0;   // Save last samples for edge detection
        }

        /// <summary>
        /// Every 100 ms, reads the five configured signals and appends one point to each series.
        /// These need not be the signals the detector uses.
        /// </summary>
        private void _timer_Tick(object sender, EventArgs e)
        {
            if (_daltavexSwitch == null) return;

            // Read measured values
            double r1 = (_daltavexSwitch.GetSignals().First(s => s.Name == _configuration.Signal1Name) as Signal<ushort>).Value;
            double r3 = (_daltavexSwitch.GetSignals().First(s => s.Name == _configuration.Signal2Name) as Signal<ushort>).Value;
            double r1_steps = (_daltavexSwitch.GetSignals().First(s => s.Name == _configuration.Signal3Name) as Signal<ushort>).Value;
            double r3_steps = (_daltavexSwitch.GetSignals().First(s => s.Name == _configuration.Signal4Name) as Signal<ushort>).Value;
            double state = (_daltavexSwitch.GetSignals().First(s => s.Name == _configuration.Signal5Name) as Signal<ushort>).Value;

            // After the prefill, the first tick grows each series to 101 points. From then on each
            // tick removes the oldest point before adding, so each series holds 101.
            if (Signal1.Count > 100)
            {
                Signal1.RemoveAt(0);
                Signal2.RemoveAt(0);
                Signal3.RemoveAt(0);
                Signal4.RemoveAt(0);
                Signal5.RemoveAt(0);
            }
            if (_daltavexSwitch != null)
            {
                // All five series share one x per tick, as in the prefill.
                Signal1.Add(new OxyPlot.DataPoint(_time, r1));
                Signal2.Add(new OxyPlot.DataPoint(_time, r3));
                Signal3.Add(new OxyPlot.DataPoint(_time, r1_steps));
                Signal4.Add(new OxyPlot.DataPoint(_time, r3_steps));
                Signal5.Add(new OxyPlot.DataPoint(_time++, state));
            }

            // EvaluateValues sets FailCode with no change notification, so the view sees a new
            // value only when this line runs on the next tick.
            NotifyOfPropertyChange(() => FailCode);
        }

        /// <summary>
        /// Green while the detector is in its open state, transparent otherwise; EvaluateValues
        /// announces the changes.
        /// </summary>
        public SolidColorBrush OpenFillBackground
        {
            get
            {
                if (!_open) return Brushes.Transparent;
                return Brushes.Green;
            }
        }

        /// <summary>
        /// The timer changes these collections in place, so updates reach bindings through
        /// ObservableCollection change events, not property notifications.
        /// </summary>
        public ObservableCollection<OxyPlot.DataPoint> Signal1 { get { return _signal1; } }

        public ObservableCollection<OxyPlot.DataPoint> Signal2 { get { return _signal2; } }

        public ObservableCollection<OxyPlot.DataPoint> Signal3 { get { return _signal3; } }

        public ObservableCollection<OxyPlot.DataPoint> Signal4 { get { return _signal4; } }

        public ObservableCollection<OxyPlot.DataPoint> Signal5 { get { return _signal5; } }

        public string FailCode { get; set; }
    }
}
