/*
 * Presents a CortecSensorSTM32 on a Caliburn.Micro screen. The constructor looks up named signals,
 * copies the sensor's PRBS settings into local fields and splits its output mask into three flags.
 * It also wraps each scan-list entry in a row view model. PRBS edits stay in these fields until
 * Configure or SaveToFlash writes them back and then downloads or flashes them. StartMeasurement
 * takes a snapshot of the sensor's signals; a 250 ms timer then copies per-entry values from that
 * snapshot into the rows and notifies the three header values.
 */
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using SignalManagement;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Threading;

namespace GALLANIX.DalleNix.ViewModel
{
    public class CorTecSTM32ViewModel : Screen
    {
        /// <summary>
        /// A DispatcherTimer raises Tick on the UI thread, so the handler can set bound properties
        /// directly.
        /// </summary>
        private readonly DispatcherTimer _dispatcherTimer;
        /// <summary>
        /// Each signal field holds the sensor's signal with a fixed name, or null if the sensor has
        /// no signal of that name.
        /// </summary>
        private ISignal _transmissionSignal;
        private ISignal _calibrationSignal;
        private ISignal _temperatureSignal;
        private ISignal _boostVoltageSignal;
        private ISignal _transmissionCalibratedSignal;
        private ISignal _resultSignal;
        private ISignal _prbsPositiveSignal;
        private ISignal _prbsNegativeSignal;
        private ISignal _prbsPositiveCalibrationSignal;
        private ISignal _prbsNegativeCalibrationSignal;
        private readonly CortecSensorSTM32 _sensor;
        /// <summary>
        /// Local working copies of the PRBS settings. They are edited through the bound properties
        /// and reach the sensor only in Configure or SaveToFlash.
        /// </summary>
        private ushort _prbsLength;
        private ushort _prbsStartValue;
        private ushort _prbsToggleMask;
        private byte _prbsBittime;
        /// <summary>
        /// Snapshot of GetSignals taken in StartMeasurement, which the timer tick searches by name.
        /// It stays null until the first StartMeasurement.
        /// </summary>
        private List<ISignal> _signalCache;

        /// <summary>
        /// Row i wraps entry i of the sensor's scan list, in the same order.
        /// </summary>
        public List<CortecScanListEntryViewModel> ScanListEntries { get; set; }

        /// <summary>
        /// Picking one of these through SelectedPreset copies its start state, length and toggle
        /// mask into the local PRBS fields. Bit time is left unchanged, and nothing is sent to the
        /// sensor until Configure or SaveToFlash.
        /// </summary>
        public IEnumerable<WaveformPreset> WaveformPresets { get; } = new List<WaveformPreset>()
        {
            new WaveformPreset() {  Name = "8 Bit, PRBS", ToggleMask=0x00B8, StartState = 0x0055, Length = 0x00FF },
            new WaveformPreset() {  Name = "8 Bit, RECT", ToggleMask=0x0002, StartState = 0x0002, Length = 0x00FF },
            new WaveformPreset() {  Name = "10 Bit, PRBS", ToggleMask=0x0240, StartState = 0x0155, Length = 0x03FF },
            new WaveformPreset() {  Name = "10 Bit, RECT", ToggleMask=0x0002, StartState = 0x0002, Length = 0x03FF },
            new WaveformPreset() {  Name = "12 Bit, PRBS", ToggleMask=0x0E08, StartState = 0xce1, Length = 0x0FFF },
            new WaveformPreset() {  Name = "12 Bit, RECT", ToggleMask=0x0002, StartState = 0x0002, Length = 0x0FFF },
            new WaveformPreset() {  Name = "14 Bit, PRBS", ToggleMask=0x3802, StartState = 0x5555, Length = 0x3FFF},
            new WaveformPreset() {  Name = "14 Bit, RECT", ToggleMask=0x0002, StartState = 0x0002, Length = 0x3FFF},
            new WaveformPreset() {  Name = "16 Bit, PRBS", ToggleMask=0xB400, StartState = 0xace1, Length = 0xFFFF},
            new WaveformPreset() {  Name = "16 Bit, RECT", ToggleMask=0x0002, StartState = 0x0002, Length = 0xFFFF},
        };

