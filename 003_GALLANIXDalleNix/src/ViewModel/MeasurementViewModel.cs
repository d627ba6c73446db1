/*
 * Describes one measurement: its name, comment, chosen trigger, the checked signals in its own
 * signal tree, free-form metadata, and optional delayed-start and auto-stop timers.
 * StartMeasurement builds a Measurement from these settings, writes header metadata into it and
 * starts it either at once or when the delayed-start timer fires. The auto-stop timer calls
 * StopMeasurement. The private _measurement field holds the running state: CanStart, CanStop,
 * State and TimeRunning are all derived from whether it is null, and Refresh after start and stop
 * notifies the view of every property.
 */
using Caliburn.Micro;
using GALLANIX.DalleNix.Properties;
using Gallanix.Logging;
using SignalManagement;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;

namespace GALLANIX.DalleNix.ViewModel
{
    public class MeasurementViewModel : Screen
    {
        public SignalManagerTreeViewModel SignalManagerTreeViewModel { get; set; }
        ITriggerSource _triggerSource;
        string _name;
        string _comment;
        bool _includeDeviceNames;
        bool _isMeasurementActive;
        /// <summary>
        /// Non-null from the moment StartMeasurement passes the trigger check until
        /// StopMeasurement. During a delayed start it is already set, although Start has not yet
        /// been called.
        /// </summary>
        Measurement _measurement;
        /// <summary>
        /// Both timers are one-shot. Their tick handlers detach, stop and null them, and
        /// StopMeasurement does the same if they are still pending.
        /// </summary>
        private DispatcherTimer _autoStopTimer;
        private DispatcherTimer _delayedStartTimer;
        private int _autoStopSeconds = 60;
        private int _delayedStartSeconds = 60;
        private bool _autoStop;
        private bool _delayedStart;
        public ObservableCollection<MeasurementMetadata> Metadatas { get; set; } = new ObservableCollection<MeasurementMetadata>();

        public string Comment
        {
            get { return _comment; }
            set
            {
                _comment = value;
                NotifyOfPropertyChange(() => Comment);
            }
        }

        public bool IncludeDeviceNames
        {
            get { return _includeDeviceNames; }
            set
            {
                _includeDeviceNames = value;
                NotifyOfPropertyChange(() => IncludeDeviceNames);
            }
        }

        /// <summary>
        /// Set at the top of StartMeasurement, before the trigger check. With a delayed start, the
        /// elapsed time shown therefore includes the waiting period.
        /// </summary>
        public DateTime StartTime { get; set; }

        public bool DelayedStart
        {
            get { return _delayedStart; }
            set
            {
                if (value == _delayedStart) return;
                _delayedStart = value;
                NotifyOfPropertyChange(() => DelayedStart);
            }
        }

        public bool IsMeasurementActive
        {
            get { return _isMeasurementActive; }
            set
            {
                _isMeasurementActive = value;
                NotifyOfPropertyChange(() => IsMeasurementActive);
            }
        }

        public bool AutoStop
        {
            get { return _autoStop; }
            set
            {
                if (value == _autoStop) return;
                _autoStop = value;
                NotifyOfPropertyChange("AutoStop");
            }
        }

        public int AutoStopSeconds
        {
            get { return _autoStopSeconds; }
            set
            {
                _autoStopSeconds = value;
                NotifyOfPropertyChange(() => AutoStopSeconds);
            }
        }

        public int DelayedStartSeconds
        {
            get { return _delayedStartSeconds; }
            set
            {
                _delayedStartSeconds = value;
                NotifyOfPropertyChange(() => DelayedStartSeconds);
            }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                NotifyOfPropertyChange("Name");
            }
        }

        public MeasurementViewModel()
        {
            DisplayName = "Measurement";
            this.SignalManagerTreeViewModel = new SignalManagerTreeViewModel();
        }

        /// <summary>
        /// Snapshot of the signal manager's trigger sources, taken when the view model is
        /// constructed, so ISignalManager must already be registered in IoC by then. Update
        /// replaces the snapshot to pick up later changes.
        /// </summary>
        BindableCollection<ITriggerSource> _triggerSources = new BindableCollection<ITriggerSource>(IoC.Get<ISignalManager>().TriggerSources);
        public BindableCollection<ITriggerSource> TriggerSources
        {
            get
            {
                return _triggerSources;
            }
            set
            {
                _triggerSources = value;
                NotifyOfPropertyChange(() => TriggerSources);
            }
        }

