/*
 * Runs a loaded test workflow step by step and shows its progress. Load fills StepViewModels from
 * a chosen file, and Start marks every step Waiting and runs the first. RunStep publishes the
 * step's setter values and asks the user for its getter values. It then waits for a key when the
 * step's time is zero; otherwise it starts a 500 ms timer that counts the time down and evaluates
 * the step's checks into Alarm. Step changes go through NextStep, which finishes the current step
 * and either runs the next, restarts at the end when Loop is set, or ends the run. During a run,
 * TestStepIndex holds the position of CurrentStep, and NextStep and RunChecks rely on it.
 */
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;

using SignalManagement;

using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Threading;
using Workflow;
using System.Diagnostics;
using Microsoft.Win32;
using System.Windows.Input;

namespace GALLANIX.DalleNix.ViewModel
{
    public class WorkflowVisualizationViewModel : Screen
    {
        private readonly ShellViewModel _shellViewModel;
        private readonly DispatcherTimer _timer;

        private TestWorkflow _workflow;

        private WorkflowStepViewModel _currentStep;
        private int _testStepIndex;

        /// <summary>
        /// Set only while a zero-time step waits; KeyDown acts only while it is true.
        /// </summary>
        private bool _waitForKey;
        private DateTime _stepStartTime;
        private string _transitionInfo;
        /// <summary>
        /// Drives CanStart, CanLoad and CanStop; the Refresh calls in Start, in Stop and at the end
        /// of a run update them.
        /// </summary>
        private bool _workflowRunning;
        private bool _alarm;

        public bool CanStart
        {
            get { return (!_workflowRunning); } 
        }

        public bool CanLoad
        {
            get { return (!_workflowRunning); }
        }

        public bool CanStop
        {
            get { return _workflowRunning; }
        }

        public string Name
        {
            get { return "Workflow"; }
        }

        public ObservableCollection<WorkflowStepViewModel> StepViewModels { get; set; } = new ObservableCollection<WorkflowStepViewModel>();

        public WorkflowVisualizationViewModel(ShellViewModel svm)
        {
            DisplayName = "Visualization";
            _shellViewModel = svm;

            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(500);
            _timer.Tick += _timer_Tick;
        }

        public WorkflowStepViewModel CurrentStep
        {
            get
            {
                return _currentStep;
            }

            set
            {
                _currentStep = value;
                NotifyOfPropertyChange(() => CurrentStep);
            }
        }

        public TestWorkflow Workflow
        {
            get
            {
                return _workflow;
            }

            set
            {
                _workflow = value;
                NotifyOfPropertyChange(() => Workflow);
            }
        }

        public void Load()
        {
            OpenFileDialog dlg = new OpenFileDialog();
            if (dlg.ShowDialog() == true)
            {
                // The list is cleared before loading, so a file that WorkflowLoader rejects leaves
                // the list empty.
                StepViewModels.Clear();

                try
                {
                    Workflow = WorkflowLoader.Load(dlg.FileName);
                    foreach (var step in Workflow)
                    {
                        StepViewModels.Add(new WorkflowStepViewModel(step));
                    }

                    // Points at the last step after loading, or at -1 for an empty workflow; Start
                    // resets it to 0.
                    TestStepIndex = StepViewModels.Count - 1;
                }
                catch (Exception e)
                {
                    System.Windows.MessageBox.Show(e.Message);
                }
            }
        }

        public void KeyDown(KeyEventArgs args)
        {
            if (_waitForKey)
            {
                // The flag is cleared before NextStep, which sets it again if the next step also
                // has zero time.
                _waitForKey = false;
                NextStep();
            }
        }

        public int ElapsedSeconds { get; set; }

        public string TransitionInfo
        {
            get { return _transitionInfo; }
            set
            {
                _transitionInfo = value;
                NotifyOfPropertyChange(() => TransitionInfo);
            }
        }

        private void _timer_Tick(object sender, EventArgs e)
        {
            // Whole seconds since the step started, truncated.
            ElapsedSeconds = (int)DateTime.Now.Subtract(_stepStartTime).TotalSeconds;
            // Remaining time as hh:mm:ss; for example, 90 s with 30 elapsed shows 00:01:00.
            TransitionInfo = string.Format("{0:hh}:{0:mm}:{0:ss}", TimeSpan.FromSeconds(CurrentStep.WorkflowStep.TimeInSeconds - ElapsedSeconds));
            if (ElapsedSeconds >= CurrentStep.WorkflowStep.TimeInSeconds)
            {
                // The timer stops before NextStep so that the next timed step can restart it with
                // a fresh start time. The alarm is cleared after the switch, and checks run only
                // on ticks before the time is up.
                _timer.Stop();
                NextStep();
                Alarm = false;
            }
            else
            {
                RunChecks();
            }
        }

        public void Start()
        {
            if (StepViewModels.Count > 0)
            {
                foreach (WorkflowStepViewModel viewModel in StepViewModels)
                {
                    viewModel.State = "Waiting";
                }

                TestStepIndex = 0;
                _workflowRunning = true;
                RunStep(StepViewModels[TestStepIndex]);
            }

            // Refresh re-raises all property notifications, so the CanStart, CanLoad and CanStop
            // guards follow _workflowRunning.
            Refresh();
        }