        public CorTecSTM32ViewModel(CortecSensorSTM32 sensor)
        {
            DisplayName = "Sensor";
            _sensor = sensor;
            _transmissionSignal = _sensor.GetSignals().FirstOrDefault(s => s.Name == "Transmission");
            _calibrationSignal = _sensor.GetSignals().FirstOrDefault(s => s.Name == "Calibration");
            _temperatureSignal = _sensor.GetSignals().FirstOrDefault(s => s.Name == "Temperature");
            _boostVoltageSignal = _sensor.GetSignals().FirstOrDefault(s => s.Name == "BoostVoltage");
            _transmissionCalibratedSignal = _sensor.GetSignals().FirstOrDefault(s => s.Name == "TransmissionCalibrated");
            _resultSignal = _sensor.GetSignals().FirstOrDefault(s => s.Name == "Result");
            _prbsPositiveSignal = _sensor.GetSignals().FirstOrDefault(s => s.Name == "TransmissionPositive");
            _prbsNegativeSignal = _sensor.GetSignals().FirstOrDefault(s => s.Name == "TransmissionNegative");
            _prbsPositiveCalibrationSignal = _sensor.GetSignals().FirstOrDefault(s => s.Name == "CalibrationPositive");
            _prbsNegativeCalibrationSignal = _sensor.GetSignals().FirstOrDefault(s => s.Name == "CalibrationNegative");
            _prbsLength = _sensor.PrbsConfiguration.Length;
            _prbsStartValue = _sensor.PrbsConfiguration.StartState;
            _prbsToggleMask = _sensor.PrbsConfiguration.ToggleMask;
            _prbsBittime = _sensor.PrbsConfiguration.Bittime;
            // The output mask maps bit 0x01 to OutputAmp, 0x02 to OutputNs and 0x08 to
            // OutputBoost. GenerateOutputMask rebuilds the mask from only these three flags, so
            // any other bit set in the sensor's mask is written back as 0. For example, 0x0F comes
            // back as 0x0B.
            OutputAmp = (_sensor.PrbsConfiguration.OutputMask & 0x01) != 0;
            OutputNs = (_sensor.PrbsConfiguration.OutputMask & 0x02) != 0;
            OutputBoost = (_sensor.PrbsConfiguration.OutputMask & 0x08) != 0;

            ScanListEntries = new List<CortecScanListEntryViewModel>();
            // The index given to each row is its position in the list. The timer tick relies on it
            // to match signal names ending in _0, _1 and so on.
            int index = 0;
            foreach (var entry in _sensor.ScanList.Entries)
            {
                ScanListEntries.Add(new CortecScanListEntryViewModel(entry, index));
                index++;
            }

            _dispatcherTimer = new DispatcherTimer();
            // At 250 ms the view is refreshed four times a second while a measurement runs.
            _dispatcherTimer.Interval = TimeSpan.FromMilliseconds(250);
            _dispatcherTimer.Tick += _dispatcherTimer_Tick;
        }

        public string Connection
        {
            get
            {
                return _sensor.Connection;
            }
        }

        public string Name
        {
            get
            {
                return _sensor.Name;
            }
        }

        public string Software
        {
            get
            {
                // Builds text such as "Name V1.2.3" from the Major, Minor and Revision parts of
                // the version; the Build part is not shown.
                return $"{_sensor.SoftwareName} V{_sensor.SoftwareVersion.Major}.{_sensor.SoftwareVersion.Minor}.{_sensor.SoftwareVersion.Revision}";
            }
        }

        public uint SerialNumber
        {
            get
            {
                return _sensor.SerialNumber;
            }
            set
            {
                _sensor.SerialNumber = value;
            }
        }

