/*
 * Wraps one sensor reached over an XCP connection: it loads device info and configuration blocks
 * from flash into properties, writes changed settings back, and reads live results either by
 * polling or from DAQ packets. Init must run after construction: it reads device info, then the
 * measurement, compensation and switch-level blocks. Each transfer is a SetMta to an address on
 * the flash page followed by a fixed-size Upload or Download, and writes end with UserCommand 0 to
 * store to flash. Some methods lock on the protocol object so they run one at a time; the setters,
 * Init, StartDaq, StopDaq and UploadCallavikPeriods take no lock.
 */
using Gallanix.Framework.Xcp.Protocol;
using System;
using System.ComponentModel;
using VelmeZa;

namespace LevelSwitch
{
    /// <summary>
    /// Only the three measurement settings and SerialNumber raise PropertyChanged; the result
    /// properties are plain auto-properties and change silently.
    /// </summary>
    public class GarvedexSensor : INotifyPropertyChanged
    {
        /// <summary>
        /// Every member uses this connection, and the locking methods also use it as their lock
        /// object; only the constructor sets it.
        /// </summary>
        private XcpProtocol _protocol;
        public string SoftwareVersion { get; set; }
        public uint SerialNumber { get; set; }
        public uint ProductionDate { get; set; }

        private uint _callavikPeriod;
        /// <summary>
        /// Like Sensitivity and OffsetCorrection, setting this writes the measurement settings to
        /// the sensor's flash.
        /// </summary>
        public uint CallavikPeriod
        { 
            get { return _callavikPeriod; }
            // The field is updated before the write, so if DownloadMeasurementSettings throws, the
            // new value stays in memory and no change is announced. Each setter sends all three
            // settings, so changing three properties in a row causes three full writes and three
            // store commands.
            set
            {
                _callavikPeriod = value;
                DownloadMeasurementSettings();
                OnPropertyChanged("CallavikPeriod");
            }
        }

        private uint _sensitivity;
        public uint Sensitivity
        {
            get { return _sensitivity; }
            set
            {
                _sensitivity = value;
                DownloadMeasurementSettings();
                OnPropertyChanged("Sensitivity");
            }
        }

        private uint _offsetCorrection;
        public uint OffsetCorrection
        {
            get { return _offsetCorrection; }
            set
            {
                _offsetCorrection = value;
                DownloadMeasurementSettings();
                OnPropertyChanged("OffsetCorrection");
            }
        }

        /// <summary>
        /// Download Measurementsetting
        /// </summary>
        private void DownloadMeasurementSettings()
        {
            // Sends sensitivity, offset correction and Callavik period in the same order and at the
            // same offsets (0, 2, 4) that UploadMeasurementConfiguration reads them. Each is cut
            // to 16 bits, so 70000 is written as 4464.
            _protocol.SetMta(MEASUREMENTCONFIGURATION + 1, (byte)XCP_PAGE_INDICES.FLASH);
            _protocol.Download(BitConverter.GetBytes((Int16)_sensitivity));
            _protocol.Download(BitConverter.GetBytes((Int16)_offsetCorrection));
            _protocol.Download(BitConverter.GetBytes((Int16)_callavikPeriod));

            // Store to flash
            _protocol.UserCommand((byte)0);
        }

        /// <summary>
        /// These instances are filled in place by FromByteArray during Init and LoadDefaults; the
        /// upload methods never replace them.
        /// </summary>
        public CompensationData CompensationData0 { get; set; } = new CompensationData();
        public CompensationData CompensationData1 { get; set; } = new CompensationData();
        public SwitchLevelData SwitchLevelData0 { get; set; } = new SwitchLevelData();
        public SwitchLevelData SwitchLevelData1 { get; set; } = new SwitchLevelData();

        /// <summary>
        /// These are MTA addresses. The measurement block holds serial number and production date
        /// at address 0 and the settings at address 1, and results sit at 0xF0 to 0xF3.
        /// </summary>
        const uint MEASUREMENTCONFIGURATION = 0x0000;
        const uint COMPENSATIONCONFIGURATION0 = 0x00A0;
        const uint COMPENSATIONCONFIGURATION1 = 0x00A1;
        const uint SWITCHLEVELCONFIGURATION0 = 0x00B0;
        const uint SWITCHLEVELCONFIGURATION1 = 0x00B1;
        const uint MEASUREMENTRESULT = 0x00F0;

