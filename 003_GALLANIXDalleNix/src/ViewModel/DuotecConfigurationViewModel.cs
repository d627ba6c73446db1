/*
 * Binds a DuotecSensor's scan list and configuration to an editing screen. Reads and writes go
 * straight to the sensor's objects, with no local copies. Times are converted between ticks and
 * micro- or nanoseconds by a TimingCalculator built with 48_000_000. ADC levels are converted
 * between digits and percent by a DaltavexAdcCalculator built with 4095. Changes reach the device
 * only through the Download and Flash methods. The scan list can also be edited in a dialog or
 * loaded from and saved to the repository, whose FindName supplies the Name shown.
 */
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using Gallanix.Measurement.Model;
using System;
using System.Diagnostics;
using System.Windows;
namespace GALLANIX.DalleNix.ViewModel
{
    public class DuotecConfigurationViewModel : Screen
    {
        private readonly DuotecSensor _sensor;
        private ScanListEntryRepository _repository;

        public TimingCalculator TimingCalculator { get; set; }

        public DaltavexAdcCalculator AdcCalculator { get; set; }

        public DuotecConfigurationViewModel(DuotecSensor sensor, ScanListEntryRepository repository)
        {
            DisplayName = "Sensor";
            _repository = repository;
            _sensor = sensor;
            TimingCalculator = new TimingCalculator(48_000_000);
            AdcCalculator = new DaltavexAdcCalculator(4095);

            // The distortion option starts switched on only when the start index is below the end
            // index. Equal indices, such as 0 and 0, start it off.
            if (sensor.ScanList.StartIndex < sensor.ScanList.EndIndex)
            {
                _distorionEaterActive = true;
            }
            
        }

        public string ScanListLengthInfo
        {
            get
            {
                return $"Length (max. {_sensor.ScanList.MaximumLength})";
            }
        }

        public uint ActiveScanListLength
        {
            get
            {
                return _sensor.ScanList.Length;
            }
            set
            {
                // A length above the sensor's MaximumScanListLength is ignored, and the
                // notification makes the field snap back. Name is notified too, because the
                // repository's name match depends on the list's contents.
                if (value <= _sensor.MaximumScanListLength)
                {
                    _sensor.ScanList.Length = value;
                }
                
                NotifyOfPropertyChange(() => ActiveScanListLength);
                NotifyOfPropertyChange(() => Name);
            }
        }

        public float CycleTime
        {
            get
            {
                // CycleTime is stored in tenths: a stored 200 is shown as 20.0, rounded to one
                // decimal.
                return (float)Math.Round((float)_sensor.ScanList.CycleTime / 10.0f, 1);
            }
            set
            {
                // Values from 5 to 1000 are stored multiplied by 10, and the cast truncates: 12.34
                // becomes 123. Anything outside that range shows a message and resets the stored
                // value to 200, which displays as 20.0.
                if(value >= 5 && value <= 1000)
                {
                    _sensor.ScanList.CycleTime = (uint)(value * 10.0f);
                } else
                {
                    MessageBox.Show("Das macht keinen Sinn!");
                    _sensor.ScanList.CycleTime = 200;
                }

                NotifyOfPropertyChange(() => CycleTime);
                NotifyOfPropertyChange(() => Name);
            }
        }

        private bool _distorionEaterActive;
        

        public bool DistorionEaterActive
        {
            get
            {
                return _distorionEaterActive;
            }
            set
            {
                // Switching the option off sets both indices to 0. Under the constructor's rule
                // that reads as off again next time. Switching it on leaves the indices as they
                // are.
                _distorionEaterActive = value;
                if (!_distorionEaterActive)
                {
                    DistorionEaterStartIndex = 0;
                    DistorionEaterEndIndex = 0;
                    NotifyOfPropertyChange(() => DistorionEaterStartIndex);
                    NotifyOfPropertyChange(() => DistorionEaterEndIndex);
                }
                NotifyOfPropertyChange("DistorionEaterActive");
            }
        }

        /// <summary>
        /// These index setters write the scan list directly and raise no notification of their own.
        /// </summary>
        public byte DistorionEaterStartIndex
        {
            get
            {
                return _sensor.ScanList.StartIndex;
            }
            set
            {
                _sensor.ScanList.StartIndex = value;
            }
        }