        public ITriggerSource TriggerSource
        {
            get { return _triggerSource; }
            set
            {
                _triggerSource = value;
                NotifyOfPropertyChange("TriggerSource");
            }
        }

        /// <summary>
        /// Rebuilds the signal tree and the trigger list from the current signal manager state.
        /// TriggerSource itself is left as it was, even if it is not in the new list.
        /// </summary>
        public void Update()
        {
            this.SignalManagerTreeViewModel.Update();
            TriggerSources = new BindableCollection<ITriggerSource>(IoC.Get<ISignalManager>().TriggerSources);
            NotifyOfPropertyChange(() => TriggerSources);
        }

        /// <summary>
        /// Both guards read only _measurement, so the view sees them change after the Refresh call
        /// in StartMeasurement or StopMeasurement.
        /// </summary>
        public bool CanStart
        {
            get { return _measurement == null; }
        }

        public bool CanStop
        {
            get { return _measurement != null; }
        }

        public string State
        {
            get
            {
                if (_measurement != null) return "Running";
                return "Stopped";
            }
        }

        /// <summary>
        /// Formats the hour, minute and second components of the time since StartTime; for example,
        /// 1 h 2 min 5 s gives 01:02:05. Whole days are not part of the text. The value is
        /// recomputed on every read.
        /// </summary>
        public string TimeRunning
        {
            get
            {
                if (_measurement != null)
                {
                    var dt = DateTime.Now.Subtract(StartTime);
                    return string.Format("{0:00}:{1:00}:{2:00}", dt.Hours, dt.Minutes, dt.Seconds);
                }
                else
                {
                    return "-";
                }
            }
        }

        private static ILogger Logger = Logger<MeasurementViewModel>.Create();
        public void StartMeasurement()
        {
            // Distinct signal sources that contributed at least one checked signal; used
            // afterwards to collect per-source metadata.
            var allSources = new List<ISignalSource>();
            var allTriggers = new List<ITriggerSource>();
            StartTime = DateTime.Now;

            // Without a trigger, nothing is created and no timer is started, so the method can be
            // called again once a trigger is chosen.
            if (TriggerSource == null)
            {
                MessageBox.Show("Select a trigger!");
                return;
            }
            Logger.Info($"StartMeasurement {Name}\tDS:{DelayedStart}:{DelayedStartSeconds}\tAS:{AutoStop}:{AutoStopSeconds}\tTrigger:{TriggerSource.TriggerSourceName}");

            // Auto stop counts from the click, so a delayed start's wait is added. With both
            // values at 60 seconds the timer fires after 120 seconds, leaving 60 seconds of actual
            // measuring. A value of zero or less disables auto stop.
            if (AutoStop && AutoStopSeconds > 0)
            {
                _autoStopTimer = new DispatcherTimer();
                _autoStopTimer.Interval = TimeSpan.FromSeconds(AutoStopSeconds + (DelayedStart ? DelayedStartSeconds : 0));
                _autoStopTimer.Tick += _autoStopTimer_Tick;
                _autoStopTimer.Start();
            }

            _measurement = new Measurement(Name);


            if (TriggerSource != null)
            {
                if (!allTriggers.Contains(TriggerSource)) allTriggers.Add(TriggerSource);
                TriggerSource.Subscribe(_measurement);
            }
            // The logging directory is read from the application settings at each start.
            _measurement.LoggingDirectory = Settings.Default.LoggingDirectory;

            // Only direct children of each source are examined; a child counts when it is a
            // SignalViewModel whose IsChecked equals true.
            foreach (var sourceViewModel in SignalManagerTreeViewModel.SignalSources)
            {
                foreach (var child in sourceViewModel.Children)
                {
                    var signalViewModel = child as SignalViewModel;
                    if (signalViewModel != null && child.IsChecked == true)
                    {
                        _measurement.AddSignal(signalViewModel.Signal);
                        if (!allSources.Contains(sourceViewModel.Source)) allSources.Add(sourceViewModel.Source);
                    }
                }
            }

            // Header lines follow a fixed order: a banner, then name, date and time, comment and
            // trigger, then the user's name/value pairs, and finally each source's own metadata. A
            // null Comment leaves an empty value after the tab.
            _measurement.Metadata.Add("Measurement by DaltavexSuite ");
            _measurement.Metadata.Add("Name:\t" + Name);
            _measurement.Metadata.Add("Date:\t" + DateTime.Now.ToShortDateString() + "\t" + DateTime.Now.ToLongTimeString());
            _measurement.Metadata.Add("Comment:\t" + Comment);
            _measurement.Metadata.Add("Trigger:\t" + TriggerSource.TriggerSourceName);


            // Each user pair becomes one line: for example, Name Batch and Value 7 give Batch, a
            // colon, a tab, then 7.
            foreach (var md in Metadatas)
            {
                _measurement.Metadata.Add(md.Name + ":\t" + md.Value);
            }

            // Sources implementing IHaveMeasurementMetadata add a bracketed heading with their
            // name, followed by their lines indented by one tab. Other sources add nothing.
            foreach (var source in allSources)
            {
                if (source is IHaveMeasurementMetadata)
                {
                    var haveMeasurementMetadata = source as IHaveMeasurementMetadata;
                    _measurement.Metadata.Add("Metadata from [" + source.Name + "]");
                    foreach (var m in haveMeasurementMetadata.GetMetadata())
                    {
                        _measurement.Metadata.Add("\t" + m);
                    }
                }
            }

            _measurement.IncludeDeviceNames = IncludeDeviceNames;

            // In both branches IsMeasurementActive becomes true at once; only the trigger start
            // and Measurement.Start are postponed. In the immediate case the trigger is started
            // before the measurement.
            if (!DelayedStart)
            {
                IsMeasurementActive = true;
                TriggerSource?.StartTrigger();
                _measurement.Start();
            }
            else
            {
                IsMeasurementActive = true;
                _delayedStartTimer = new DispatcherTimer();
                _delayedStartTimer.Interval = TimeSpan.FromSeconds(DelayedStartSeconds);
                _delayedStartTimer.Tick += _delayedStartTimer_Tick;
                _delayedStartTimer.Start();
            }

            this.Refresh();
        }