        /// <summary>
        /// Every SetMta in this class passes FLASH, including the reads of live measurement
        /// results.
        /// </summary>
        enum XCP_PAGE_INDICES : byte
        {
            RAM = 0
            , FLASH = 255
        }

        public GarvedexSensor(XcpProtocol protocol)
        {
            _protocol = protocol;
        }

        /// <summary>
        /// Connect, upload configuration and measurement
        /// </summary>
        public void Init()
        {
            // Download info
            DeviceInfoLoader loader = new DeviceInfoLoader(_protocol);
            // Device info is read first, so if Load throws, no configuration block is uploaded.
            var di = loader.Load();
            SoftwareVersion = string.Format("{0} {1} {2}", di.SoftwareName, di.Version, di.BuildTime);

            // Upload configurations
            UploadMeasurementConfiguration();
            UploadCompensationConfiguration();
            UploadSwitchLevels();
        }

        public void DeInit()
        {
            if (_protocol != null)
                _protocol.Deinit();
        }

        /// <summary>
        /// Update all properties of class from sensor configuration
        /// </summary>
        private void UploadMeasurementConfiguration()
        {
            // Reads 8 bytes: the serial number from bytes 0-3 and the production date from bytes
            // 4-7, decoded in host byte order by BitConverter.
            _protocol.SetMta(MEASUREMENTCONFIGURATION, (byte)XCP_PAGE_INDICES.FLASH);
            var response = _protocol.Upload(8);
            SerialNumber = BitConverter.ToUInt32(response, 0);
            ProductionDate = BitConverter.ToUInt32(response, 4);
            
            _protocol.SetMta(MEASUREMENTCONFIGURATION + 1, (byte)XCP_PAGE_INDICES.FLASH);
            response = _protocol.Upload(6);
            // The backing fields are assigned directly so that loading does not trigger the
            // setters' write to flash. Each value is read as signed 16-bit before the cast, so
            // 0xFFFF becomes -1 and then 4294967295 as uint.
            _sensitivity = (uint)BitConverter.ToInt16(response, 0);
            _offsetCorrection = (uint)BitConverter.ToInt16(response, 2);
            _callavikPeriod = (uint)BitConverter.ToInt16(response, 4);

            // ProductionDate and SoftwareVersion are updated without an announcement.
            OnPropertyChanged("SerialNumber");
            OnPropertyChanged("CallavikPeriod");
            OnPropertyChanged("Sensitivity");
            OnPropertyChanged("OffsetCorrection");
        }

        /// <summary>
        /// Load the two compensation records from flash
        /// </summary>
        private void UploadCompensationConfiguration()
        {
            _protocol.SetMta(COMPENSATIONCONFIGURATION0, (byte)XCP_PAGE_INDICES.FLASH);
            // Each compensation record is 32 bytes (4 * 8) read in one upload, and each record has
            // its own address, so each needs its own SetMta.
            var response = _protocol.Upload(4 * 8);
            CompensationData0.FromByteArray(response);

            _protocol.SetMta(COMPENSATIONCONFIGURATION1, (byte)XCP_PAGE_INDICES.FLASH);
            response = _protocol.Upload(4 * 8);
            CompensationData1.FromByteArray(response);
        }

        private void UploadSwitchLevels()
        {
            _protocol.SetMta(SWITCHLEVELCONFIGURATION0, (byte)XCP_PAGE_INDICES.FLASH);
            // Each switch-level record is 28 bytes (4 * 7), read the same way as the compensation
            // records.
            var response = _protocol.Upload(4 * 7);
            SwitchLevelData0.FromByteArray(response);

            _protocol.SetMta(SWITCHLEVELCONFIGURATION1, (byte)XCP_PAGE_INDICES.FLASH);
            response = _protocol.Upload(4 * 7);
            SwitchLevelData1.FromByteArray(response);
        }

        /// <summary>
        /// UploadMeasurement and UploadCallavikPeriods fill these, and the DAQ handler fills some
        /// of them; none raise PropertyChanged, so a bound view must re-read them.
        /// </summary>
        public uint Period0 { get; set; }
        public uint Period1 { get; set; }
        public Int32 Temperature { get; set; }
        public Int32 DaltavexShortRaw { get; set; }
        public Int32 DaltavexLongRaw { get; set; }
        public Int32 CallavikRaw { get; set; }
        public Int32 DaltavexShortCompensated { get; set; }
        public Int32 DaltavexLongCompensated { get; set; }
        public Int32 DaltavexShortFiltered { get; set; }
        public Int32 DaltavexLongFiltered { get; set; }
        public Int32 CallavikCompensated { get; set; }
        public Int32 State { get; set; }
        public Int32 Output { get; set; }
        public Int32 DaltavexThreshold { get; set; }
        public Int32 DaltavexHysteresis { get; set; }