        public byte DistorionEaterEndIndex
        {
            get
            {
                return _sensor.ScanList.EndIndex;
            }
            set
            {
                _sensor.ScanList.EndIndex = value;
            }
        }

        public ushort DacOffValue
        {
            get
            {
                return _sensor.Configuration.DacOffValue;
            }
            set
            {
                _sensor.Configuration.DacOffValue = value;
            }
        }

        public uint CSum
        {
            get
            {
                return _sensor.Configuration.CSum;
            }
            set
            {
                _sensor.Configuration.CSum = value;
            }
        }

        public uint TimerPeriod
        {
            get
            {
                // The getter converts the stored ticks to microseconds. The setter converts back
                // and casts the result to ushort, which keeps only the low 16 bits. Refresh then
                // notifies every property, so the field shows the value as re-read from the stored
                // ticks.
                return TimingCalculator.TicksToMicroSeconds(_sensor.Configuration.TimerPeriod);
            }
            set
            {
                
                _sensor.Configuration.TimerPeriod = (ushort)TimingCalculator.MicroSecondsToTicks(value);
                Refresh();
            }
        }

        public uint TransferOffset
        {
            get
            {
                // This works the same way as TimerPeriod, but in nanoseconds.
                return TimingCalculator.TicksToNanoSeconds(_sensor.Configuration.TransferOffset);
            }
            set
            {
                
                _sensor.Configuration.TransferOffset = (ushort)TimingCalculator.NanoSecondsToTicks(value);
                Refresh();
            }
        }

        public int DischargeTicks
        {
            get
            {
                return _sensor.Configuration.DischargeTicks;
            }
            set
            {
                // The int from the view is cast to ushort, so only its low 16 bits are stored. The
                // same applies to SettlingTicks and DacStepDigits.
                _sensor.Configuration.DischargeTicks = (ushort)value;
            }
        }

        public int AdcLevelCompensate
        {
            get
            {
                // Both ADC levels are shown as percentages and stored as digits through
                // AdcCalculator. The setter casts the digits to ushort.
                return AdcCalculator.DigitsToPercent(_sensor.Configuration.AdcLevelCompensate);
            }
            set
            {
                _sensor.Configuration.AdcLevelCompensate = (ushort)AdcCalculator.PercentToDigits(value);
            }
        }

        public int AdcLevelStop
        {
            get
            {
                return AdcCalculator.DigitsToPercent(_sensor.Configuration.AdcLevelStop);
            }
            set
            {
                _sensor.Configuration.AdcLevelStop = (ushort)AdcCalculator.PercentToDigits(value);
            }
        }

        public int SettlingTicks
        {
            get
            {
                return _sensor.Configuration.SettlingTicks;
            }
            set
            {
                _sensor.Configuration.SettlingTicks = (ushort)value;
            }
        }

        public int DacStepDigits
        {
            get
            {
                return _sensor.Configuration.DacStepDigits;
            }
            set
            {
                _sensor.Configuration.DacStepDigits = (ushort)value;
            }
        }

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

        public void SaveDaltavexScanList()
        {
            _sensor.FlashDaltavexScanList();
        }

        public void ShowHelp()
        {
            Process p = Process.Start("help_timing.png");
        }
        public void EditScanList()
        {
            // The editor works on the sensor's own ScanList object. Once the dialog closes, only
            // Name needs re-reading.
            ScanListEditorViewModel vm = new ScanListEditorViewModel(_sensor.ScanList, _repository);
            IWindowManager wndManager = new WindowManager();
            wndManager.ShowDialog(vm);
            NotifyOfPropertyChange(() => Name);
        }

        public string Name
        {
            get
            {
                return _repository.FindName(_sensor.ScanList);
            }
        }

        public void LoadScanList()
        {
            ScanListSelectionViewModel vm = new ScanListSelectionViewModel();
            vm.ScanLists = _repository.ScanLists;
            // The selection is applied only when the dialog reports a positive result and a
            // non-empty list name.
            IoC.Get<IWindowManager>().ShowDialog(vm);
            if(vm.Result && !string.IsNullOrEmpty(vm.SelectedScanList))
            {
                ApplyScanList(_repository.LoadScanList(vm.SelectedScanList));
                NotifyOfPropertyChange(() => Name);
            }
        }

