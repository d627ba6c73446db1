/*
 * Lets the user edit a sensor's stored configuration and default scan list, and sends them to the
 * device through the sensor's download and flash calls. Some properties read and write
 * `_sensor.DaltavexConfiguration` unchanged. Time fields are stored as ticks but shown in micro-
 * or nanoseconds, converted through `TimingCalculator`. ADC levels are stored as digits but shown
 * as percent, converted through `AdcCalculator`. Both calculators are built once in the
 * constructor. `LoadDefaults` writes fixed values through these same properties, so they go
 * through the same conversions as user edits.
 */
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using Gallanix.Measurement.Model;

namespace GALLANIX.DalleNix.ViewModel
{
    public class DaltavexConfigurationViewModel : Screen
    {
        /// <summary>
        /// Shared with the calculators and the scan list view model. All edits write into this
        /// sensor's configuration object and scan list rather than into a copy held here.
        /// </summary>
        readonly DaltavexSensor _sensor;
        public DaltavexConfigurationViewModel(DaltavexSensor sensor)
        {
            this.DisplayName = "Sensor";
            this._sensor = sensor;
            // The timing calculator is given the configuration object itself. Every later
            // tick/time conversion in this class goes through it.
            TimingCalculator = new DaltavexTimingCalculator(sensor.DaltavexConfiguration);
            AdcCalculator = DaltavexAdcCalculator.Create(sensor);
            // The scan list editor works on the sensor's own scan list. `MaximumScanListLength` is
            // passed as its upper bound.
            ScanListViewModel = new ScanListViewModel(_sensor.ScanList, _sensor.MaximumScanListLength);
        }

        public DaltavexTimingCalculator TimingCalculator { get; set; }
        public DaltavexAdcCalculator AdcCalculator { get; set; }

