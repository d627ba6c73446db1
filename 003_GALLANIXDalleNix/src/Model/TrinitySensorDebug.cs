/*
 * Models a sensor reached over an XCP connection that registers itself with the signal manager as
 * both a signal source and a trigger source. Device settings are read by setting the memory
 * transfer address and then uploading bytes. Per-entry signal lists are built from the scan list,
 * and measurement data arrives either through DAQ callbacks or, when DAQ is unsupported, through a
 * background polling task. Decoded values are appended to signals, and trigger sinks are notified
 * once a scan is complete. Settings are written back as one flashed image with a CRC that is then
 * checked against a device-side checksum.
 */
using Caliburn.Micro;
using Gallanix.Framework.Xcp.Common;
using Gallanix.Framework.Xcp.Protocol;
using Gallanix.Logging;
using Gallanix.Measurement.Model;
using GALLANIX.DalleNix.Model.Trinity;
using GALLANIX.DalleNix.ViewModel;
using SignalManagement;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GALLANIX.DalleNix.Model
{
    public class TrinitySensorDebug : ITriggerSource, IHaveMeasurementMetadata, IDaltavexSensor, ISignalSource, IActivatable
    {

        /// <summary>
        /// All device access goes through this object, and its BitConverter sets the byte order for
        /// every multi-byte value decoded or encoded here.
        /// </summary>
        private readonly XcpProtocol _xcp;
        private CommonSignalList2 _commonSignalList;
        private ScanListDescriptor _descriptor;
        /// <summary>
        /// Loop condition for both polling tasks; StopDaq clears it and the loop exits only after
        /// finishing its current iteration.
        /// </summary>
        private bool _pollingActive = false;
        private ushort _eventChannel;
        /// <summary>
        /// Set by ConfigureDaq and passed to every SetDaqListMode call in
        /// SetupRawDataMeasurementDaq.
        /// </summary>
        private byte _prescaler = 1;
        /// <summary>
        /// CreateSignals appends to this list in scan list order; packet decoding, GetSignalLists
        /// and GetSignals index it by entry number.
        /// </summary>
        List<IScanSignalList> _scanSignalLists = new List<IScanSignalList>();
        private ISignalSource _externalSource;
        /// <summary>
        /// Guarded by locking the list itself; it is only iterated through a snapshot, so
        /// subscribers can be added or removed while triggers fire on another thread.
        /// </summary>
        private readonly List<ITriggerSink> _triggerSinks = new List<ITriggerSink>();
        private static ILogger Logger = Logger<TrinitySensor>.Create();

        /// <summary>
        /// Nothing is read from the device here; every property keeps its default until set or
        /// loaded.
        /// </summary>
        public TrinitySensorDebug(XcpProtocol xcp)
        {
            _xcp = xcp;
        }

        public string Connection => _xcp.TransportChannel;

        public uint SerialNumber { get; set; }
        public uint ProductionDate { get; set; }

        public string SoftwareName { get; set; }

        public SoftwareVersion SoftwareVersion { get; set; }

        /// <summary>
        /// Fixed text, independent of the SoftwareVersion property.
        /// </summary>
        public string SoftwareVersionString => "Debug";

        public int MaximumScanListLength { get; set; }

        public DuotecConfiguration Configuration { get; set; }

        public PrbsConfiguration CortecConfiguration { get; set; }

        public string Name { get; set; }

        public ScanList2 ScanList { get; set; }

        public void Init()
        {
            // The 0000 format pads the serial to at least four digits with no separator, so serial
            // 42 gives "Sensor Debug0042".
            Name = $"{"Sensor Debug"}{SerialNumber:0000}";

            // Services are resolved through the Caliburn.Micro IoC container; Deinit undoes both
            // registrations.
            IoC.Get<ISignalManager>().RegisterSignalSource(this);
            IoC.Get<ISignalManager>().RegisterTriggerSource(this);
            // The application is created from a fixed name with a null version, without reading
            // anything from the device.
            Application = ApplicationFactory.Create(_xcp, "SYNOLIA_DEBUG", null);
        }

        public ITrinityApplication Application { get; set; }

        /// <summary>
        /// Reads the application name and version from the device, picks an application for them
        /// and unlocks it if needed. The second Upload continues where the first ended, because XCP
        /// uploads advance the transfer address.
        /// </summary>
        private void CheckApplication()
        {
            //MTA to Application Name
            _xcp.SetMta(0x0000_00F0, 0xFF);
            var data = _xcp.Upload(0x10);
            // Trailing NUL padding is trimmed, so a name shorter than 16 bytes comes back without
            // the filler.
            string applicationName = Encoding.ASCII.GetString(data.Take(0x10).ToArray()).TrimEnd('\0');
            //MTA to Application version
            data = _xcp.Upload(0x04);
            var softwareVersion = new SoftwareVersion()
            {
                Major = data[0],
                Minor = data[1],
                Revision = _xcp.BitConverter.ToUInt16(data.Skip(2).Take(2).ToArray(), 0)
            };

            Application = ApplicationFactory.Create(_xcp, applicationName, softwareVersion);
            // When the factory returns null, SoftwareName and SoftwareVersion stay unchanged and
            // no unlock or Init takes place.
            if (Application != null)
            {
                SoftwareName = Application.Name;
                SoftwareVersion = softwareVersion;
                // The seed-and-key exchange runs before Application.Init, so Init runs on an
                // unlocked connection.
                if (Application is ISeedAndKeyCalculator)
                {
                    uint seed = _xcp.GetSeed();
                    uint key = (Application as ISeedAndKeyCalculator).Calculate(seed);
                    _xcp.SendKey(key);
                }
                Application.Init();
            }
        }

        public void Deinit()
        {
            // The transport is shut down first, then the sensor is removed from the signal
            // manager.
            _xcp.Deinit();
            IoC.Get<ISignalManager>().UnregisterSignalSource(this);
            IoC.Get<ISignalManager>().UnregisterTriggerSource(this);
        }

        public ScanListDescriptor ScanListDescriptor => _descriptor;

        /// <summary>
        /// Only entries of the three known measurement types get a signal list; entries of any
        /// other type are skipped. The common list is created after the per-entry lists, and
        /// CreateSignals is then called on each of them.
        /// </summary>
        private void CreateSignals()
        {
            for (int i = 0; i < MaximumScanListLength; i++)
            {
                if (ScanList.Entries[i].MeasurementType == MeasurementType.Duotec)
                {
                    _scanSignalLists.Add(new ScanSignalList2(i, Name));
                }
                if (ScanList.Entries[i].MeasurementType == MeasurementType.Callavik)
                {
                    _scanSignalLists.Add(new ScanSignalListCallavik(i, Name));
                }
                if (ScanList.Entries[i].MeasurementType == MeasurementType.Cortec)
                {
                    _scanSignalLists.Add(new CortecScan(i, Name));
                }
            }
            _commonSignalList = new CommonSignalList2(Name);

            foreach (var signalList in _scanSignalLists)
            {
                signalList.CreateSignals();
            }

            _commonSignalList.CreateSignals();
        }

        /// <summary>
        /// Uses the same 16-byte name and 4-byte version layout as CheckApplication, read from a
        /// different start address, and only fills the two properties.
        /// </summary>
        private void LoadSoftwareInformation()
        {
            //MTA to Application Name
            _xcp.SetMta(0x0000_0000, 0xFF);
            var data = _xcp.Upload(0x10);
            SoftwareName = Encoding.ASCII.GetString(data.Take(0x10).ToArray()).TrimEnd('\0');
            //MTA to Application version
            data = _xcp.Upload(0x04);
            SoftwareVersion = new SoftwareVersion()
            {
                Major = data[0],
                Minor = data[1],
                Revision = _xcp.BitConverter.ToUInt16(data.Skip(2).Take(2).ToArray(), 0)
            };
        }

        public void Activate()
        {
            _xcp.UserCommand(0xC0);
        }

        public void Deactivate()
        {
            _xcp.UserCommand(0xC1);
        }

        /// <summary>
        /// The first four of the eight bytes are the serial number and the next four the production
        /// date, the same order FlashConfiguration writes at the start of its image.
        /// </summary>
        private void LoadGeneralInformation()
        {
            //MTA to Daltavex configuration
            _xcp.SetMta(0x0000_00D1, 0xFF);
            var data = _xcp.Upload(8);
            SerialNumber = _xcp.BitConverter.ToUInt32(data.Take(4).ToArray(), 0);
            ProductionDate = _xcp.BitConverter.ToUInt32(data.Skip(4).Take(4).ToArray(), 0);
        }

        private void LoadDaltavexSettings()
        {
            _xcp.SetMta(0x0000_00D2, 0xFF);
            var data = _xcp.Upload(20);
            // Parses the 20 uploaded bytes using the device byte order.
            Configuration = DuotecConfigurationConverter.FromByteArray(data.ToArray(), _xcp.BitConverter);
        }

        private void LoadCallavikSettings()
        {
            _xcp.SetMta(0x0000_00D3, 0xFF);
            var data = _xcp.Upload(32);
        }

        private void LoadCortecSettings()
        {
            _xcp.SetMta(0x0000_00D4, 0xFF);
            var data = _xcp.Upload(32);
            CortecConfiguration = PrbsConfiguration.FromByteArray(data, _xcp.BitConverter);
        }


        /// <summary>
        /// A 4-byte descriptor is read first because it supplies both the byte size of the scan
        /// list block and the maximum entry count. That count is copied to the sensor and to the
        /// parsed list.
        /// </summary>
        private void LoadScanList()
        {
            _xcp.SetMta(0x0000_0001, 0xFF);
            var data = _xcp.Upload(4);
            _descriptor = new ScanListDescriptor(data);
            //Upload Scan List
            _xcp.SetMta(0x0000_0006, 0xFF);
            var buffer = _xcp.UploadBlock(_descriptor.SizeInBytes);
            var parser = new ScanListParser();
            ScanList = parser.Parse(buffer);
            MaximumScanListLength = _descriptor.MaximumLength;
            ScanList.MaximumLength = (uint)_descriptor.MaximumLength;
        }

        /// <summary>
        /// Every one of the 32 DAQ lists is reset to event channel 0 and prescaler 0 before the raw
        /// lists are configured. Without DAQ support nothing is done here, because polling needs no
        /// setup.
        /// </summary>
        public void SetupRawDataMeasurement()
        {
            if (_xcp.DaqSupported)
            {
                for (int i = 0; i < 32; i++)
                {
                    _xcp.SetDaqListMode(DaqListMode.Direction, (ushort)i, 0, 0, 0);
                }
                SetupRawDataMeasurementDaq();
            }
        }

        public void SetupUserMeasurement()
        {
            if (_xcp.DaqSupported)
            {
                for (int i = 0; i < 32; i++)
                {
                    _xcp.SetDaqListMode(DaqListMode.Direction, (ushort)i, 0, 0, 0);
                }
                // DAQ configuration is left to the application; with no application, only the
                // reset above happens.
                Application?.SetupDaqMeasurement();
            }
        }

        private void SetupRawDataMeasurementPolling()
        {
            _pollingActive = true;
            // The task runs on the thread pool and no handle is kept, so the flag is the only way
            // to end it.
            Task.Factory.StartNew(PollingTask);
        }

        private void SetupUserDataMeasurementPolling()
        {
            _pollingActive = true;
            Task.Factory.StartNew(UserPollingTask);
        }

        /// <summary>
        /// Stands in for DAQ by reading the same data directly: 6 bytes from 0xBF are passed on as
        /// list 31, then consecutive 8-byte blocks following 0xA0 as entries 0 to Length−1.
        /// Everything goes through the same decoder, and the 200 ms pause allows at most about five
        /// cycles per second.
        /// </summary>
        private void PollingTask()
        {
            while (_pollingActive)
            {
                _xcp.SetMta(0x0000_00BF, 0xFF);
                var data = _xcp.Upload(0x06);
                SmallDaqPacketReceived(31, 0, data);
                _xcp.SetMta(0x0000_00A0, 0xFF);
                for (int entry = 0; entry < ScanList.Length; entry++)
                {
                    data = _xcp.Upload(0x08);
                    SmallDaqPacketReceived((byte)entry, 0, data);
                }
                Thread.Sleep(200);
            }

        }

        /// <summary>
        /// Unlike the raw poll loop, this loop has no pause, and every Poll call is followed by a
        /// trigger to all sinks.
        /// </summary>
        private void UserPollingTask()
        {
            while (_pollingActive)
            {
                Application?.Poll();
                foreach (var ts in SnapshotTriggerSinks())
                {
                    ts.Trigger();
                }
            }
        }

        /// <summary>
        /// Each scan entry gets its own DAQ list with the same number, event channel 160 + entry
        /// and one 8-byte ODT entry. For example, entry 2 uses list 2 and event 162. List 31 is
        /// kept for the common signals, which matches the daq == 31 branch in
        /// SmallDaqPacketReceived.
        /// </summary>
        private void SetupRawDataMeasurementDaq()
        {
            Logger.Debug("Enter - SetupRawDataMeasurement - {0}", Name);

            var eventChannel = _eventChannel;

            int entry = 0;
            for (; entry < ScanList.Length; entry++)
            {
                //PID for EntryX will be 160 + EntryX
                eventChannel = (ushort)(160 + entry);
                _xcp.SetDaqListMode(DaqListMode.Direction, (ushort)entry, eventChannel, _prescaler, 0);
                _xcp.SetDaqPointer((ushort)entry, 0, 0);
                _xcp.WriteDaq(0x00, 8, 0xFF, (uint)(160 + entry));
            }
            // The common list is only set up on the device once CreateSignals has created the
            // local common signal list.
            if (_commonSignalList != null)
            {
                eventChannel = 0xC0;
                _xcp.SetDaqListMode(DaqListMode.Direction, (ushort)31, eventChannel, _prescaler, 0);
                _xcp.SetDaqPointer((ushort)31, 0, 0);
                _xcp.WriteDaq(0x00, 6, 0xFF, 0x0000_00BF);
            }

            Logger.Debug("Leave - SetupRawDataMeasurement - {0}", Name);
        }

        /// <summary>
        /// Mirrors StartDaq, StartUserDaq and StopDaq calls only; the device is never queried.
        /// </summary>
        public bool DaqRunning { get; private set; }

        /// <summary>
        /// Values are only stored and take effect at the next raw DAQ setup; the prescaler is
        /// truncated to a byte, so 300 becomes 44.
        /// </summary>
        public void ConfigureDaq(int prescaler, int eventChannel)
        {
            _prescaler = (byte)prescaler;
            _eventChannel = (ushort)eventChannel;
        }

        public void StartDaq()
        {
            if (_xcp.DaqSupported)
            {
                // The handler is attached before the start command so that the first packets
                // already have a receiver.
                _xcp.DaqPacketReceived = SmallDaqPacketReceived;
                _xcp.StartStopSynch(DaqStartStopMode.StartSelected);
            }
            else
            {
                SetupRawDataMeasurementPolling();
            }

            DaqRunning = true;
        }

        public void StartUserDaq()
        {
            if (_xcp.DaqSupported)
            {
                _xcp.DaqPacketReceived = UserDaqPacketReceived;
                _xcp.StartStopSynch(DaqStartStopMode.StartSelected);
            }
            else
            {
                SetupUserDataMeasurementPolling();
            }

            DaqRunning = true;
        }

        /// <summary>
        /// The whole payload goes to the application, and every packet fires the trigger sinks,
        /// whereas raw data fires them only after the last entry.
        /// </summary>
        private void UserDaqPacketReceived(byte arg1, byte arg2, byte[] arg3)
        {
            Application?.ProcessMeasurementData(arg3);
            foreach (var ts in SnapshotTriggerSinks())
            {
                ts.Trigger();
            }
        }

        public void StopDaq()
        {
            if (_xcp.DaqSupported)
            {
                // DAQ is stopped before the handler is detached; in polling mode only the flag is
                // cleared, so a cycle already running, including its pause, still completes.
                _xcp.StartStopSynch(DaqStartStopMode.StopAll);
                _xcp.DaqPacketReceived = null;
            }
            else
            {
                _pollingActive = false;
            }

            DaqRunning = false;
        }

        /// <summary>
        /// List 31 carries three 16-bit values: signed T, then unsigned K1 and K3. For the other
        /// lists, byte 0 selects the layout: 0 for Duotec, 1 for Callavik and 2 for Cortec. Any
        /// exception is logged and the packet is dropped; this includes an as-cast yielding null
        /// when the entry's list has another type, and an index past the created lists.
        /// </summary>
        private void SmallDaqPacketReceived(byte daq, byte odt, byte[] data)
        {
            try
            {
                if (daq == 31)
                {
                    //TAndJunction T
                    var t = _xcp.BitConverter.ToInt16(data.Skip(0).Take(2).ToArray(), 0);
                    var k1 = _xcp.BitConverter.ToUInt16(data.Skip(2).Take(2).ToArray(), 0);
                    var k3 = _xcp.BitConverter.ToUInt16(data.Skip(4).Take(2).ToArray(), 0);
                    if (_commonSignalList != null)
                    {
                        _commonSignalList.T.AddValue(t);
                        _commonSignalList.K1.AddValue(k1);
                        _commonSignalList.K3.AddValue(k3);
                    }
                }
                else
                {
                    var type = data[0];
                    if (type == 0)
                    {
                        //Entry i
                        var scanList = _scanSignalLists[daq] as ScanSignalList2;
                        var dac = _xcp.BitConverter.ToInt16(data.Skip(2).Take(2).ToArray(), 0);
                        var steps = _xcp.BitConverter.ToUInt16(data.Skip(4).Take(2).ToArray(), 0);
                        var adc = _xcp.BitConverter.ToUInt16(data.Skip(6).Take(2).ToArray(), 0);

                        scanList.Steps.AddValue(steps);
                        scanList.Dac.AddValue(dac);
                        scanList.Adc.AddValue(adc);
                    }
                    else if (type == 1)
                    {
                        var callavikScanList = _scanSignalLists[daq] as ScanSignalListCallavik;
                        // Callavik layout: channel in byte 1, 16-bit time at byte 2, 32-bit
                        // magnitude at byte 4, which is stored in the Count signal.
                        var channel = (ushort)data[1];
                        var time = _xcp.BitConverter.ToUInt16(data.Skip(2).Take(2).ToArray(), 0);
                        var magnitudeData = data.Skip(4).Take(4).ToArray();
                        var magnitude = _xcp.BitConverter.ToUInt32(magnitudeData, 0);

                        callavikScanList.Channel.AddValue(channel);
                        callavikScanList.Count.AddValue(magnitude);
                        callavikScanList.Time.AddValue(time);
                    }
                    else if (type == 2)
                    {
                        var cortecScan = _scanSignalLists[daq] as CortecScan;
                        int transmission = _xcp.BitConverter.ToInt16(data.Skip(2).Take(2).ToArray(), 0);
                        int positive = _xcp.BitConverter.ToUInt16(data.Skip(4).Take(2).ToArray(), 0);
                        int negative = _xcp.BitConverter.ToUInt16(data.Skip(6).Take(2).ToArray(), 0);

                        cortecScan.Transmission.AddValue(transmission);
                        cortecScan.Positive.AddValue(positive);
                        cortecScan.Negative.AddValue(negative);
                    }

                    // The trigger fires only on the last entry, so with a ScanList.Length of 4 it
                    // fires when list 3 arrives; any type value, even an unknown one, still
                    // triggers here.
                    if (daq == ScanList.Length - 1)
                    {
                        foreach (var ts in SnapshotTriggerSinks())
                        {
                            ts.Trigger();
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// Rewrites the whole configuration image, not just the identity fields.
        /// </summary>
        public void DownloadGeneralInfo()
        {
            FlashConfiguration();
        }

        /// <summary>
        /// Writes only the scan list region, then rebuilds the signal lists so that decoding
        /// follows the new entry types.
        /// </summary>
        public void DownloadScanList()
        {
            _xcp.SetMta(0x0000_0006, 0xFF);
            var builder = new ScanListBuilder();
            var buffer = builder.Build(ScanList);
            _xcp.DownloadBlock(buffer);
            // Clearing is needed because CreateSignals appends to this list.
            _scanSignalLists.Clear();
            CreateSignals();
        }

        public void FlashDaltavexScanList()
        {
            FlashConfiguration();
            _scanSignalLists.Clear();
            CreateSignals();
        }

        private void FlashConfiguration()
        {
            // Image layout: 32 bytes identity (8 used, 24 zero), 32 Duotec, 32 Callavik (all zero),
            // 32 Cortec, 32 of 0xFF, 448 scan list, 400 user settings. 5×32 + 448 + 400 = 1008
            // bytes.
            var buffer = new List<byte>();
            buffer.AddRange(_xcp.BitConverter.GetBytes(SerialNumber));
            buffer.AddRange(_xcp.BitConverter.GetBytes(ProductionDate));
            buffer.AddRange(new byte[24]);

            var bufferConfiguration = DuotecConfigurationConverter.ToByteArray(_xcp.BitConverter, Configuration);
            buffer.AddRange(bufferConfiguration);
            // If a converter returns more than 32 bytes, the negative size makes the array
            // allocation throw OverflowException and nothing is flashed.
            buffer.AddRange(new byte[32 - bufferConfiguration.Length]);
            // Four zero bytes plus 28 zero bytes of padding leave the Callavik region as 32 zero
            // bytes.
            var callavikBuffer = new byte[4];
            buffer.AddRange(callavikBuffer);
            buffer.AddRange(new byte[32 - callavikBuffer.Length]);
            var cortecBuffer = PrbsConfiguration.ToByteArray(_xcp.BitConverter, CortecConfiguration);
            buffer.AddRange(cortecBuffer);
            buffer.AddRange(new byte[32 - cortecBuffer.Length]);
            for (int i = 0; i < 32; i++)
            {
                buffer.Add(0xFF);
            }

            //Add scan list
            var scanListBuilder = new ScanListBuilder();
            var scanListBuffer = scanListBuilder.Build(ScanList);

            buffer.AddRange(scanListBuffer);
            for (int i = 0; i < 448 - scanListBuffer.Length; i++)
            {
                buffer.Add(0xFF);
            }

            //Add user settings
            if (Application?.UserConfiguration != null)
            {
                var userConfigBuffer = Application.UserConfiguration.GetConfiguration();
                buffer.AddRange(userConfigBuffer);
                for (int i = 0; i < 400 - userConfigBuffer.Length; i++)
                {
                    buffer.Add(0xAA);
                }
            }
            else
            {
                for (int i = 0; i < 400; i++)
                {
                    buffer.Add(0xAA);
                }
            }

            //Add CRC
            var crcCalculator = new Stm32CrcCalculator();
            // The CRC covers only the 1008 image bytes; the 12 bytes of 0xFF and the 4-byte CRC
            // appended after it bring the programmed block to 1024 bytes.
            var crc = crcCalculator.Calculate(buffer.ToArray());

            for (int i = 0; i < 12; i++)
            {
                buffer.Add(0xFF);
            }
            buffer.AddRange(_xcp.BitConverter.GetBytes(crc));

            // The configuration base address is set before the programming sequence; the CRC check
            // later reads from the same address.
            _xcp.SetMta(0x0000_00D0, 0xFF);

            _xcp.ProgramStart();
            Thread.Sleep(1000);
            //We can use every sector. Every entry is located in a different one.
            _xcp.ProgramClear(0);

            //Download config blok to device
            _xcp.Program(buffer.ToList(), 4, 0);

            _xcp.ProgramReset();

            // A mismatch is only logged; the caller gets no exception or return value.
            if (!ConfigurationCrcCheck(crc))
            {
                Logger.Warning("CRC Check after download failed!");
            }
            else
            {
                Logger.Info("CRC Check OK");
            }
        }

        private bool ConfigurationCrcCheck(uint expectedCrc)
        {
            _xcp.SetMta(0x0000_00D0, 0xFF);

            // The device checksums the same 1008 bytes the CRC was computed over, so the two
            // values can be compared directly.
            var receivedCrc = _xcp.BuildChecksum(1008);

            return receivedCrc == expectedCrc;
        }

        /// <summary>
        /// Returns the first ScanList.Length lists; if fewer were created, the indexer throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public IEnumerable<IScanSignalList> GetSignalLists()
        {
            List<IScanSignalList> signalLists = new List<IScanSignalList>();
            for (int i = 0; i < ScanList.Length; i++)
            {
                signalLists.Add(_scanSignalLists[i]);
            }
            return signalLists;
        }

        public CommonSignalList2 CommonSignalList => _commonSignalList;

        /// <summary>
        /// Combines the scan lists, the common list, the attached external source and the
        /// application's signals when it is a signal source.
        /// </summary>
        public IEnumerable<ISignal> GetSignals()
        {
            List<ISignal> signals = new List<ISignal>();
            for (int i = 0; i < ScanList.Length; i++)
            {
                signals.AddRange(_scanSignalLists[i].GetSignals());
            }
            if (_commonSignalList != null)
            {
                signals.AddRange(_commonSignalList.GetSignals());
            }
            if (_externalSource != null)
            {
                signals.AddRange(_externalSource.GetSignals());
            }
            if (Application is ISignalSource)
            {
                signals.AddRange((Application as ISignalSource).GetSignals());
            }
            return signals;
        }

        /// <summary>
        /// Triggering follows data arrival, so starting and stopping the trigger does nothing.
        /// </summary>
        public void StartTrigger()
        {

        }

        public void StopTrigger()
        {

        }

        public void Subscribe(ITriggerSink triggerSink)
        {
            lock (_triggerSinks)
            {
                _triggerSinks.Add(triggerSink);
            }
        }

        public void Unsubscribe(ITriggerSink triggerSink)
        {
            lock (_triggerSinks)
            {
                _triggerSinks.Remove(triggerSink);
            }
        }

        private ITriggerSink[] SnapshotTriggerSinks()
        {
            lock (_triggerSinks)
            {
                return _triggerSinks.ToArray();
            }
        }

        /// <summary>
        /// With serial 42 this gives "Sensor Debug0042:DataReceived".
        /// </summary>
        public string TriggerSourceName => $"{Name}:DataReceived";

        /// <summary>
        /// Logging metadata comes first, followed by the external source's metadata when it
        /// provides any.
        /// </summary>
        public IEnumerable<string> GetMetadata()
        {
            var generator = new LoggingMetadataGenerator();
            var results = generator.Generate();

            if (_externalSource is IHaveMeasurementMetadata)
            {
                results.AddRange((_externalSource as IHaveMeasurementMetadata).GetMetadata());
            }
            return results;
        }

        /// <summary>
        /// Only one external source is held; attaching another replaces the previous one.
        /// </summary>
        public void AttachExternalSignalSource(ISignalSource externalSource)
        {
            _externalSource = externalSource;
        }

        public void UserCommand(byte id)
        {
            _xcp.UserCommand(id);
        }

        /// <summary>
        /// The id is used directly as the transfer address, then count bytes are read in one block
        /// upload.
        /// </summary>
        public byte[] Upload(byte id, int count)
        {
            _xcp.SetMta(id, 0xFF);
            return _xcp.UploadBlock(count);
        }

        /// <summary>
        /// Writes the Cortec settings directly to device memory without rebuilding the flash image
        /// or the signal lists.
        /// </summary>
        public void DownloadCortec()
        {
            var buffer = PrbsConfiguration.ToByteArray(_xcp.BitConverter, CortecConfiguration);
            _xcp.SetMta(0x0000_0004, 0xFF);
            _xcp.Download(buffer);
        }
    }
}