        /// <summary>
        /// When set, each decoded DAQ packet is also written to it as a tab-separated line; leaving
        /// it null skips logging while DAQ keeps running.
        /// </summary>
        public IMeasurement Measurement { get; set; }

        /// <summary>
        /// Start single channel DAQ
        /// </summary>
        public void StartDaq()
        {
            // The handler is attached before the start command so that packets sent right after
            // start reach it. Assigning replaces any earlier handler.
            _protocol.DaqPacketReceived = DaqPacketReceived;
            _protocol.StartStopSynch(DaqStartStopMode.Start);
        }

        private void DaqPacketReceived(byte daq, byte odt, byte[] data)
        {
            // Only DAQ list 170 is decoded; packets from any other list are ignored.
            if (daq == 170)
            {
                // The ODT byte is read as the switch state, not as an ODT number.
                byte state = odt;
                // The payload holds five 16-bit values at offsets 0 to 8 and the output byte at
                // 10. Only the long compensated value is signed, so 0xFFFF reads as -1 there but
                // as 65535 in the others.
                UInt16 daltavex_short_comp = BitConverter.ToUInt16(data, 0);
                UInt16 daltavex_short_filtered = BitConverter.ToUInt16(data, 2);
                Int16 daltavex_long_comp = BitConverter.ToInt16(data, 4);
                UInt16 daltavex_long_filtered = BitConverter.ToUInt16(data, 6);
                UInt16 callavik_comp = BitConverter.ToUInt16(data, 8);
                byte output = data[10];

                // The long filtered value and the output byte go only into the log line, not into
                // properties.
                DaltavexShortCompensated = daltavex_short_comp;
                DaltavexShortFiltered = daltavex_short_filtered;
                DaltavexLongCompensated = daltavex_long_comp;
                CallavikCompensated = callavik_comp;
                State = state;

                // Write DAQ to file
                if (Measurement != null)
                {
                    // Elapsed time counts from the measurement's StartTime and is truncated to
                    // whole milliseconds. For example, 1234.9 ms is written as 1234, right-aligned
                    // in 7 characters.
                    var elapsed = DateTime.Now.Subtract(Measurement.StartTime);
                    Measurement.WriteLine(
                        string.Format("{0,7}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}", 
                            (int)elapsed.TotalMilliseconds,
                            daltavex_short_comp,
                            daltavex_short_filtered,
                            daltavex_long_comp,
                            daltavex_long_filtered,
                            callavik_comp,
                            state,
                            output
                            ));
                }
            }
        }

        /// <summary>
        /// Stop DAQ
        /// </summary>
        public void StopDaq()
        {
            _protocol.StartStopSynch(DaqStartStopMode.Stop);
            _protocol.DaqPacketReceived = null;
        }

