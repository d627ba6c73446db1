/*
 * Drives a Rigol DP832 three-channel supply from the view. Each device channel is wrapped in a
 * DP832ChannelViewModel, and a 500 ms DispatcherTimer, started in the constructor and never
 * stopped here, refreshes their measured values. A list of VoltageTestStep entries forms a
 * profile, which StartAutomatic runs on a thread-pool task. The task goes cycle by cycle, setting
 * output and voltage per channel and sleeping for each step's wait time. StopAutomatic only clears
 * a flag that the task checks between steps. Profiles are saved and loaded, together with their
 * cycle count, as a VoltageTestStepList through the ConfigurationManager obtained from IoC.
 */
using Gallanix.Equipment.Rigol;
using System;
using System.Windows.Threading;

namespace GALLANIX.DalleNix.ViewModel
{
    public class DP832ViewModel : Caliburn.Micro.Screen
    {
        DispatcherTimer _timer;
        DP832 _device;

        public string Name { get { return this._device.Name; } }

        public System.Collections.ObjectModel.ObservableCollection<DP832ChannelViewModel> Channels { get; set; }
            = new System.Collections.ObjectModel.ObservableCollection<DP832ChannelViewModel>();

        int _cycleCount = 10;
        bool _automaticRunning;

        public DP832ViewModel(DP832 device)
        {
            DisplayName = "Device";
            _device = device;

            // Default profile: switch all three channels on at 3 V and hold 2 s, then switch them
            // off at 2 V and hold 5 s. One cycle takes about 7 s, so the default 10 cycles take
            // about 70 s plus command time.
            _testSteps = new System.Collections.ObjectModel.ObservableCollection<VoltageTestStep>();
            _testSteps.Add(new VoltageTestStep() { Channel = 1, Voltage = 3, WaitTime = 0, Output = true }); // UBATT
            _testSteps.Add(new VoltageTestStep() { Channel = 2, Voltage = 3, WaitTime = 0, Output = true }); // IGN
            _testSteps.Add(new VoltageTestStep() { Channel = 3, Voltage = 3, WaitTime = 0, Output = true }); // Cruise Control     

            _testSteps.Add(new VoltageTestStep() { Channel = 1, Voltage = 3, WaitTime = 2, Output = true }); // computing time

            _testSteps.Add(new VoltageTestStep() { Channel = 1, Voltage = 2, WaitTime = 0, Output = false }); // UBATT
            _testSteps.Add(new VoltageTestStep() { Channel = 2, Voltage = 2, WaitTime = 0, Output = false }); // IGN
            _testSteps.Add(new VoltageTestStep() { Channel = 3, Voltage = 2, WaitTime = 0, Output = false }); // Cruise Control

            _testSteps.Add(new VoltageTestStep() { Channel = 1, Voltage = 2, WaitTime = 5, Output = false }); // computing time

            // Channel view models are added in device order. RunTestStep relies on this when it
            // maps channel number n to Channels[n - 1].
            foreach (var item in _device.Channels)
            {
                this.Channels.Add(new DP832ChannelViewModel(item));
            }

            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(500);
            _timer.Tick += new EventHandler(_timer_Tick);
            _timer.Start();
        }

        /// <summary>
        /// Only the measured values are re-read here. Voltage, Current and Output update in the
        /// view only when they are set through the view model.
        /// </summary>
        void _timer_Tick(object sender, EventArgs e)
        {
            foreach (var item in Channels)
            {
                item.Refresh();
            }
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
            // The continuation runs only if AutomaticTask throws. It resets the run state that the
            // task would otherwise reset itself and shows the innermost exception's message. A
            // normal finish needs no continuation.
            System.Threading.Tasks.Task.Factory.StartNew(AutomaticTask).ContinueWith(t =>
            {
                this._automaticRunning = false;
                ActualCycle = "";
                NotifyOfPropertyChange(() => CanStartAutomatic);
                NotifyOfPropertyChange(() => CanStopAutomatic);
                System.Windows.MessageBox.Show(t.Exception.GetBaseException().Message);
            }, System.Threading.CancellationToken.None, System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted, System.Threading.Tasks.TaskScheduler.Default);
        }