        /// <summary>
        /// Fires once after DelayedStartSeconds. The timer is torn down first so it cannot tick
        /// again; then the trigger and the prepared measurement are started in the same order as on
        /// the immediate path.
        /// </summary>
        private void _delayedStartTimer_Tick(object sender, EventArgs e)
        {
            Logger.Debug("Enter - _delayedStartTimer_Tick " + Name);
            _delayedStartTimer.Tick -= _delayedStartTimer_Tick;
            _delayedStartTimer.Stop();
            _delayedStartTimer = null;

            TriggerSource?.StartTrigger();
            _measurement.Start();
            Logger.Debug("Leave - _delayedStartTimer_Tick " + Name);
        }

        /// <summary>
        /// Fires once. The timer is detached and nulled before StopMeasurement runs, so
        /// StopMeasurement finds no auto-stop timer left to clean up.
        /// </summary>
        private void _autoStopTimer_Tick(object sender, EventArgs e)
        {
            Logger.Debug("Enter - _autoStopTimer_Tick " + Name);
            _autoStopTimer.Tick -= _autoStopTimer_Tick;
            _autoStopTimer.Stop();
            _autoStopTimer = null;

            StopMeasurement();
            Logger.Debug("Leave - _autoStopTimer_Tick " + Name);
        }

        /// <summary>
        /// Cancels any pending delayed start or auto stop, stops the trigger and then the
        /// measurement, and clears _measurement so CanStart becomes true again. With nothing
        /// running, it only stops the selected trigger and refreshes the view.
        /// </summary>
        public void StopMeasurement()
        {
            if (_delayedStartTimer != null)
            {
                _delayedStartTimer.Tick -= _delayedStartTimer_Tick;
                _delayedStartTimer.Stop();
                _delayedStartTimer = null;
            }

            if (_autoStopTimer != null)
            {
                _autoStopTimer.Tick -= _autoStopTimer_Tick;
                _autoStopTimer.Stop();
                _autoStopTimer = null;
            }

            TriggerSource?.StopTrigger();
            _measurement?.Stop();
            _measurement = null;
            IsMeasurementActive = false;
            this.Refresh();
        }
    }

}
