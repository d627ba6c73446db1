/*
 * Controls a single-output Korad KA3005P supply and runs a voltage profile on it. DesiredVoltage
 * and DesiredCurrent start from the device setpoints and write new setpoints straight to the
 * device. Output and ActualVoltage read the device on each access. StartAutomatic runs
 * AutomaticTask on a thread-pool task, which for CycleCount cycles applies each step's output
 * state and voltage and then waits its WaitTime in seconds. StopAutomatic clears the flag that is
 * checked between steps. Profiles are saved and loaded as a VoltageTestStepList through the
 * ConfigurationManager obtained from IoC.
 */
using Gallanix.Equipment.Korad;
using System;
using System.Windows;

namespace GALLANIX.DalleNix.ViewModel
{
    public class KA3005PViewModel : Caliburn.Micro.Screen
    {
        KA3005P _device;

        bool _automaticRunning;

        int _cycleCount = 10;

        public KA3005PViewModel(KA3005P device)
        {
            DisplayName = "Device";
            _device = device;
            // The default profile ramps from 1 V to 5 V in 1 V steps, holding each for 2 s. One
            // cycle takes about 10 s, and the default 10 cycles take about 100 s.
            _testSteps = new System.Collections.ObjectModel.ObservableCollection<VoltageTestStep>();
            _testSteps.Add(new VoltageTestStep() { Voltage = 1, WaitTime = 2 });
            _testSteps.Add(new VoltageTestStep() { Voltage = 2, WaitTime = 2 });
            _testSteps.Add(new VoltageTestStep() { Voltage = 3, WaitTime = 2 });
            _testSteps.Add(new VoltageTestStep() { Voltage = 4, WaitTime = 2 });
            _testSteps.Add(new VoltageTestStep() { Voltage = 5, WaitTime = 2 });

            // The backing fields are seeded from the device directly, bypassing the setters, so
            // construction sends no setpoint.
            _desiredVoltage = _device.VoltageSetpoint;
            _desiredCurrent = _device.CurrentSetpoint;
        }

        string _actualCycle;
        public string ActualCycle
        {
            get { return this._actualCycle; }
            set
            {
                if (value == _actualCycle) return;
                _actualCycle = value;
                NotifyOfPropertyChange(() => this.ActualCycle);
            }
        }

        public string Name { get { return _device.Name; } }
        public bool Output
        {
            get { return _device.Output; }
            // No change notification is raised when Output is set.
            set { _device.Output = value; }
        }
        public int CycleCount
        {
            get { return this._cycleCount; }
            set
            {
                if (value == _cycleCount) return;
                _cycleCount = value;
                NotifyOfPropertyChange(() => this.CycleCount);
            }
        }

        public void StartAutomatic()
        {
            // The returned task is not kept, because AutomaticTask catches its own exceptions and
            // resets the run state itself.
            System.Threading.Tasks.Task.Factory.StartNew(AutomaticTask);
        }

        public void StopAutomatic()
        {
            this._automaticRunning = false;
        }

        System.Collections.ObjectModel.ObservableCollection<VoltageTestStep> _testSteps;

        public System.Collections.ObjectModel.ObservableCollection<VoltageTestStep> TestSteps { get { return this._testSteps; } }

        public bool CanStartAutomatic { get { return !this._automaticRunning; } }
        public bool CanStopAutomatic { get { return this._automaticRunning; } }

        double _desiredVoltage;

        public double DesiredVoltage
        {
            get { return _desiredVoltage; }
            set
            {
                _device.VoltageSetpoint = value;
                _desiredVoltage = value;
                NotifyOfPropertyChange(() => this.DesiredVoltage);
            }
        }

        double _desiredCurrent;
        public double DesiredCurrent
        {
            get { return _desiredCurrent; }
            set
            {
                // Unlike DesiredVoltage, this setter raises no change notification.
                _device.CurrentSetpoint = value;
                _desiredCurrent = value;
            }
        }

        /// <summary>
        /// Read from the device on each access; nothing in this class raises a notification for it.
        /// </summary>
        public double ActualVoltage
        {
            get { return _device.ActualVoltage; }
        }

        void AutomaticTask()
        {
            // Active is reset on the live collection before the run starts.
            foreach (var item in TestSteps)
            {
                item.Active = false;
            }

            this._automaticRunning = true;
            NotifyOfPropertyChange(() => CanStartAutomatic);
            NotifyOfPropertyChange(() => CanStopAutomatic);

            try
            {
                for (int cycle = 0; cycle < this.CycleCount; cycle++)
                {
                    // A new copy of the steps is made at the start of each cycle, so edits to
                    // TestSteps take effect from the next cycle on.
                    foreach (var item in new System.Collections.Generic.List<VoltageTestStep>(TestSteps))
                    {
                        // A stop request breaks only this inner loop. Each later cycle breaks at
                        // its first step, so the run ends without any further steps.
                        if (this._automaticRunning == false)
                            break;
                        ActualCycle = (cycle + 1).ToString();
                        RunTestStep(item);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the whole run. Its message is shown, and the reset below
                // still runs.
                MessageBox.Show(ex.Message);
            }
            this._automaticRunning = false;
            ActualCycle = "";
            NotifyOfPropertyChange(() => CanStartAutomatic);
            NotifyOfPropertyChange(() => CanStopAutomatic);
        }

        void RunTestStep(VoltageTestStep testStep)
        {
            testStep.Active = true;
            // Output goes to the device before the voltage setpoint. The voltage goes through
            // DesiredVoltage, so the view is notified.
            Output = testStep.Output;
            DesiredVoltage = testStep.Voltage;
            // WaitTime is whole seconds slept on the task thread, so a stop request is seen only
            // after the current wait ends.
            for (int i = 0; i < testStep.WaitTime; i++)
            {
                System.Threading.Thread.Sleep(1000);
            }
            testStep.Active = false;
        }

        public void SaveProfile()
        {
            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
            if (dialog.ShowDialog() == true)
            {
                VoltageTestStepList list = new VoltageTestStepList();
                list.AddRange(this._testSteps);
                list.CycleCount = this.CycleCount;
                Caliburn.Micro.IoC.Get<GALLANIX.DalleNix.Model.ConfigurationManager>().SaveConfiguration2(dialog.FileName, list);
            }
        }

        public void LoadProfile()
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    var loaded = Caliburn.Micro.IoC.Get<GALLANIX.DalleNix.Model.ConfigurationManager>().LoadConfiguration(dialog.FileName);
                    if (loaded is VoltageTestStepList)
                    {
                        _testSteps.Clear();
                        foreach (var item in (VoltageTestStepList)loaded)
                        {
                            // Channel is forced to 0 and is not read by RunTestStep, so profiles
                            // from a multi-channel view load here with every step applied to this
                            // one output.
                            _testSteps.Add(new VoltageTestStep() { Channel = 0 ,Output = item.Output, Voltage = item.Voltage, Active = false, WaitTime = item.WaitTime });
                        }
                        // Any other loaded type is ignored, leaving the profile unchanged.
                        this.CycleCount = (loaded as VoltageTestStepList).CycleCount;
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.Message);
                }
            }
        }
    }
}
