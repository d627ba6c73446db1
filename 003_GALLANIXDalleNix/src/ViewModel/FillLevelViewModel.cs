/*
 * Caliburn screen that drives a level controller toward a desired fill level, either by hand or
 * from a profile of test steps. A 100 ms dispatcher timer copies DesiredFillLevel into the
 * controller on each tick, triggers it, and refreshes the displayed actual level. The automatic
 * run executes on a thread-pool task that only changes DesiredFillLevel and sleeps, so the timer
 * is what carries each step to the controller. The same run publishes the current cycle and step
 * through two signals registered with the signal manager. Profiles are saved and loaded as a
 * TestStepList through the ConfigurationManager, and Init must run before the timer or default
 * steps exist.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Caliburn.Micro;
using Gallanix.Equipment.LevelControl;
using GALLANIX.DalleNix.Model;
using SignalManagement;
using Microsoft.Win32;

namespace GALLANIX.DalleNix.ViewModel
{
    public class FillLevelViewModel : Screen, ISignalSource
    {
        private DispatcherTimer _dispatcherTimer;
        private LevelController _levelController;
        private bool _automaticRunning;

        /// <summary>
        /// Published through GetSignals and filled by the automatic run: the step signal gets the
        /// zero-based step index and the cycle signal the one-based cycle number.
        /// </summary>
        private Signal<int> _stepSignal;
        private Signal<int> _cycleSignal;

        public IEnumerable<ISignal> GetSignals()
        {
            yield return _stepSignal;
            yield return _cycleSignal;
        }

        public string Name
        {
            get
            {
                // The signal names and the registration key depend on this, so _levelController
                // must be assigned before the first call.
                return _levelController.Name+"GUI";
            }
        }

        public string Connection { get; set; }

        private ObservableCollection<TestStep> _testSteps = new ObservableCollection<TestStep>();

        public FillLevelViewModel(LevelController controller)
        {
            DisplayName = "Controller";
            // Assigned before the signals are created because they take their source name from
            // Name, which reads the controller.
            _levelController = controller;
            _stepSignal = new Signal<int>(Name, "StepIndex");
            _cycleSignal = new Signal<int>(Name, "CycleIndex");
            // Registration hands this instance to the signal manager, which enumerates GetSignals,
            // so both signals must already exist here.
            IoC.Get<ISignalManager>().RegisterSignalSource(this);
        }

        public void Init()
        {
            Connection = "";
            _dispatcherTimer = new DispatcherTimer();
            _dispatcherTimer.Interval = TimeSpan.FromMilliseconds(100);
            _dispatcherTimer.Tick += _dispatcherTimer_Tick;
            _dispatcherTimer.Start();

            // The controller is triggered once before starting, and DesiredFillLevel is then
            // seeded from the actual level so the first timer tick does not send the controller to
            // 0.
            _levelController.Trigger();
            _levelController.Start();
            DesiredFillLevel = _levelController.ActualFillLevel;

            // Default profile of six steps at fill levels 50, 60, 70, 80, 90 and 100, each holding
            // 10 s. The steps are appended, so calling Init again would duplicate them.
            for (int i=50;i<=100;i+=10)
            {
                _testSteps.Add(new TestStep() {FillLevel = i,WaitTime = 10});
            }
            CycleCount = 10;
        
           NotifyOfPropertyChange(()=>DesiredFillLevel);
        }

        public string ActualFillLevel
        {
            get {
                if(_levelController!=null)
                {
                    // Formatted to two decimals, for example 42.5 is shown as "42.50"; "-" is
                    // shown if no controller is set.
                    return string.Format("{0:F2}", _levelController.ActualFillLevel);
                }
                else
                {
                    return "-";
                }
            }
        }

        private double _desiredFillLevel;

        public double DesiredFillLevel
        {
            get { return _desiredFillLevel; }
            // Unlike CycleCount, this setter raises a change notification even when the value is
            // unchanged.
            set { _desiredFillLevel = value;
                NotifyOfPropertyChange("DesiredFillLevel");
            }
        }

        int _cycleCount;

        public int CycleCount
        {
            get { return _cycleCount; }
            set
            {
                if (value == _cycleCount) return;
                _cycleCount = value;
                NotifyOfPropertyChange("CycleCount");
            }
        }


        private void _dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Within this class, this tick is the only place the desired level reaches the
            // controller, so a new value takes effect within about 100 ms.
            _levelController.DesiredFillLevel = DesiredFillLevel;
            _levelController.Trigger();
            NotifyOfPropertyChange(() => ActualFillLevel);
        }

        public bool ControlActive
        {
            get
            {
                // This passes straight through to the controller and raises no change notification
                // of its own.
                return _levelController.Active;
            }
            set
            {
                _levelController.Active = value;
            }
        }

        public void StartAutomatic()
        {
            // The run goes onto a thread-pool task so the sleeps in RunTestStep do not block the
            // UI thread.
            System.Threading.Tasks.Task.Factory.StartNew(AutomaticTask);
        }

        public void StopAutomatic()
        {
            _automaticRunning = false;
        }

        public ObservableCollection<TestStep> TestSteps
        {
            get
            {
                return _testSteps;
            }
        }

        public bool CanStartAutomatic
        {
            get
            {
                return !_automaticRunning;
            }
        }

        public bool CanStopAutomatic
        {
            get
            {
                return _automaticRunning;
            }
        }

        private void AutomaticTask()
        {
            // The run works on a snapshot, so editing TestSteps during it does not disturb the
            // enumeration and does not affect the running profile.
            var steps = new List<TestStep>(TestSteps);
            foreach (var item in steps)
            {
                item.Active = false;
            }
            _automaticRunning = true; 
            NotifyOfPropertyChange("CanStartAutomatic");
            NotifyOfPropertyChange("CanStopAutomatic");
            bool stopped = false;
            // With the defaults of 10 cycles of six 10 s steps, the run lasts about 600 s. A
            // CycleCount of 0 skips the loop but still toggles the guard flags.
            for(int i=0;i<CycleCount;i++)
            {
                _cycleSignal.AddValue(i + 1);
                foreach (var testStep in steps)
                {
                    // Stop is only checked before a step starts, so a step already running
                    // completes its full wait before the run ends.
                    if (!_automaticRunning)
                    {
                        stopped = true;
                        break;
                    }
                    _stepSignal.AddValue(steps.IndexOf(testStep));
                    RunTestStep(testStep);
                }
                if (stopped) break;
            }
            _automaticRunning = false;
            NotifyOfPropertyChange("CanStartAutomatic");
            NotifyOfPropertyChange("CanStopAutomatic");
        }

        private void RunTestStep(TestStep testStep)
        {
            testStep.Active = true;
            DesiredFillLevel = testStep.FillLevel;
          
            // The wait is WaitTime seconds in 1 s sleeps; zero or a negative value means no wait.
            for (int i=0;i<testStep.WaitTime;i++)
            {
                System.Threading.Thread.Sleep(1000);
            }

            testStep.Active = false;
        }

        public void SaveProfile()
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            var result = saveFileDialog.ShowDialog();
            if(result == true)
            {
                TestStepList testStepList = new TestStepList();
                // The saved list holds the same TestStep objects as the view, together with the
                // current cycle count.
                testStepList.AddRange(_testSteps);
                testStepList.CycleCount = CycleCount;
                IoC.Get<ConfigurationManager>().SaveConfiguration2(saveFileDialog.FileName, testStepList);

            }
        }

        public void LoadProfile()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            var result = openFileDialog.ShowDialog();
            if(result == true)
            {
                var testSteps = IoC.Get<ConfigurationManager>().LoadConfiguration(openFileDialog.FileName);
                // Anything loaded that is not a TestStepList, including null, is ignored and
                // leaves the current steps untouched.
                if(testSteps is TestStepList)
                {
                    _testSteps.Clear();
                    foreach(TestStep testStep in (TestStepList)testSteps)
                    {
                        // Loaded steps are copied into new objects with Active cleared, so no
                        // highlight carries over from the file.
                        _testSteps.Add(new TestStep()
                        {
                            FillLevel = testStep.FillLevel,
                            Active = false,
                            WaitTime=testStep.WaitTime
                        }
                            );
                    }
                    CycleCount = (testSteps as TestStepList).CycleCount;
                }

            }
        }
    }

    /// <summary>
    /// One profile step: a target fill level held for WaitTime seconds. Only Active raises change
    /// notifications; edits to FillLevel and WaitTime do not notify the view.
    /// </summary>
    public class TestStep : PropertyChangedBase
    {
        public TestStep()
        {
            Active = false;
            FillLevel = 0;
            WaitTime = 10;
        }

        bool _active;

        public bool Active
        {
            get { return _active; }
            set
            {
                if (value.Equals(_active)) return;
                _active = value;
                NotifyOfPropertyChange("Active");
            }
        }

        public int FillLevel { get; set; }

        public int WaitTime { get; set; }
    }

    /// <summary>
    /// Extends the step list with a cycle count so a whole profile can be saved and loaded as one
    /// object.
    /// </summary>
    public class TestStepList : System.Collections.Generic.List<TestStep>
    {
        public int CycleCount { get; set; }
    }
}
