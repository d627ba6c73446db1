/*
 * Drives a pneumatic endurance test bench. One small view model per bench channel acts as a
 * direction radio button, and a list of force steps is replayed for a set number of cycles on a
 * background task. Every direction change, from a button or from a step, goes through
 * SetDirection, which writes the bench and resyncs all the buttons. The step collection is locked
 * while the task snapshots it each cycle and while a loaded profile replaces it. Stopping only
 * clears a flag that the task checks between steps.
 */
using Gallanix.Equipment.Festo;
using Gallanix.Equipment.JalsaRa;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace GALLANIX.DalleNix.ViewModel
{
    public class DirectionViewModel : Caliburn.Micro.PropertyChangedBase
    {
        private readonly PneumaticChannel _channel;
        private bool _selected;

        public DirectionViewModel(PneumaticChannel channel)
        {
            _channel = channel;
        }

        public string Name => _channel.Name;

        public bool Selected
        {
            get => _selected;
            set
            {
                // Activated fires only on a false-to-true change. So when SetDirection sets the
                // chosen button to true again, it does not call back into SetDirection.
                if (_selected != value)
                {
                    _selected = value;
                    if (_selected)
                    {
                        Activated.Invoke(Name);
                    }
                }
                this.NotifyOfPropertyChange("Selected");
            }
        }

        public System.Action<string> Activated { get; set; }
    }

    public class EnduranceTestBenchViewModel : Caliburn.Micro.Screen, ILiveUpdateable
    {
        private readonly EnduranceTestBench _testBench;
        private bool _automaticRunning;
        private uint _cycleCount = 10;
        private readonly Stopwatch _stopwatch = new Stopwatch();
        private uint _currentCycle;

        public List<DirectionViewModel> Directions { get; set; }
        public ObservableCollection<Model.ForceTestStep> TestSteps => _testSteps;

        private readonly ObservableCollection<Model.ForceTestStep> _testSteps = new ObservableCollection<Model.ForceTestStep>();

        public string Name => _testBench.Name;

        public EnduranceTestBenchViewModel(EnduranceTestBench testBench)
        {
            _testBench = testBench;

            // This default profile has five steps and starts and ends inactive at zero force. Its
            // direction names must match bench channels, or StartAutomatic refuses to run.
            _testSteps.Add(new Model.ForceTestStep { Direction = "Inactive", Force = 0.0, WaitTime = 1000 });
            _testSteps.Add(new Model.ForceTestStep { Direction = "Forward", Force = 0.15, WaitTime = 2000 });
            _testSteps.Add(new Model.ForceTestStep { Direction = "Forward", Force = 2.0, WaitTime = 1000 });
            _testSteps.Add(new Model.ForceTestStep { Direction = "Backward", Force = 4.0, WaitTime = 1000 });
            _testSteps.Add(new Model.ForceTestStep { Direction = "Inactive", Force = 0.0, WaitTime = 1000 });

            Directions = new List<DirectionViewModel>();
            foreach (var channel in _testBench.Channels)
            {
                var c = new DirectionViewModel(channel);
                c.Activated = new System.Action<string>(SetDirection);
                Directions.Add(c);
            }
        }

        private void SetDirection(string s)
        {
            _testBench.Direction = s;

            foreach (var direction in Directions)
            {
                // Deselects every button except the one whose name matches, which gives radio
                // behaviour across the channels.
                direction.Selected = direction.Name == _testBench.Direction;
            }
        }

        public uint CycleCount
        {
            get => _cycleCount;
            set
            {
                _cycleCount = value;
                NotifyOfPropertyChange(() => CycleCount);
            }
        }

        public double DesiredForce
        {
            get => _testBench.DesiredForce;
            // Passes straight through to the bench without notifying. Step-driven changes reach
            // the view through the notification in RunTestStep.
            set => _testBench.DesiredForce = value;
        }

        public double ActualForce => _testBench.ActualForce;

        public void Update()
        {
            // Only ActualForce is re-read on each call, because it is the one value here that
            // changes without going through a setter.
            NotifyOfPropertyChange("ActualForce");
        }

        public bool CanStartAutomatic => !_automaticRunning;

        public bool CanStopAutomatic => _automaticRunning;

        public void StartAutomatic()
        {
            // Every step's direction is checked before anything starts, so a bad profile is
            // rejected before the first cycle.
            foreach (var testStep in TestSteps)
            {
                if (_testBench.ContainsDirection(testStep.Direction) == false)
                {
                    MessageBox.Show("Invalid channel: " + testStep.Direction);
                    return;
                }
            }

            _currentCycle = 0;
            _automaticRunning = true;
            NotifyOfPropertyChange(() => CanStartAutomatic);
            NotifyOfPropertyChange(() => CanStopAutomatic);
            NotifyOfPropertyChange(() => CurrentCycle);
            // The run goes on a thread-pool task. The guard properties are refreshed first, so the
            // view disables Start and enables Stop before the task begins.
            Task.Factory.StartNew(AutomaticTask);
        }

        public void StopAutomatic()
        {
            _automaticRunning = false;
        }

        private void AutomaticTask()
        {
            foreach (var testStep in TestSteps)
            {
                // Clears any highlight left over from an earlier run.
                testStep.Active = false;
            }

            for (uint cycle = 0; cycle < CycleCount; cycle++)
            {
                // The counter is incremented before use, so the first cycle displays 1.
                // CurrentCycle shows it only while a run is active.
                _currentCycle++;
                NotifyOfPropertyChange(() => CurrentCycle);
                List<Model.ForceTestStep> cycleSteps;
                lock (_testSteps)
                {
                    // Copying under the lock lets a profile load replace the steps mid-run without
                    // breaking this enumeration. The new steps take effect from the next cycle.
                    cycleSteps = new List<Model.ForceTestStep>(_testSteps);
                }
                foreach (var testStep in cycleSteps)
                {
                    if (_automaticRunning == false)
                    {
                        break;
                    }
                    RunTestStep(testStep);
                }
                // The inner break only leaves the step loop, so the flag is checked again here to
                // end the cycle loop too.
                if (_automaticRunning == false)
                {
                    break;
                }
            }

            // Also reached when all cycles finish normally, so the start button is re-enabled
            // either way.
            _automaticRunning = false;
            NotifyOfPropertyChange(() => CanStartAutomatic);
            NotifyOfPropertyChange(() => CanStopAutomatic);
            NotifyOfPropertyChange(() => CurrentCycle);
        }

        public string CurrentCycle => _automaticRunning ? _currentCycle.ToString() : "";

        private void RunTestStep(Model.ForceTestStep testStep)
        {
            SetDirection(testStep.Direction);
            _testBench.DesiredForce = testStep.Force;
            testStep.Active = true;
            NotifyOfPropertyChange(() => DesiredForce);

            _stopwatch.Reset();
            _stopwatch.Start();
            if (testStep.Solenoid)
            {
                _testBench.TriggerSolenoid();
            }
            // The wait is timed from before the solenoid trigger and is polled in 10 ms slices.
            // The stop flag is not read here, so a stop takes effect only after the current step's
            // full WaitTime.
            while (_stopwatch.ElapsedMilliseconds < testStep.WaitTime)
            {
                Thread.Sleep(10);
            }
            _stopwatch.Stop();

            testStep.Active = false;
        }

        public void SaveProfile()
        {
            var saveFileDialog = new SaveFileDialog();
            if (saveFileDialog.ShowDialog() == true)
            {
                var step = new Model.ForceTestStepStepList();
                step.AddRange(_testSteps);
                step.CycleCount = CycleCount;
                Caliburn.Micro.IoC.Get<Model.ConfigurationManager>().SaveConfiguration2(saveFileDialog.FileName, step);
            }
        }

        public void LoadProfile()
        {
            var openFileDialog = new OpenFileDialog();
            if (openFileDialog.ShowDialog() == true)
            {
                var steps = Caliburn.Micro.IoC.Get<Model.ConfigurationManager>().LoadConfiguration(openFileDialog.FileName);
                if (steps is Model.ForceTestStepStepList)
                {
                    lock (_testSteps)
                    {
                        _testSteps.Clear();
                        foreach (var testStep in steps as Model.ForceTestStepStepList)
                        {
                            // Each loaded step is copied into a new object with Active cleared, so
                            // no highlight state is carried over from the file.
                            _testSteps.Add(new Model.ForceTestStep() { Direction = testStep.Direction, Force = testStep.Force, Active = false, WaitTime = testStep.WaitTime, Solenoid = testStep.Solenoid });
                        }
                    }
                    // Set outside the lock and through the property so the view shows the loaded
                    // count.
                    CycleCount = (steps as Model.ForceTestStepStepList).CycleCount;
                }
            }
        }
    }
}
