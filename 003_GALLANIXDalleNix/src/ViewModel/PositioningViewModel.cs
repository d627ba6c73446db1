/*
 * Caliburn screen that positions a linear slide driven by an IMDrive motor. Init configures the
 * drive, wraps it in a LinearSlide using Slope, makes the current position zero, and starts a 100
 * ms timer that only refreshes the displayed position. Manual commands change DesiredPosition,
 * which is clamped to UpperLimit on every tab except tab 0, and then call SetPosition to move. The
 * automatic run walks the step profile on a thread-pool task. Every member that touches the drive
 * or slide needs Init to have run first, because both fields stay null until then.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using LinearSlideController.MDrive;
using Microsoft.Win32;

namespace GALLANIX.DalleNix.ViewModel
{
    public class PositioningViewModel : Screen
    {
        #region Constructors

        public PositioningViewModel()
        {
        }

        #endregion

        #region Fields

        private DispatcherTimer _dispatcherTimer;
        private IMDrive _mDrive;
        /// <summary>
        /// Starting currents sent to the drive in Init. Later changes reach the drive only through
        /// SetRunCurrent and SetHoldCurrent.
        /// </summary>
        private int runCurrent = 70;
        private int holdCurrent = 25;
        private LinearSlideController.LinearSlide.LinearSlide _linearSlide;
        private bool _automaticRunning;
        /// <summary>
        /// Clamp for DesiredPosition. SetUpperLimit replaces it with the current desired position.
        /// </summary>
        private double _upperLimit = 100;
        /// <summary>
        /// Passed to the slide as its millimetres per rotation in Init and again by SetSlope.
        /// </summary>
        private double _slope = 5;

        private ObservableCollection<PositionTestStep> _testSteps = new ObservableCollection<PositionTestStep>();


        #endregion Fields

        #region Properties

        public string Name
        {
            get
            {
                return _linearSlide.Name;
            }
        }

        public string Connection
        {
            get
            {
                return _mDrive.Connection;
            }
        }

        public int RunCurrent
        {
            get
            {
                return runCurrent;
            }

            set
            {
                runCurrent = value;
                NotifyOfPropertyChange(() => RunCurrent);
            }
        }

        public int TabIndex {
            get { return tabIndex; }
            set { tabIndex = value;
                NotifyOfPropertyChange(() => TabIndex);
            }
        }

        public int HoldCurrent
        {
            get
            {
                return holdCurrent;
            }

            set
            {
                holdCurrent = value;
                NotifyOfPropertyChange(() => HoldCurrent);
            }
        }
        int tabIndex;
        double _desiredPosition;

        public double DesiredPosition
        {
            get
            {
                return _desiredPosition;
            }

            set
            {
                // The clamp applies on every tab except tab 0 and has no lower bound. With
                // UpperLimit 100, setting 120 stores 100 on tab 1 but 120 on tab 0. Setting this
                // property only stores the value, and the slide moves only when SetPosition is
                // called.
                if(value>UpperLimit && TabIndex!=0)
                {
                    _desiredPosition = UpperLimit;
                }
                else
                {
                    _desiredPosition = value;
                }
                NotifyOfPropertyChange(() => DesiredPosition);
            }
        }

        public double UpperLimit
        {
            get
            {
                return _upperLimit;
            }

            set
            {
                _upperLimit = value;
                NotifyOfPropertyChange(() => UpperLimit);
            }
        }

        public double Slope
        {
            get
            {
                return _slope;
            }

            set
            {
                _slope = value;
                NotifyOfPropertyChange(() => Slope);
            }
        }
        #endregion Properties

        #region Publics

        #region Initialization

        public void Init(IMDrive mDrive)
        {
            DisplayName = "Drive";
            _dispatcherTimer = new DispatcherTimer();
            _dispatcherTimer.Interval = TimeSpan.FromMilliseconds(100);
            _dispatcherTimer.Tick += _dispatcherTimer_Tick;

            //setup linear positiion
            _mDrive = mDrive;
            _mDrive.SetEncoderMode();
            _mDrive.SetRunCurrent(RunCurrent);
            _mDrive.SetHoldCurrent(HoldCurrent);
            // Acceleration, deceleration and maximum velocity are each set to two rotations' worth
            // of steps.
            _mDrive.SetAcceleration(_mDrive.StepsPerRotation * 2);
            _mDrive.SetDeceleration(_mDrive.StepsPerRotation * 2);
            _mDrive.SetMaximumVelocity(_mDrive.StepsPerRotation * 2);
            _linearSlide = new LinearSlideController.LinearSlide.LinearSlide(_mDrive,Slope);
            // The slide's position at Init becomes zero, so positions are relative to where it
            // stood when the screen started.
            _linearSlide.SetZeroPosition();
            _dispatcherTimer.Start();

            // The default profile goes up from 0.0 to 19.0 in 0.1 steps (191 steps) and back down
            // from 18.9 to 0.0 (190 steps). The descent starts at 189 so the top position is not
            // repeated. That gives 381 steps of 1 s each.
            for (int i=0;i<=190;i++)
            {
                var testStep = new PositionTestStep() { Position = i/10.0 ,WaitTime=1};
                if(i%10==0)
                {
                    testStep.WaitTime = 1;
                }
                _testSteps.Add(testStep);
            }

            for (int i = 189; i >= 0; i--)
            {
                var testStep = new PositionTestStep() { Position = i/10.0,WaitTime=1};
                if(i%10==0)
                {
                    testStep.WaitTime = 1;
                }
                _testSteps.Add(testStep);
            }
            CycleCount = 1000;
            NotifyOfPropertyChange(() => DesiredPosition);
        }

        public void SetPosition()
        {
            _linearSlide.MoveToPostion(DesiredPosition);
        }

        public void SetSlope()
        {
            // Changing Slope alone does not reach the slide; this call is needed to apply it.
            _linearSlide.MMPerRotation = Slope;
        }
        #endregion Initialization

        public void SetRunCurrent()
        {
            _mDrive.SetRunCurrent(RunCurrent);
        }

        public void SetHoldCurrent()
        {
            _mDrive.SetHoldCurrent(HoldCurrent);
        }
        #region ActualState

        public void SetZeroPosition()
        {
            // The current position is redefined as zero and the slide is then commanded to that
            // new zero, so the desired and actual positions agree afterwards.
            _linearSlide.SetZeroPosition();
            DesiredPosition = 0;
            SetPosition();
        }

        public void SetUpperLimit()
        {
            // The new limit is the desired position, not the measured one. Because the desired
            // position is already clamped away from tab 0, the limit can only be raised from tab
            // 0.
            UpperLimit = DesiredPosition;
        }


        #endregion ActualState

        #region ActualPosition

        public string ActualPosition
        {
            get
            {
                if (_linearSlide != null)
                {
                    // Shown with one decimal, for example 12.345 is shown as "12.3"; "-" is shown
                    // before Init creates the slide.
                    return string.Format("{0:F1}", _linearSlide.GetCurrentPosition());
                }
                else
                {
                    return "-";
                }
            }
        }

        #endregion ActualPosition

        #region Manual Position

        public void PositionPlus()
        {
            // Steps from the stored desired value through the setter, so the clamp still applies.
            // At 99.95 with limit 100 on tab 1, the result is 100.
            DesiredPosition = _desiredPosition + 0.1;
            SetPosition();
        }

        public void PositionMinus()
        {
            DesiredPosition = _desiredPosition - 0.1;
            SetPosition();
        }


        public void PositionPlus1()
        {
            DesiredPosition = _desiredPosition + 1;
            SetPosition();
        }

        public void PositionMinus1()
        {
            DesiredPosition = _desiredPosition - 1;
            SetPosition();
        }


        #endregion Manual Position


        #endregion Publics

        #region Privates

        private void _dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Unlike the fill-level screen, the tick only refreshes the display; moves are sent
            // directly by SetPosition.
            NotifyOfPropertyChange(() => ActualPosition);
        }

        #endregion Privates


        public void StartAutomatic()
        {
            // Runs on a thread-pool task so the 1 s sleeps per step do not block the UI thread.
            System.Threading.Tasks.Task.Factory.StartNew(AutomaticTask);
        }

        public void StopAutomatic()
        {
            _automaticRunning = false;
        }

        public ObservableCollection<PositionTestStep> TestSteps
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
            foreach (var item in TestSteps)
            {
                item.Active = false;
            }
            _automaticRunning = true;
            NotifyOfPropertyChange("CanStartAutomatic");
            NotifyOfPropertyChange("CanStopAutomatic");
            bool stopped = false;
            // The finally block resets the guard flags even if a drive call throws, so the start
            // button is enabled again.
            try
            {
            for(int i=0;i<CycleCount;i++)
            {
                // A fresh copy is taken each cycle, so edits to the steps made during a cycle
                // apply from the next cycle on. The default of 1000 cycles of 381 steps adds up to
                // at least 381,000 s of waiting.
                foreach (var testStep in new System.Collections.Generic.List<PositionTestStep>(TestSteps))
                {
                    // Stop is checked only before each step, so the current step finishes its move
                    // and wait first.
                    if (!_automaticRunning)
                    {
                        stopped = true;
                        break;
                    }
                    RunTestStep(testStep);
                }
                if (stopped) break;
            }
            
            }
            finally
            {
                _automaticRunning = false;
                NotifyOfPropertyChange("CanStartAutomatic");
                NotifyOfPropertyChange("CanStopAutomatic");
            }
        }

        private void RunTestStep(PositionTestStep testStep)
        {
            testStep.Active = true;
            // Profile positions go through the DesiredPosition setter, so they are clamped to
            // UpperLimit too unless tab 0 is selected.
            DesiredPosition = testStep.Position;
            SetPosition();
          
            for (int i=0;i<testStep.WaitTime;i++)
            {
                System.Threading.Thread.Sleep(1000);
            }

            testStep.Active = false;
        }

        int _cycleCount;

        public int CycleCount
        {
            get
            {
                return _cycleCount;
            }
            set
            {
                if (value == _cycleCount) return;
                _cycleCount = value;
                NotifyOfPropertyChange("CycleCount");
            }
        }

        public void SaveProfile()
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            var result = saveFileDialog.ShowDialog();
            if (result == true)
            {
                PositionTestStepList testStepList = new PositionTestStepList();
                testStepList.AddRange(_testSteps);
                testStepList.CycleCount = CycleCount;
                IoC.Get<ConfigurationManager>().SaveConfiguration2(saveFileDialog.FileName, testStepList);
            }
        }

        public void LoadProfile()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            var result = openFileDialog.ShowDialog();
            if (result == true)
            {
                // Results that are not a PositionTestStepList, including null, are ignored and the
                // current profile is kept.
                var testSteps = IoC.Get<ConfigurationManager>().LoadConfiguration(openFileDialog.FileName);
                if (testSteps is PositionTestStepList)
                {
                    _testSteps.Clear();
                    foreach (PositionTestStep testStep in (PositionTestStepList)testSteps)
                    {
                        // Loaded steps are copied into new objects with Active cleared.
                        _testSteps.Add(new PositionTestStep()
                            {
                                Position = testStep.Position,
                                Active = false,
                                WaitTime = testStep.WaitTime
                            }
                            );
                    }
                    CycleCount = (testSteps as PositionTestStepList).CycleCount;
                }
            }
        }

        bool _setupMode;

        public bool SetupMode {
            get { return _setupMode; }
            set
            {
                if (value == _setupMode) return;
                _setupMode = value;
                NotifyOfPropertyChange("SetupMode");
            }
        }
    }

    /// <summary>
    /// One automatic-run step: move to Position, then wait WaitTime seconds. Only Active raises
    /// change notifications; the default wait of 10 s is overridden to 1 s by the Init profile.
    /// </summary>
    public class PositionTestStep : PropertyChangedBase
    {
        public PositionTestStep()
        {
            Active = false;
            Position = 0;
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

        public double Position { get; set; }

        public int WaitTime { get; set; }
    }


    /// <summary>
    /// Extends the step list with a cycle count so a whole profile can be saved and loaded as one
    /// object.
    /// </summary>
    public class PositionTestStepList : System.Collections.Generic.List<PositionTestStep>
    {
        public int CycleCount { get; set; }
    }
}