        #region Properties
        /// <summary>
        /// Pass-through setters like this one raise no change notification. Code that writes them
        /// in code, such as `LoadDefaults`, must notify for itself.
        /// </summary>
        public int MaximumSteps
        {
            get => _sensor.DaltavexConfiguration.MaximumSteps;
            set => _sensor.DaltavexConfiguration.MaximumSteps = value;
        }
        public uint CSum
        {
            get => _sensor.DaltavexConfiguration.CSum;
            set => _sensor.DaltavexConfiguration.CSum = value;
        }
        public int CSumUnit
        {
            get => _sensor.DaltavexConfiguration.CSumUnit;
            set => _sensor.DaltavexConfiguration.CSumUnit = value;
        }
        /// <summary>
        /// Setting the period goes to the timing calculator, not to the configuration directly.
        /// `Refresh()` then raises change for every property, so each microsecond and nanosecond
        /// value is read again through the calculator with the new period.
        /// </summary>
        public int TimerPeriod
        {
            get => TimingCalculator.TimerPeriod;
            set
            {
                TimingCalculator.TimerPeriod = value;
                Refresh();
            }
        }
        /// <summary>
        /// The view works in microseconds while the configuration keeps ticks. The setter converts
        /// to ticks and the getter converts back, so the value shown is whatever the stored ticks
        /// convert to.
        /// </summary>
        public int DischargeTicks
        {
            get => TimingCalculator.TicksToMicroSeconds(_sensor.DaltavexConfiguration.DischargeTicks);
            set => _sensor.DaltavexConfiguration.DischargeTicks = TimingCalculator.MicroSecondsToTicks(value);
        }
        /// <summary>
        /// Shown as a percent of the ADC range, stored as digits. `AdcCalculator.PercentToDigits`
        /// and `DigitsToPercent` do the mapping in each direction.
        /// </summary>
        public int AdcLevelCompensate
        {
            get => AdcCalculator.DigitsToPercent(_sensor.DaltavexConfiguration.AdcLevelCompensate);
            set => _sensor.DaltavexConfiguration.AdcLevelCompensate = AdcCalculator.PercentToDigits(value);
        }
        public int AdcLevelStop
        {
            get => AdcCalculator.DigitsToPercent(_sensor.DaltavexConfiguration.AdcLevelStop);
            set => _sensor.DaltavexConfiguration.AdcLevelStop = AdcCalculator.PercentToDigits(value);
        }
        public int SettlingTicks
        {
            get => TimingCalculator.TicksToMicroSeconds(_sensor.DaltavexConfiguration.SettlingTicks);
            set => _sensor.DaltavexConfiguration.SettlingTicks = TimingCalculator.MicroSecondsToTicks(value);
        }
        public int DacStepPercent
        {
            get => _sensor.DaltavexConfiguration.DacStepPercent;
            set => _sensor.DaltavexConfiguration.DacStepPercent = value;
        }
        public int K1DischargeTicks
        {
            get => TimingCalculator.TicksToMicroSeconds(_sensor.DaltavexConfiguration.K1DischargeTicks);
            set => _sensor.DaltavexConfiguration.K1DischargeTicks = TimingCalculator.MicroSecondsToTicks(value);
        }
        public int K3DischargeTicks
        {
            get => TimingCalculator.TicksToMicroSeconds(_sensor.DaltavexConfiguration.K3DischargeTicks);
            set => _sensor.DaltavexConfiguration.K3DischargeTicks = TimingCalculator.MicroSecondsToTicks(value);
        }
        public int K3DacStepPercent
        {
            get => _sensor.DaltavexConfiguration.K3DacStepPercent;
            set => _sensor.DaltavexConfiguration.K3DacStepPercent = value;
        }
        public int K3SettlingTicks
        {
            get => TimingCalculator.TicksToMicroSeconds(_sensor.DaltavexConfiguration.K3SettlingTicks);
            set => _sensor.DaltavexConfiguration.K3SettlingTicks = TimingCalculator.MicroSecondsToTicks(value);
        }
        /// <summary>
        /// Unlike the microsecond fields, the two transfer-time values are converted with the
        /// nanosecond helpers of the same calculator.
        /// </summary>
        public int TTShortTime
        {
            get => TimingCalculator.TicksToNanoSeconds(_sensor.DaltavexConfiguration.TTShortTime);
            set => _sensor.DaltavexConfiguration.TTShortTime = TimingCalculator.NanoSecondsToTicks(value);
        }
        public int TTLongTime
        {
            get => TimingCalculator.TicksToNanoSeconds(_sensor.DaltavexConfiguration.TTLongTime);
            set => _sensor.DaltavexConfiguration.TTLongTime = TimingCalculator.NanoSecondsToTicks(value);
        }
        public int TTStepCount
        {
            get => _sensor.DaltavexConfiguration.TTStepCount;
            set => _sensor.DaltavexConfiguration.TTStepCount = value;
        }
        #endregion
        #region Methods
        /// <summary>
        /// Sends the current configuration to the sensor. The separate flash method is the one that
        /// stores it.
        /// </summary>
        public void DownloadDaltavexConfiguration()
        {
            _sensor.DownloadDaltavexConfiguration();
        }
        public void FlashDaltavexConfiguration()
        {
            _sensor.FlashDaltavexConfiguration();
        }
        public void DownloadDaltavexScanList()
        {
            _sensor.DownloadScanList();
        }
        /// <summary>
        /// Despite its name, this calls the sensor's flash method for the scan list, pairing with
        /// `DownloadDaltavexScanList` as the configuration methods pair.
        /// </summary>
        public void SaveDaltavexScanList()
        {
            _sensor.FlashDaltavexScanList();
        }
        #endregion 
        ScanListViewModel _scanListViewModel;
        public ScanListViewModel ScanListViewModel
        {
            get => _scanListViewModel;
            // Replacing the editor raises a change so a bound view shows the new instance.
            set
            {
                _scanListViewModel = value;
                NotifyOfPropertyChange(() => ScanListViewModel);
            }
        }