        public void Stop()
        {
            // Stopping leaves the step states and CurrentStep as they are; the next Start resets
            // them.
            _workflowRunning = false;
            _waitForKey = false;
            _timer.Stop();
            Refresh();
        }

        public void Exit()
        {
            _shellViewModel.ExitVisualization();
        }

        private void RunStep(WorkflowStepViewModel step)
        {
            CurrentStep = step;
            CurrentStep.State = "Running";

            // The setters are published as SetSignalMessage before any getter dialog is shown.
            foreach (Setter setter in CurrentStep.WorkflowStep.Setters)
            {
                IoC.Get<IEventAggregator>().PublishOnUIThreadAsync(new SetSignalMessage() { Name = setter.SignalName, Value = setter.Value });
            }

            if (CurrentStep.WorkflowStep.Getters != null)
            {
                foreach (Getter getter in CurrentStep.WorkflowStep.Getters)
                {
                    Execute.OnUIThread(() =>
                    {
                        TextInputDialogViewModel vm = new TextInputDialogViewModel();
                        vm.Question = "Enter value for signal " + getter.SignalName;
                        vm.Answer = getter.DefaultValue.ToString();
                        IoC.Get<IWindowManager>().ShowDialog(vm);

                        int newValue;

                        // Only a confirmed answer that parses as an int is used: it replaces the
                        // getter's default, so it is proposed next time, and it is published. A
                        // cancel, or text such as abc, publishes nothing.
                        if (vm.Result && int.TryParse(vm.Answer, out newValue))
                        {
                            getter.DefaultValue = newValue;
                            IoC.Get<IEventAggregator>().PublishOnUIThreadAsync(new SetSignalMessage() { Name = getter.SignalName, Value = getter.DefaultValue });
                        }
                    });
                }
            }


            // Zero time means the step ends on a key press; otherwise the timer ends it after
            // TimeInSeconds.
            if (CurrentStep.WorkflowStep.TimeInSeconds == 0)
            {
                TransitionInfo = "Taste drücken zum fortfahren ...";
                _waitForKey = true;
            }
            else
            {
                _stepStartTime = DateTime.Now;
                ElapsedSeconds = 0;
                TransitionInfo = string.Format("{0:hh}:{0:mm}:{0:ss}", TimeSpan.FromSeconds(CurrentStep.WorkflowStep.TimeInSeconds - ElapsedSeconds));
                _timer.Start();
            }

            NotifyOfPropertyChange(() => TestStepIndex);
        }

        public void Activate()
        {
        }

        public int TestStepIndex
        {
            get
            {
                return _testStepIndex;
            }

            set
            {
                _testStepIndex = value;
                NotifyOfPropertyChange(() => TestStepIndex);
            }
        }

        public bool Loop { get; set; }

        private void NextStep()
        {
            StepViewModels[TestStepIndex].State = "Finished";

            TestStepIndex++;

            if (TestStepIndex < StepViewModels.Count)
            {
                RunStep(StepViewModels[TestStepIndex]);
            }
            else
            {
                TestStepIndex = 0;

                // With Loop set, the workflow restarts from the first step with all states back to
                // Waiting. Otherwise the run ends with no current step and the text Ende.
                if (Loop)
                {
                    Start();
                }
                else
                {
                    _workflowRunning = false;
                    CurrentStep = null;
                    TransitionInfo = "Ende";
                    Refresh();
                }
            }
        }

        public bool Alarm
        {
            get { return _alarm; }
            set
            {
                _alarm = value;
                NotifyOfPropertyChange(() => Alarm);
            }
        }

        private void RunChecks()
        {
            bool checkFailed = false;
            Stopwatch stopwatch = Stopwatch.StartNew();

            if (StepViewModels[TestStepIndex].WorkflowStep.Checks != null)
            {
                foreach (Check check in StepViewModels[TestStepIndex].WorkflowStep.Checks)
                {
                    // Signals are matched by FullName, and a check whose signal is not found is
                    // skipped.
                    ISignal signal = IoC.Get<ISignalManager>().Signals.FirstOrDefault(s => s.FullName == check.SignalName);
                    if (signal != null)
                    {
                        // Convert.ToInt32 rounds fractional values to the nearest integer and
                        // throws for values that do not fit.
                        int value = Convert.ToInt32(signal.GetValue());

                        // The condition names the failing case: with Greater and Value 50, a
                        // signal of 51 raises the alarm while 50 does not.
                        if (check.Condition == global::Workflow.Condition.Greater)
                        {
                            if (value > check.Value)
                            {
                                checkFailed = true;
                            }
                        }
                        else if (check.Condition == global::Workflow.Condition.Smaller)
                        {
                            if (value < check.Value)
                            {
                                checkFailed = true;
                            }
                        }
                    }
                }
            }

            // Alarm is recomputed on every tick, so it drops again once all checks pass.
            Alarm = checkFailed;
        }
    }
}