        public CortecEvaluationConfiguration Evaluation
        {
            get
            {
                return _sensor.EvaluationConfiguration;
            }
        }

        private void _dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // The loop runs to ScanList.Length, not ScanListEntries.Count. For every index i below
            // that length it expects a row and signals named Transmission_i, Positive_i and
            // Negative_i; for i = 2 it looks up "Transmission_2". Each value is cast to int.
            for(int i = 0; i < ScanList.Length; i++)
            {
                ScanListEntries[i].Transmission = (int)_signalCache.FirstOrDefault(s => s.Name == $"Transmission_{i}").GetValue();
                ScanListEntries[i].Positive = (int)_signalCache.FirstOrDefault(s => s.Name == $"Positive_{i}").GetValue();
                ScanListEntries[i].Negative = (int)_signalCache.FirstOrDefault(s => s.Name == $"Negative_{i}").GetValue();
            }

            // These three getters read the signal on demand, so notifying is all it takes for the
            // view to show fresh values.
            NotifyOfPropertyChange("BoostVoltage");
            NotifyOfPropertyChange("Temperature");
            NotifyOfPropertyChange("Result");
        }

        /// <summary>
        /// Under Caliburn.Micro's naming convention, CanStartMeasurement and CanStopMeasurement
        /// enable or disable the actions of the same name. Each change in the running state must be
        /// followed by notifications for both.
        /// </summary>
        public bool CanStartMeasurement
        {
            get
            {
                return !_sensor.MeasurementRunning;
            }
        }

        public bool CanStopMeasurement
        {
            get
            {
                return _sensor.MeasurementRunning;
            }
        }

        public void StartMeasurement()
        {
            // The snapshot is taken before the timer starts because the first tick already reads
            // it.
            _signalCache = _sensor.GetSignals().ToList();
            _sensor.StartMeasurement();
            _dispatcherTimer.Start();
            NotifyOfPropertyChange("CanStartMeasurement");
            NotifyOfPropertyChange("CanStopMeasurement");
        }

        public void StopMeasurement()
        {
            // The timer is stopped before the sensor, so no tick reads signal values after the
            // measurement has ended.
            _dispatcherTimer.Stop();
            _sensor.StopMeasurement();
            NotifyOfPropertyChange("CanStartMeasurement");
            NotifyOfPropertyChange("CanStopMeasurement");
        }

        /// <summary>
        /// Start and Stop only activate or deactivate the sensor. They are separate from the
        /// measurement controls and do not touch the timer.
        /// </summary>
        public void Start()
        {
            _sensor.Activate();
        }

        public void Stop()
        {
            _sensor.Deactivate();
        }

        public void Configure()
        {
            // Configure and SaveToFlash copy the same five settings to the sensor. Configure then
            // downloads them, while SaveToFlash flashes them.
            _sensor.PrbsConfiguration.Length = _prbsLength;
            _sensor.PrbsConfiguration.StartState = _prbsStartValue;
            _sensor.PrbsConfiguration.ToggleMask = _prbsToggleMask;
            _sensor.PrbsConfiguration.OutputMask = GenerateOutputMask();
            _sensor.PrbsConfiguration.Bittime = _prbsBittime;
            _sensor.DownloadConfiguration();
        }
        public void DownloadScanList()
        {
            _sensor.DownloadScanList();
        }

        public void SaveToFlash()
        {
            _sensor.PrbsConfiguration.Length = _prbsLength;
            _sensor.PrbsConfiguration.StartState = _prbsStartValue;
            _sensor.PrbsConfiguration.ToggleMask = _prbsToggleMask;
            _sensor.PrbsConfiguration.OutputMask = GenerateOutputMask();
            _sensor.PrbsConfiguration.Bittime = _prbsBittime;
            _sensor.FlashConfiguration();
        }

        public string Temperature
        {
            get
            {
                return _temperatureSignal.FormattedValue;
            }
        }