        /// <summary>
        /// Restores fixed factory values and a seven-entry scan list. Each property assignment is
        /// followed by its own `NotifyOfPropertyChange`, because most setters raise none. Only
        /// `TimerPeriod` refreshes by itself.
        /// </summary>
        public void LoadDefaults()
        {
            MaximumSteps = 1000;
            NotifyOfPropertyChange(() => MaximumSteps);
            CSum = 2200;
            NotifyOfPropertyChange(() => CSum);
            CSumUnit = -13;
            NotifyOfPropertyChange(() => CSumUnit);
            // `TimerPeriod` is set before any microsecond or nanosecond value. The later
            // conversions to ticks then use the period just set, not the previous one.
            TimerPeriod = 100;
            NotifyOfPropertyChange(() => TimerPeriod);
            DischargeTicks = 5000;
            NotifyOfPropertyChange(() => DischargeTicks);
            // 50 and 80 are percent values here. `PercentToDigits` turns them into ADC digits
            // before they are stored.
            AdcLevelCompensate = 50;
            NotifyOfPropertyChange(() => AdcLevelCompensate);
            AdcLevelStop = 80;
            NotifyOfPropertyChange(() => AdcLevelStop);
            SettlingTicks = 200;
            NotifyOfPropertyChange(() => SettlingTicks);
            DacStepPercent = 25;
            NotifyOfPropertyChange(() => DacStepPercent);
            TTStepCount = 70;
            NotifyOfPropertyChange(() => TTStepCount);
            TTShortTime = 500;
            NotifyOfPropertyChange(() => TTShortTime);
            TTLongTime = 5000;
            NotifyOfPropertyChange(() => TTLongTime);
            K1DischargeTicks = 1000;
            NotifyOfPropertyChange(() => K1DischargeTicks);
            K3DischargeTicks = 2000;
            NotifyOfPropertyChange(() => K3DischargeTicks);
            K3DacStepPercent = 25;
            NotifyOfPropertyChange(() => K3DacStepPercent);
            K3SettlingTicks = 1000;
            NotifyOfPropertyChange(() => K3SettlingTicks);

            // The indexing below reaches entries 0 to 6, so it relies on the list holding seven
            // entries after this assignment.
            ScanListViewModel.Length = 7;
            // Default list: entries 0 to 4 are Daltavex2Diff, 5 is TransferTimeShort and 6 is
            // TransferTimeLong, all with the DAC off. StepsFromPrevious is false only on entries
            // 0, 5 and 6.
            ScanListViewModel.ScanListEntries[0].Entry.DaltavexType = DaltavexType.Daltavex2Diff;
            ScanListViewModel.ScanListEntries[0].Entry.Electrode1 = 1;
            ScanListViewModel.ScanListEntries[0].Entry.Electrode2 = 0;
            ScanListViewModel.ScanListEntries[0].Entry.Electrode3 = 1;
            ScanListViewModel.ScanListEntries[0].Entry.Electrode4 = 3;
            ScanListViewModel.ScanListEntries[0].Entry.StepsFromPrevious = false;
            ScanListViewModel.ScanListEntries[0].Entry.DacMode = Gallanix.Measurement.Model.DacMode.Off;
            ScanListViewModel.ScanListEntries[1].Entry.DaltavexType = DaltavexType.Daltavex2Diff;
            ScanListViewModel.ScanListEntries[1].Entry.Electrode1 = 0;
            ScanListViewModel.ScanListEntries[1].Entry.Electrode2 = 1;
            ScanListViewModel.ScanListEntries[1].Entry.Electrode3 = 0;
            ScanListViewModel.ScanListEntries[1].Entry.Electrode4 = 3;
            ScanListViewModel.ScanListEntries[1].Entry.StepsFromPrevious = true;
            ScanListViewModel.ScanListEntries[1].Entry.DacMode = Gallanix.Measurement.Model.DacMode.Off;
            ScanListViewModel.ScanListEntries[2].Entry.DaltavexType = DaltavexType.Daltavex2Diff;
            ScanListViewModel.ScanListEntries[2].Entry.Electrode1 = 1;
            ScanListViewModel.ScanListEntries[2].Entry.Electrode2 = 2;
            ScanListViewModel.ScanListEntries[2].Entry.Electrode3 = 0;
            ScanListViewModel.ScanListEntries[2].Entry.Electrode4 = 3;
            ScanListViewModel.ScanListEntries[2].Entry.StepsFromPrevious = true;
            ScanListViewModel.ScanListEntries[2].Entry.DacMode = Gallanix.Measurement.Model.DacMode.Off;
            ScanListViewModel.ScanListEntries[3].Entry.DaltavexType = DaltavexType.Daltavex2Diff;
            ScanListViewModel.ScanListEntries[3].Entry.Electrode1 = 1;
            ScanListViewModel.ScanListEntries[3].Entry.Electrode2 = 0;
            ScanListViewModel.ScanListEntries[3].Entry.Electrode3 = 1;
            ScanListViewModel.ScanListEntries[3].Entry.Electrode4 = 3;
            ScanListViewModel.ScanListEntries[3].Entry.StepsFromPrevious = true;
            ScanListViewModel.ScanListEntries[3].Entry.DacMode = Gallanix.Measurement.Model.DacMode.Off;
            ScanListViewModel.ScanListEntries[4].Entry.DaltavexType = DaltavexType.Daltavex2Diff;
            ScanListViewModel.ScanListEntries[4].Entry.Electrode1 = 0;
            ScanListViewModel.ScanListEntries[4].Entry.Electrode2 = 2;
            ScanListViewModel.ScanListEntries[4].Entry.Electrode3 = 1;
            ScanListViewModel.ScanListEntries[4].Entry.Electrode4 = 3;
            ScanListViewModel.ScanListEntries[4].Entry.StepsFromPrevious = true;
            ScanListViewModel.ScanListEntries[4].Entry.DacMode = Gallanix.Measurement.Model.DacMode.Off;
            ScanListViewModel.ScanListEntries[5].Entry.DaltavexType = DaltavexType.TransferTimeShort;
            ScanListViewModel.ScanListEntries[5].Entry.Electrode1 = 1;
            ScanListViewModel.ScanListEntries[5].Entry.Electrode2 = 2;
            ScanListViewModel.ScanListEntries[5].Entry.Electrode3 = 1;
            ScanListViewModel.ScanListEntries[5].Entry.Electrode4 = 3;
            ScanListViewModel.ScanListEntries[5].Entry.StepsFromPrevious = false;
            ScanListViewModel.ScanListEntries[5].Entry.DacMode = Gallanix.Measurement.Model.DacMode.Off;
            ScanListViewModel.ScanListEntries[6].Entry.DaltavexType = DaltavexType.TransferTimeLong;
            ScanListViewModel.ScanListEntries[6].Entry.Electrode1 = 1;
            ScanListViewModel.ScanListEntries[6].Entry.Electrode2 = 2;
            ScanListViewModel.ScanListEntries[6].Entry.Electrode3 = 1;
            ScanListViewModel.ScanListEntries[6].Entry.Electrode4 = 3;
            ScanListViewModel.ScanListEntries[6].Entry.StepsFromPrevious = false;
            ScanListViewModel.ScanListEntries[6].Entry.DacMode = Gallanix.Measurement.Model.DacMode.Off;
            // The entry fields above are written directly on each `Entry` and raise nothing. The
            // list and then every entry are refreshed so the view shows the new values.
            ScanListViewModel.Refresh();
            foreach (var item in ScanListViewModel.ScanListEntries)
            {
                item.Refresh();
            }
        }
    }
}