        /// <summary>
        /// Loaded values are copied into the sensor's existing entries instead of replacing its
        /// list, so objects already bound elsewhere stay the same. Entries beyond the loaded length
        /// keep their old contents. The sensor's list must have at least that many entries.
        /// </summary>
        private void ApplyScanList(ScanList2 scanList)
        {
            _sensor.ScanList.Length = scanList.Length;
            _sensor.ScanList.CycleTime = scanList.CycleTime;
            for(int i = 0;i < scanList.Length; i++)
            {
                ApplyScanListEntry(i, scanList.Entries[i]);
            }
            // The loop bypasses the property setters, so the two summary properties are notified
            // here.
            NotifyOfPropertyChange(() => CycleTime);
            NotifyOfPropertyChange(() => ActiveScanListLength);
        }

        private void ApplyScanListEntry(int index, ScanListEntry2 entry)
        {
            var existingEntry = _sensor.ScanList.Entries[index];
            existingEntry.MeasurementType = entry.MeasurementType;
            existingEntry.FilterLength = entry.FilterLength;
            existingEntry.Options = entry.Options;
            existingEntry.Parameters = entry.Parameters;
            
            // Both channel loops count the existing entry's channels. The loaded entry needs at
            // least as many, and any extra loaded channels are ignored.
            for (int i = 0; i < existingEntry.DynamicChannels.Count; i++)
            {
                existingEntry.DynamicChannels[i].Function = entry.DynamicChannels[i].Function;
            }
            for (int i = 0; i < existingEntry.StaticChannels.Count; i++)
            {
                existingEntry.StaticChannels[i].Function = entry.StaticChannels[i].Function;
            }
        }

        public void SaveScanList()
        {
            var vm = new TextInputDialogViewModel();
            vm.Question = "Scanlist name:";
            IoC.Get<IWindowManager>().ShowDialog(vm);
            if (vm.Result)
            {
                string fileName = vm.Answer;
                // An empty name shows a message and returns before saving, without re-reading
                // Name.
                if (string.IsNullOrEmpty(fileName))
                {
                    MessageBox.Show("Depp ... der Name sollte nicht leer sein!");
                    return;
                }
                // If the name is already in the repository, the user must confirm; answering No
                // keeps the stored list.
                if (_repository.EntryExists(fileName))
                {
                    var res = MessageBox.Show("File already exists. Overwrite?", "", MessageBoxButton.YesNo);
                    if (res == MessageBoxResult.No)
                    {
                        return;
                    }
                }
                _repository.Save(_sensor.ScanList, fileName);
            }
            // This runs both after a save and after the dialog is cancelled.
            NotifyOfPropertyChange(() => Name);
        }

        /// <summary>
        /// Returns a fixed verbatim string of comma-separated numbers spread over several lines;
        /// nothing in this class parses it.
        /// </summary>
        public string DistortionEeaterList
        {
            get
            {
              return
@"19,70,107,185,27,89,120,180,32,76,152,213,67,100,176,190,
6,58,95,180,47,103,142,178,28,100,168,219,40,107,152,230,
16,62,135,171,55,92,152,206,19,115,151,207,62,100,151,207,
25,54,142,164,7,77,137,200,22,85,127,186,39,102,181,222,
42,89,99,171,56,98,126,169,42,89,123,183,53,107,160,207,
25,64,105,151,29,83,112,170,25,118,166,178,55,115,148,200,
37,91,118,157,54,98,149,202,52,94,126,180,80,116,158,194,
22,60,127,149,18,69,112,164,63,91,123,197,67,99,139,182,
34,85,141,176,46,89,110,186,48,80,134,181,69,109,151,200,
17,67,118,172,18,70,154,161,31,87,140,203,73,114,158,226,
42,55,95,156,10,70,119,206,36,108,121,199,57,102,165,228,
12,82,141,173,38,94,124,159,22,73,148,198,33,101,160,218,
19,81,109,182,11,62,122,159,45,97,151,209,75,107,168,220,
0,55,124,179,23,84,113,177,62,81,142,212,79,96,180,217,
9,91,98,173,20,60,109,164,42,101,124,209,38,130,161,191,
34,72,96,184,47,98,132,190,52,116,144,217,81,101,139,217";
            }
        }
    }
}
