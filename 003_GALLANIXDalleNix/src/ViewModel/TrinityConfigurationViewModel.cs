/*
 * Binds a configuration screen to one TrinitySensor and mostly reads and writes the sensor's
 * ScanList, Configuration and CortecConfiguration objects directly through properties, so most
 * edits land on the sensor at once. Timing values are shown in microseconds or nanoseconds and ADC
 * levels in percent, using TimingCalculator and DaltavexAdcCalculator, while the sensor stores
 * ticks and digits. Scan lists are named by, loaded from and saved to the ScanListEntryRepository,
 * and loading copies field values into the sensor's existing entries. Download and flash actions
 * only forward to the sensor, and setters raise change notifications so the view rereads dependent
 * values such as Name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using Gallanix.Measurement.Model;


namespace GALLANIX.DalleNix.ViewModel
{
    public class TrinityConfigurationViewModel : Screen
    {
        /// <summary>
        /// The sensor that the properties read and write; being readonly, it is the same instance
        /// for the screen's whole lifetime.
        /// </summary>
        private readonly TrinitySensor _sensor;
        /// <summary>
        /// Supplies scan list names and stored scan lists for Name, LoadScanList, SaveScanList and
        /// the editor dialog.
        /// </summary>
        private ScanListEntryRepository _repository;
        /// <summary>
        /// Only view state: the sensor stores the start and end indexes, not this flag, which
        /// starts true when the sensor's StartIndex is below its EndIndex.
        /// </summary>
        private bool _distorionEaterActive;
        private int _prbsBitTime;


        /// <summary>
        /// Converts between sensor ticks and the microsecond and nanosecond values shown for
        /// TimerPeriod and TransferOffset.
        /// </summary>
        public TimingCalculator TimingCalculator { get; set; }
        /// <summary>
        /// Converts stored ADC digits to and from the percent shown for AdcLevelCompensate and
        /// AdcLevelStop.
        /// </summary>
        public DaltavexAdcCalculator AdcCalculator { get; set; }


        /// <summary>
        /// Choices for SelectedPreset; each supplies the ToggleMask, StartState and Length written
        /// into CortecConfiguration, and none sets Bittime.
        /// </summary>
        public IEnumerable<WaveformPreset> WaveformPresets { get; } = new List<WaveformPreset>
        {
            new WaveformPreset { Name = "8 Bit, PRBS",  ToggleMask = 184,  StartState = 85,    Length = 255   },
            new WaveformPreset { Name = "8 Bit, RECT",  ToggleMask = 2,    StartState = 2,     Length = 255   },
            new WaveformPreset { Name = "10 Bit, PRBS", ToggleMask = 576,  StartState = 341,   Length = 1023  },
            new WaveformPreset { Name = "10 Bit, RECT", ToggleMask = 2,    StartState = 2,     Length = 1023  },
            new WaveformPreset { Name = "12 Bit, PRBS", ToggleMask = 3592, StartState = 3297,  Length = 4095  },
            new WaveformPreset { Name = "12 Bit, RECT", ToggleMask = 2,    StartState = 2,     Length = 4095  },
            new WaveformPreset { Name = "14 Bit, PRBS", ToggleMask = 14338,StartState = 21845, Length = 16383 },
            new WaveformPreset { Name = "14 Bit, RECT", ToggleMask = 2,    StartState = 2,     Length = 16383 },
            new WaveformPreset { Name = "16 Bit, PRBS", ToggleMask = 46080,StartState = 44257, Length = 65535 },
            new WaveformPreset { Name = "16 Bit, RECT", ToggleMask = 2,    StartState = 2,     Length = 65535 }
        };

        /// <summary>
        /// Remembers the last preset picked in the view; it is never read back from the sensor, so
        /// it can disagree with the Prbs values after manual edits or LoadDefaults.
        /// </summary>
        private WaveformPreset _selectedPreset;

        public TrinityConfigurationViewModel(TrinitySensor sensor, ScanListEntryRepository repository)
        {
            _repository = repository;
            _sensor = sensor;

            // Both calculators are publicly settable, so the conversion properties use whichever
            // instance is assigned at the time of the call.
            TimingCalculator = new TimingCalculator(48000000);
            AdcCalculator = new DaltavexAdcCalculator(4095);

            // Equal indexes, such as the 0 and 0 written when the feature is switched off, leave
            // the flag false.
            if (sensor.ScanList.StartIndex < sensor.ScanList.EndIndex)
                _distorionEaterActive = true;

        }

        public string ScanListLengthInfo
        {
            get { return $"Length (max. {_sensor.ScanList.MaximumLength})"; }
        }

        public bool CanDownloadScanList
        {
            // True unless the sensor's scan list descriptor is marked constant.
            get { return !_sensor.ScanListDescriptor.ConstScanList; }
        }


        public uint ActiveScanListLength
        {
            get { return _sensor.ScanList.Length; }
            set
            {
                // A value above the sensor maximum is dropped without a message; notifying anyway
                // makes the bound control reread and show the unchanged length.
                if (value <= _sensor.MaximumScanListLength)
                {
                    _sensor.ScanList.Length = value;
                }
                NotifyOfPropertyChange(() => ActiveScanListLength);
                // Name is looked up from the current scan list, so a change to the list can change
                // the name shown.
                NotifyOfPropertyChange(() => Name);
            }
        }


        public float CycleTime
        {
            // The sensor stores cycle time in tenths of the shown unit, so a stored 200 reads as
            // 20.0.
            get { return (float)Math.Round(_sensor.ScanList.CycleTime / 10f, 1); }
            set
            {
                // The accepted range 5 to 1000 maps to stored values 50 to 10000. The cast drops
                // anything below a tenth: 12.57 gives 125.7, which stores 125 and reads back as
                // 12.5.
                if (value >= 5 && value <= 1000)
                    _sensor.ScanList.CycleTime = (uint)(value * 10);
                else
                {
                    // Out-of-range input shows a message box and resets the stored value to 200,
                    // which reads back as 20.0.
                    MessageBox.Show("Das macht keinen Sinn!");
                    _sensor.ScanList.CycleTime = 200;
                }
                NotifyOfPropertyChange(() => CycleTime);
                NotifyOfPropertyChange(() => Name);
            }
        }


        public bool DistorionEaterActive
        {
            get { return _distorionEaterActive; }
            set
            {
                _distorionEaterActive = value;

                // Switching off writes 0 to both indexes on the sensor, which the constructor
                // check reads as inactive; switching on leaves the indexes as they are.
                if (!_distorionEaterActive)
                {
                    DistorionEaterStartIndex = 0;
                    DistorionEaterEndIndex = 0;
                    NotifyOfPropertyChange(() => DistorionEaterStartIndex);
                    NotifyOfPropertyChange(() => DistorionEaterEndIndex);
                }

                NotifyOfPropertyChange(() => DistorionEaterActive);
            }
        }


        public byte DistorionEaterStartIndex
        {
            // Raises no notification of its own; the view rereads it when DistorionEaterActive is
            // switched off or when a Refresh runs.
            get { return _sensor.ScanList.StartIndex; }
            set { _sensor.ScanList.StartIndex = value; }
        }


        public byte DistorionEaterEndIndex
        {
            get { return _sensor.ScanList.EndIndex; }
            set { _sensor.ScanList.EndIndex = value; }
        }


        public ushort DacOffValue
        {
            get { return _sensor.Configuration.DacOffValue; }
            set { _sensor.Configuration.DacOffValue = value; }
        }


        public uint CSum
        {
            get { return _sensor.Configuration.CSum; }
            set { _sensor.Configuration.CSum = value; }
        }


        public uint TimerPeriod
        {
            // Converts stored ticks to microseconds for display. The setter converts back and
            // narrows to ushort, so a tick count above 65535 keeps only its low 16 bits.
            get { return TimingCalculator.TicksToMicroSeconds(_sensor.Configuration.TimerPeriod); }
            set 
            { 
                _sensor.Configuration.TimerPeriod = (ushort)TimingCalculator.MicroSecondsToTicks(value); 
                // Refresh notifies every property, so the view rereads this value after its round
                // trip through ticks.
                Refresh();
            }
        }


        public uint TransferOffset
        {
            // Same pattern as TimerPeriod, but in nanoseconds.
            get { return TimingCalculator.TicksToNanoSeconds(_sensor.Configuration.TransferOffset); }
            set
            { 
                _sensor.Configuration.TransferOffset = (ushort)TimingCalculator.NanoSecondsToTicks(value);
                Refresh();
            }
        }


        public int DischargeTicks
        {
            get { return _sensor.Configuration.DischargeTicks; }
            // Only 0 to 65535 pass through the cast unchanged; any other int keeps only its low 16
            // bits.
            set { _sensor.Configuration.DischargeTicks = (ushort)value; }
        }


        public int AdcLevelCompensate
        {
            // Shown as a percent of the range given to the calculator; the setter converts the
            // percent back to digits and stores them as a ushort.
            get { return AdcCalculator.DigitsToPercent(_sensor.Configuration.AdcLevelCompensate); }
            set { _sensor.Configuration.AdcLevelCompensate = (ushort)AdcCalculator.PercentToDigits(value); }
        }


        public int AdcLevelStop
        {
            get { return AdcCalculator.DigitsToPercent(_sensor.Configuration.AdcLevelStop); }
            set { _sensor.Configuration.AdcLevelStop = (ushort)AdcCalculator.PercentToDigits(value); }
        }


        public int SettlingTicks
        {
            get { return _sensor.Configuration.SettlingTicks; }
            set { _sensor.Configuration.SettlingTicks = (ushort)value; }
        }


        public int DacStepDigits
        {
            get { return _sensor.Configuration.DacStepDigits; }
            set { _sensor.Configuration.DacStepDigits = (ushort)value; }
        }


        public ushort PrbsLength
        {
            // Length of the Cortec sequence. It is written here, by SelectedPreset and by
            // LoadDefaults.
            get { return _sensor.CortecConfiguration.Length; }
            set { _sensor.CortecConfiguration.Length = value; }
        }
        

        public byte PrbsBitTime
        {
            get { return _sensor.CortecConfiguration.Bittime; }
            set
            {
                _sensor.CortecConfiguration.Bittime = value;
                // No preset carries a Bittime, so only this setter and LoadDefaults change it.
                NotifyOfPropertyChange(()=>PrbsBitTime);
            }
        }


        public string PrbsStartState
        {
            // Shown as four hex digits with a prefix, so a stored 85 reads as 0x0055.
            get { return $"0x{_sensor.CortecConfiguration.StartState:X4}"; }
            set
            {
                // Every "0x" is removed before the value is parsed as hex with the invariant
                // culture. If parsing fails, including for values above FFFF, TryParse outputs 0,
                // so 0 is stored and the view then shows 0x0000.
                UInt16.TryParse(value.Replace("0x", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture, 
                    out ushort startState);
                _sensor.CortecConfiguration.StartState = startState;
                NotifyOfPropertyChange(()=>PrbsStartState);
            }
        }


        public string PrbsToggleMask
        {
            get { return $"0x{_sensor.CortecConfiguration.ToggleMask:X4}"; }
            set
            {
                // Parsed the same way as PrbsStartState, so text that cannot be parsed stores 0.
                UInt16.TryParse(value.Replace("0x", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture,
                    out ushort startState);
                _sensor.CortecConfiguration.ToggleMask = startState;
                NotifyOfPropertyChange(()=>PrbsToggleMask);
            }
        }


        public void FlashDaltavexConfiguration()
        {
            // Forwards to the sensor; what is written to the device is decided by the sensor's
            // method.
            _sensor.FlashDaltavexScanList();
        }


        public void DownloadDaltavexScanList()
        {
            _sensor.DownloadScanList();
        }


        public void DownloadCortec()
        {
            _sensor.DownloadCortec();
        }


        public void SaveDaltavexScanList()
        {
            // Makes the same sensor call as FlashDaltavexConfiguration.
            _sensor.FlashDaltavexScanList();
        }


        public void ShowHelp()
        {
            // The relative file name resolves against the process's working directory.
            System.Diagnostics.Process.Start("help_timing.png");
        }


        public void EditScanList()
        {
            // The editor receives _sensor.ScanList and the repository. After the modal dialog
            // closes, only Name is renotified, so other shown scan list values are not reread.
            ScanListEditorViewModel screen = new ScanListEditorViewModel(_sensor.ScanList, _repository);
            WindowManager manager = new WindowManager();
            manager.ShowDialog(screen);
            NotifyOfPropertyChange(() => Name);
        }


        public string Name
        {
            // Computed by a repository lookup each time the view asks, not stored, so it follows
            // whatever scan list the sensor currently holds.
            get { return _repository.FindName(_sensor.ScanList); }
        }


        public void LoadScanList()
        {
            ScanListSelectionViewModel selection = new ScanListSelectionViewModel();
            selection.ScanLists = _repository.ScanLists;
            // ShowDialog blocks until the selection dialog closes. Here the window manager comes
            // from the IoC container, while EditScanList creates its own.
            IoC.Get<IWindowManager>().ShowDialog(selection);

            // Cancelling, or confirming with nothing selected, leaves the sensor unchanged.
            if ((selection.Result) && (!string.IsNullOrEmpty(selection.SelectedScanList)))
            {
                ApplyScanList(_repository.LoadScanList(selection.SelectedScanList));
                NotifyOfPropertyChange(() => Name);
            }
        }


        /// <summary>
        /// Copies values into the sensor's existing scan list instead of replacing it, so the
        /// ScanList and entry objects stay the same instances. The sensor needs at least
        /// scanList.Length entries: for Length 3, entries 0 to 2 are overwritten and any later ones
        /// keep their old contents. The Distorion eater indexes are not copied.
        /// </summary>
        void ApplyScanList(ScanList2 scanList)
        {
            _sensor.ScanList.Length = scanList.Length;
            _sensor.ScanList.CycleTime = scanList.CycleTime;

            for (int i = 0; i < scanList.Length; i++)
            {
                ApplyScanListEntry(i, scanList.Entries[i]);
            }

            NotifyOfPropertyChange(() => CycleTime);
            NotifyOfPropertyChange(() => ActiveScanListLength);
        }


        void ApplyScanListEntry(int index, ScanListEntry2 entry)
        {
            // The destination entry is updated in place. Options and Parameters are reference
            // types, since BuildInfo casts them with as, so after this assignment both entries
            // share those objects.
            ScanListEntry2 destinationEntry = _sensor.ScanList.Entries[index];
            destinationEntry.MeasurementType = entry.MeasurementType;
            destinationEntry.FilterLength = entry.FilterLength;
            destinationEntry.Options = entry.Options;
            destinationEntry.Parameters = entry.Parameters;

            // The loop follows the destination's dynamic channel count, so the source entry needs
            // at least as many dynamic channels.
            for (int i = 0; i < destinationEntry.DynamicChannels.Count; i++)
            {
                destinationEntry.DynamicChannels[i].Function = entry.DynamicChannels[i].Function;
            }

            // Static channels are limited by the source count: with 4 destination channels and 2
            // source channels, channels 2 and 3 keep their old Function.
            for (int i = 0; i < destinationEntry.StaticChannels.Count; i++)
            {
                if (i < entry.StaticChannels.Count)
                {
                    destinationEntry.StaticChannels[i].Function = entry.StaticChannels[i].Function;
                }
            }
        }

        public void SaveScanList()
        {
            TextInputDialogViewModel inputDialog = new TextInputDialogViewModel
                {Question = "Scanlist name:"};
            IoC.Get<IWindowManager>().ShowDialog(inputDialog);

            // Cancelling skips the save but still renotifies Name at the end.
            if (inputDialog.Result)
            {
                var scanListName = inputDialog.Answer;

                // An empty name shows a message box and returns without saving or renotifying
                // Name.
                if (string.IsNullOrEmpty(scanListName))
                {
                    MessageBox.Show("Depp ... der Name sollte nicht leer sein!");
                    return;
                }

                // The overwrite prompt appears only when the name already exists, and answering No
                // keeps the stored list.
                if (_repository.EntryExists(scanListName) &&
                    MessageBox.Show("File already exists. Overwrite?", "", MessageBoxButton.YesNo) ==
                    MessageBoxResult.No)
                {
                    return;
                }

                _repository.Save(_sensor.ScanList, scanListName);
            }

            // Uses the string form of the property name, which has the same effect as the lambda
            // form used elsewhere.
            NotifyOfPropertyChange("Name");
        }


        public string DistortionEeaterList
        {
            get
            {
                // A fixed verbatim literal of comma-separated numbers; its line breaks and leading
                // spaces are part of the returned string.
                return @"19,70,107,185,27,89,120,180,32,76,152,213,67,100,176,190,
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


        public WaveformPreset SelectedPreset
        {
            get { return _selectedPreset; }
            set
            {
                _selectedPreset = value;
                // The null check lets the view clear its selection without changing the sensor.
                if (_selectedPreset != null)
                {
                    _sensor.CortecConfiguration.StartState = _selectedPreset.StartState;
                    _sensor.CortecConfiguration.Length = _selectedPreset.Length;
                    _sensor.CortecConfiguration.ToggleMask = _selectedPreset.ToggleMask;
                    NotifyOfPropertyChange(()=> PrbsLength);
                    NotifyOfPropertyChange(() => PrbsStartState);
                    NotifyOfPropertyChange(() => PrbsToggleMask);
                }
            }
        }


        /// <summary>
        /// Writes raw sensor units (ticks and digits) directly, bypassing the calculators, then
        /// notifies each affected property so the view shows the converted values. The ToggleMask,
        /// StartState and Length match the first preset, but SelectedPreset is not updated. CSum
        /// and the scan list are left unchanged.
        /// </summary>
        public void LoadDefaults()
        {
            _sensor.CortecConfiguration.Bittime = 25;
            _sensor.CortecConfiguration.ToggleMask = 184;
            _sensor.CortecConfiguration.StartState = 85;
            _sensor.CortecConfiguration.Length = 255;

            _sensor.Configuration.TimerPeriod = 960;
            _sensor.Configuration.SettlingTicks = 1;
            _sensor.Configuration.DischargeTicks = 10;
            _sensor.Configuration.DacOffValue = 0;
            _sensor.Configuration.DacStepDigits = 500;
            _sensor.Configuration.AdcLevelCompensate = 3000;
            _sensor.Configuration.AdcLevelStop = 3700;
            _sensor.Configuration.TransferOffset = 48;

            NotifyOfPropertyChange(()=> PrbsBitTime);
            NotifyOfPropertyChange(() => PrbsLength);
            NotifyOfPropertyChange(() => PrbsStartState);
            NotifyOfPropertyChange(() => PrbsToggleMask);
            NotifyOfPropertyChange(() => TimerPeriod);
            NotifyOfPropertyChange(() => SettlingTicks);
            NotifyOfPropertyChange(() => DischargeTicks);
            NotifyOfPropertyChange(() => DacOffValue);
            NotifyOfPropertyChange(() => DacStepDigits);
            NotifyOfPropertyChange(() => TransferOffset);
            NotifyOfPropertyChange(() => AdcLevelStop);
            NotifyOfPropertyChange(() => AdcLevelCompensate);
        }
    }
}