        public string BoostVoltage
        {
            get
            {
                return _boostVoltageSignal.FormattedValue;
            }
        }

        public string Result
        {
            get
            {
                return _resultSignal.FormattedValue;
            }
        }

        public byte PrbsBittime
        {
            get
            {
                return _prbsBittime;
            }
            set
            {
                // Bit times below 20 are ignored. The notification still fires, so a field bound
                // to this property snaps back to the kept value. For example, typing 10 leaves the
                // earlier value.
                if (value >= 20)
                {
                    _prbsBittime = value;
                }
                NotifyOfPropertyChange("PrbsBittime");
            }
        }

        public ushort PrbsLength
        {
            get
            {
                return _prbsLength;
            }
            set
            {
                _prbsLength = value;
            }
        }

        public string PrbsStartValue
        {
            get
            {
                // X4 pads to four upper-case hex digits, so 0x55 is shown as "0x0055".
                return $"0x{_prbsStartValue:X4}";
            }
            set
            {
                // Accepts text with or without the 0x prefix. Unparsable or out-of-range text is
                // dropped; the notification still fires so the bound field snaps back.
                ushort startValue;
                if (ushort.TryParse(value.Replace("0x", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out startValue))
                {
                    _prbsStartValue = startValue;
                }
                NotifyOfPropertyChange("PrbsStartValue");
            }
        }

        public string PrbsToggleMask
        {
            get
            {
                return $"0x{_prbsToggleMask:X4}";
            }
            set
            {
                ushort toggleMask;
                // This setter parses the same way as PrbsStartValue. "0xB400" and "B400" both give
                // 0xB400. "0x10000" overflows a ushort and is rejected. An upper-case "0X" is not
                // stripped, so that text fails to parse and the old value stays.
                if (ushort.TryParse(value.Replace("0x", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out toggleMask))
                {
                    _prbsToggleMask = toggleMask;
                }
                NotifyOfPropertyChange("PrbsToggleMask");
            }
        }

        /// <summary>
        /// These three flags are bound to the view and combined into the output mask by
        /// GenerateOutputMask when configuring or flashing.
        /// </summary>
        public bool OutputBoost { get; set; }
        public bool OutputNs { get; set; }
        public bool OutputAmp { get; set; }

        public CortecScanList ScanList
        {
            get
            {
                return _sensor.ScanList;
            }
        }

        /// <summary>
        /// Example: with OutputAmp and OutputBoost set and OutputNs clear, the result is 0x01 |
        /// 0x08 = 0x09.
        /// </summary>
        private byte GenerateOutputMask()
        {
            byte mask = 0x00;
            if (OutputAmp)
            {
                mask |= 0x01;
            }
            if (OutputNs)
            {
                mask |= 0x02;
            }
            if (OutputBoost)
            {
                mask |= 0x08;
            }
            return mask;
        }

        public void Close()
        {
            // The timer is stopped first, so no tick runs against a sensor that has already been
            // deinitialised.
            _dispatcherTimer.Stop();
            _sensor.DeInit();
        }

        private WaveformPreset _selectedPreset;
        public WaveformPreset SelectedPreset
        {
            get { return _selectedPreset; }
            set {
                // A null selection is stored, but the PRBS fields keep their current values.
                // Otherwise the three copied values are notified so the bound fields show the
                // preset.
                _selectedPreset = value;
                if (_selectedPreset != null)
                {
                    _prbsStartValue = _selectedPreset.StartState;
                    _prbsLength = _selectedPreset.Length;
                    _prbsToggleMask = _selectedPreset.ToggleMask;

                    NotifyOfPropertyChange("PrbsLength");
                    NotifyOfPropertyChange("PrbsStartValue");
                    NotifyOfPropertyChange("PrbsToggleMask");
                }
            }
        }


    }

    public class WaveformPreset
    {
        public string Name { get; set; }
        public ushort Length { get; set; }
        public ushort StartState { get; set; }
        public ushort ToggleMask { get; set; }
    }

}