        public void StopAutomatic()
        {
            this._automaticRunning = false;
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

        System.Collections.ObjectModel.ObservableCollection<VoltageTestStep> _testSteps;

        public System.Collections.ObjectModel.ObservableCollection<VoltageTestStep> TestSteps { get { return this._testSteps; } }

        public bool CanStartAutomatic { get { return !this._automaticRunning; } }
        public bool CanStopAutomatic { get { return this._automaticRunning; } }

        void AutomaticTask()
        {
            // The steps are copied so that edits to TestSteps from the view cannot change the
            // sequence being iterated. The step objects themselves are shared, which lets Active
            // mark the running step in the view.
            var steps = new System.Collections.Generic.List<VoltageTestStep>(TestSteps);
            foreach (var item in steps)
            {
                item.Active = false;
            }

            // The running flag is set inside the task, so CanStartAutomatic turns false only once
            // the task has begun.
            this._automaticRunning = true;
            NotifyOfPropertyChange(() => CanStartAutomatic);
            NotifyOfPropertyChange(() => CanStopAutomatic);

            for (int cycle = 0; cycle < this.CycleCount; cycle++)
            {
                foreach (var item in steps)
                {
                    // A stop request breaks only the inner loop. Every remaining cycle then breaks
                    // at its first step, so no further step runs and the task falls through to the
                    // reset below.
                    if (this._automaticRunning == false)
                        break;
                    // Shown one-based: the first pass reports "1" and the last reports CycleCount.
                    ActualCycle = (cycle + 1).ToString();
                    RunTestStep(item);
                }
            }
            this._automaticRunning = false;
            ActualCycle = "";
            NotifyOfPropertyChange(() => CanStartAutomatic);
            NotifyOfPropertyChange(() => CanStopAutomatic);
        }

        /// <summary>
        /// Steps whose channel is outside 1 to 3 are skipped without setting Active or waiting.
        /// </summary>
        void RunTestStep(VoltageTestStep testStep)
        {
            // 3 is the number of channels
            if (testStep.Channel >= 1 && testStep.Channel <= 3)
            {
                testStep.Active = true;
                int index = testStep.Channel - 1;
                // Output is set before the voltage, both through the channel view model, so the
                // view is notified of each change.
                Channels[index].Output = testStep.Output;
                Channels[index].Voltage = testStep.Voltage;
                // WaitTime counts whole seconds as 1000 ms sleeps on the task thread. A stop
                // request therefore waits for the current step to finish. A WaitTime of 5 blocks
                // for about 5 s, and zero or negative values do not wait at all.
                for (int i = 0; i < testStep.WaitTime; i++)
                {
                    System.Threading.Thread.Sleep(1000);
                }
                testStep.Active = false;
            }
        }

        public void SaveProfile()
        {
            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
            if (dialog.ShowDialog() == true)
            {
                // The current step objects and the cycle count are stored together in one list.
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
                    // Any other loaded type is ignored and leaves the current profile unchanged.
                    // Load or cast errors are reported in a message box.
                    if (loaded is VoltageTestStepList)
                    {
                        _testSteps.Clear();
                        foreach (var item in (VoltageTestStepList)loaded)
                        {
                            // New step objects are built with Active false, so no loaded step
                            // shows as running.
                            _testSteps.Add(new VoltageTestStep() { Channel = item.Channel, Output = item.Output, Voltage = item.Voltage, Active = false, WaitTime = item.WaitTime });
                        }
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

    /// <summary>
    /// Wraps one DP832Channel. The setters write straight through to the device channel and then
    /// notify.
    /// </summary>
    public class DP832ChannelViewModel : Caliburn.Micro.PropertyChangedBase
    {
        readonly DP832Channel _channel;

        public DP832ChannelViewModel(DP832Channel channel)
        {
            _channel = channel;
        }

        public double Voltage
        {
            get { return _channel.Voltage; }
            set
            {
                _channel.Voltage = value;
                NotifyOfPropertyChange(() => Voltage);
            }
        }
        public double Current
        {
            get { return _channel.Current; }
            set
            {
                _channel.Current = value;
                NotifyOfPropertyChange(() => Current);
            }
        }
        public double ActualCurrent { get { return _channel.ActualCurrent; } }
        public double ActualVoltage { get { return _channel.ActualVoltage; } }

        public bool Output
        {
            get { return _channel.Output; }
            set
            {
                _channel.Output = value;
                NotifyOfPropertyChange(() => Output);
            }
        }

        /// <summary>
        /// Replaces the base Refresh, which notifies all properties, with notifications for the two
        /// measured values only.
        /// </summary>
        public override void Refresh()
        {
            NotifyOfPropertyChange(() => ActualCurrent);
            NotifyOfPropertyChange(() => ActualVoltage);
        }
    }
}