        /// <summary>
        /// Update all properties from sensor
        /// </summary>
        public void UploadMeasurement()
        {
            // The lock keeps this polling from interleaving with the other locked transfers, such
            // as a configuration download.
            lock (_protocol)
            {
                try
                {
                    // The four result blocks are read in sequence. Any exception is discarded, so
                    // blocks read before the failure keep their new values and later ones keep
                    // their old values.
                    _protocol.SetMta(MEASUREMENTRESULT + 0, (byte)XCP_PAGE_INDICES.FLASH);
                    var response = _protocol.Upload(8);
                    CallavikRaw = BitConverter.ToInt16(response, 0);
                    DaltavexShortRaw = BitConverter.ToInt16(response, 2);
                    DaltavexLongRaw = BitConverter.ToInt16(response, 4);
                    Temperature = BitConverter.ToInt16(response, 6);

                    _protocol.SetMta(MEASUREMENTRESULT + 1, (byte)XCP_PAGE_INDICES.FLASH);
                    response = _protocol.Upload(6);
                    CallavikCompensated = BitConverter.ToInt16(response, 0);
                    DaltavexShortCompensated = BitConverter.ToInt16(response, 2);
                    DaltavexLongCompensated = BitConverter.ToInt16(response, 4);

                    _protocol.SetMta(MEASUREMENTRESULT + 2, (byte)XCP_PAGE_INDICES.FLASH);
                    response = _protocol.Upload(8);
                    // State, output, threshold and hysteresis are unsigned 16-bit, so each ranges
                    // from 0 to 65535.
                    State = BitConverter.ToUInt16(response, 0);
                    Output = BitConverter.ToUInt16(response, 2);
                    DaltavexThreshold = BitConverter.ToUInt16(response, 4);
                    DaltavexHysteresis = BitConverter.ToUInt16(response, 6);

                    _protocol.SetMta(MEASUREMENTRESULT + 3, (byte)XCP_PAGE_INDICES.FLASH);
                    response = _protocol.Upload(8);
                    Period0 = BitConverter.ToUInt32(response, 0);
                    Period1 = BitConverter.ToUInt32(response, 4);
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// This reads the same block as the last step of UploadMeasurement, but without the lock or
        /// the catch, so a failed upload reaches the caller.
        /// </summary>
        public void UploadCallavikPeriods()
        {
            _protocol.SetMta(MEASUREMENTRESULT + 3, (byte)XCP_PAGE_INDICES.FLASH);
            var response = _protocol.Upload(8);
            Period0 = BitConverter.ToUInt32(response, 0);
            Period1 = BitConverter.ToUInt32(response, 4);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The ?. operator reads the handler once, so a subscriber that detaches at that moment
            // does not cause a call on null.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void DownloadSerialNumber()
        {
            lock (_protocol)
            {
                // Only the 4-byte serial number is sent; the production date in bytes 4-7 is not
                // touched.
                _protocol.SetMta(MEASUREMENTCONFIGURATION, (byte)XCP_PAGE_INDICES.FLASH);
                _protocol.Download(BitConverter.GetBytes(this.SerialNumber));

                // Store to flash
                _protocol.UserCommand((byte)0);
            }
        }


        public void DownloadCompensationConfiguration()
        {
            lock (_protocol)
            {
                // The serial number is written here as well. All five writes share the single
                // store command at the end, and an exception before it skips that command.
                _protocol.SetMta(MEASUREMENTCONFIGURATION, (byte)XCP_PAGE_INDICES.FLASH);
                _protocol.Download(BitConverter.GetBytes(this.SerialNumber));

                _protocol.SetMta(COMPENSATIONCONFIGURATION0, (byte)XCP_PAGE_INDICES.FLASH);
                var flashblock = this.CompensationData0.ToByteArray();
                _protocol.Download(flashblock);

                _protocol.SetMta(COMPENSATIONCONFIGURATION1, (byte)XCP_PAGE_INDICES.FLASH);
                flashblock = this.CompensationData1.ToByteArray();
                _protocol.Download(flashblock);

                // The switch-level records are also written by this method, each from its own
                // ToByteArray.
                _protocol.SetMta(SWITCHLEVELCONFIGURATION0, (byte)XCP_PAGE_INDICES.FLASH);
                flashblock = SwitchLevelData0.ToByteArray();
                _protocol.Download(flashblock);

                _protocol.SetMta(SWITCHLEVELCONFIGURATION1, (byte)XCP_PAGE_INDICES.FLASH);
                flashblock = SwitchLevelData1.ToByteArray();
                _protocol.Download(flashblock);

                // Store to flash
                _protocol.UserCommand((byte)0);
            }
        }

        public void LoadDefaults()
        {
            lock (_protocol)
            {

                // User command 0x20 is sent, then all three configuration areas are re-read inside
                // the same lock, so the properties reflect the sensor afterwards.
                _protocol.UserCommand(0x20);

                UploadMeasurementConfiguration();
                UploadCompensationConfiguration();
                UploadSwitchLevels();
            }
        }

        /// <summary>
        /// ForceFuncsel Callavik 0, storeInFlash
        /// </summary>
        public void ForceFuncsel0()
        {
            // Sends user command 0xF0 without taking the lock; ForceFuncsel1 differs only by
            // sending 0xF1.
            _protocol.UserCommand(0xF0);
        }

        /// <summary>
        /// ForceFuncsel Callavik 1, storeInFlash
        /// </summary>
        public void ForceFuncsel1()
        {
            _protocol.UserCommand(0xF1);
        }
    }
}
