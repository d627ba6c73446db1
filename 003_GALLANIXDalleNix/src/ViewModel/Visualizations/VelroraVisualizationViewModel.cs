/*
 * Connects a Velrora sensor, evaluates its data once per trigger on a background loop, and updates
 * a 96-well grid. The constructor loads the first PelveVo configuration and creates the Evaluation
 * and the sensor on the configured COM port. It subscribes itself as trigger sink, fills Wells,
 * and starts a 100 ms timer that advances the loading bar. Last, it starts the sensor and launches
 * ProcessSignals. Trigger sets an AutoResetEvent, and each time the event is set, ProcessSignals
 * evaluates the sensor's C property and updates wells C5 to E7. On the first pass it waits the
 * configured start time, hides the bar, stops the timer, and resets the evaluation if the
 * configuration asks for it.
 */
namespace GALLANIX.DalleNix.ViewModel.Visualizations
{
    using System;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.IO.Ports;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Threading;
    using Caliburn.Micro;
    using GALLANIX.DalleNix.Model;
    using GALLANIX.DalleNix.Model.Velrora;
    using PelveVo;
    using SignalManagement;

    public class VelroraVisualizationViewModel : Screen, ITriggerSink
    {
        private readonly DispatcherTimer _refreshTimer;
        private VelroraSensor _sensor;
        private SerialPort _serialPort;
        private Evaluation _evaluation;
        private bool _pauseOnStart;
        private int _startWaitTime;
        private bool _resetOnStartup;
        private readonly ShellViewModel _shellViewModel;
        private int _loadingProcessValue;
        private readonly string[] _ascii;

        /// <summary>
        /// The setter raises no change event, so the timer tick and the processing loop call
        /// NotifyOfPropertyChange themselves after writing.
        /// </summary>
        public int LoadingProcessValue
        {
            get { return _loadingProcessValue; }
            set { _loadingProcessValue = value; }
        }

        private int _processBarMaxValue;

        public int ProcessBarMaxValue
        {
            get { return _processBarMaxValue; }
            set { _processBarMaxValue = value; }
        }

        private Visibility _processBarVisibility;

        public Visibility ProcessBarVisibility
        {
            get { return _processBarVisibility; }
            set { _processBarVisibility = value; }
        }

        /// <summary>
        /// The letter's offset from 'A' is added to the number that follows. For "C5" that is 2 + 5
        /// = 7. The method throws if the name is empty or the rest is not an integer.
        /// </summary>
        private int NameToIndex(string name)
        {
            char start = name[0];
            string sNumber = new string(name.Skip(1).ToArray());

            return start - 'A' + int.Parse(sNumber);
        }

        public ObservableCollection<WellViewModel> Wells { get; set; } = new ObservableCollection<WellViewModel>();

        /// <summary>
        /// Each Set releases one WaitOne and then resets. Triggers that arrive while a pass is
        /// running collapse into a single further pass.
        /// </summary>
        private readonly AutoResetEvent _trigger = new AutoResetEvent(false);

        public VelroraVisualizationViewModel(ShellViewModel shellViewModel)
        {
            _shellViewModel = shellViewModel;
            PelveVo.Configuration configuration = null;
            try
            {
                configuration = IoC.Get<ConfigurationManager>().GetConfigurations<PelveVo.Configuration>().First();
            }
            catch (Exception e)
            {
                // When no configuration can be read, the constructor stops here and the sensor,
                // evaluation and timer stay unset.
                MessageBox.Show(e.Message);
                return;
            }

            try
            {
                // The array maps row offsets 0 to 7 to the row letters A to H used in the
                // evaluation keys.
                _ascii = new string[] { "A", "B", "C", "D", "E", "F", "G", "H" };
                _evaluation = new Evaluation(configuration);
                _sensor = new VelroraSensor(configuration.ComPort);
                _sensor.Subscribe(this);

                // The 96 wells form 8 rows of 12 columns, addressed in ProcessSignals as row * 12
                // + column - 1.
                for (int i = 0; i < 96; i++) Wells.Add(new WellViewModel { Index = i });

                _refreshTimer = new DispatcherTimer();
                _refreshTimer.Interval = TimeSpan.FromMilliseconds(100);
                _refreshTimer.Tick += _refreshTimer_Tick;
                _refreshTimer.Start();
                // The bar's maximum is the wait time in milliseconds, and the timer adds 100 every
                // 100 ms, so the bar tracks elapsed time.
                ProcessBarMaxValue = configuration.StartWaitTimeinMilliseconds;
                ProcessBarVisibility = Visibility.Visible;

                _startWaitTime = configuration.StartWaitTimeinMilliseconds;
                _resetOnStartup = configuration.ResetOnStartup;

                _sensor.Start();
                _pauseOnStart = true;
                Task.Factory.StartNew(ProcessSignals);
            }
            catch
            {
                // A failure anywhere in sensor setup shows this message and asks the shell to
                // close.
                MessageBox.Show("Sensor is not connected. Please connect the sensor or check the connection.");
                _shellViewModel.TryCloseAsync();
                return;
            }
        }

        public void Exit()
        {
            // The presence of CT.dll in the working directory decides between leaving the
            // visualization through the shell and closing the shell.
            if (File.Exists("CT.dll"))
            {
                _shellViewModel.ExitVisualization();
            }
            else
            {
                _shellViewModel.TryCloseAsync();
            }
        }

        public void RequestReset()
        {
            // This does nothing when construction stopped before the evaluation was created.
            _evaluation?.Reset();
        }

        public void LoadingConfiguration()
        {
        }

        public void Trigger()
        {
            _trigger.Set();
        }

        private void _refreshTimer_Tick(object sender, EventArgs e)
        {
            // The step of 100 matches the 100 ms interval, keeping the value in milliseconds like
            // ProcessBarMaxValue.
            LoadingProcessValue += 100;

            NotifyOfPropertyChange(() => ProcessBarMaxValue);
            NotifyOfPropertyChange(() => LoadingProcessValue);
        }

        private void ProcessSignals()
        {
            while (true)
            {
                // The loop never ends. It blocks here until Trigger is called.
                _trigger.WaitOne();

                // Evaluate
                _evaluation.Evaluate(_sensor.C);

                // Visualize
                for (int row = 'C'; row <= 'E'; row++)
                {
                    for (int column = 5; column <= 7; column++)
                    {
                        var lookupKey = $"{_ascii[row - 'A']}{column}";
                        var viz = Wells[((row - 'A') * 12) + column - 1];
                        // The start pause runs inside the first cell of the first pass, after
                        // Evaluate has already run. With ResetOnStartup set, the first wells
                        // therefore show the reset evaluation. Triggers that arrive during the
                        // sleep collapse into one later pass.
                        if (_pauseOnStart)
                        {
                            Thread.Sleep(_startWaitTime);
                            LoadingProcessValue = ProcessBarMaxValue;
                            ProcessBarVisibility = Visibility.Hidden;
                            NotifyOfPropertyChange(() => LoadingProcessValue);
                            NotifyOfPropertyChange(() => ProcessBarVisibility);
                            _refreshTimer.Stop();
                            _pauseOnStart = false;

                            if (_resetOnStartup)
                            {
                                _evaluation.Reset();
                            }
                        }
                        // The evaluation result is looked up by its row-letter and column key,
                        // such as "C5".
                        viz.Update(_evaluation[lookupKey]);
                    }
                }
            }
        }
    }
}
