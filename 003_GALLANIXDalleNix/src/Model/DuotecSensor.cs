/*
 * Runs one sensor over an XCP connection. Init connects, reads identity, software version,
 * configuration and scan list from fixed memory-transfer addresses, builds one signal list per
 * scan-list entry plus a common list, and registers the sensor with the signal manager.
 * Measurement data comes either as DAQ packets pushed by the protocol or, without DAQ support,
 * from a background loop that uploads the same blocks every 200 ms. Both paths end in
 * SmallDaqPacketReceived, which decodes the bytes into signals and triggers subscribers after the
 * last scan entry. The Download and Flash methods write settings back, and those that write the
 * scan list rebuild the signal lists afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Caliburn.Micro;
using Gallanix.Framework.Xcp.Protocol;
using Gallanix.Measurement.Model;
using Gallanix.Logging;
using SignalManagement;

namespace GALLANIX.DalleNix.Model
{
    /// <summary>
    /// Most members read ScanList, Name or SoftwareVersion, which only Init fills in. If Connect
    /// fails, none of them are set.
    /// </summary>
    public class DuotecSensor : ITriggerSource, IHaveMeasurementMetadata, IDaltavexSensor, ISignalSource, IActivatable
    {
        private readonly XcpProtocol _xcp;
        private CommonSignalList2 _commonSignalList;
        /// <summary>
        /// Packet handling indexes this list by DAQ list number, and GetSignals and GetSignalLists
        /// index it by position.
        /// </summary>
        private List<IScanSignalList> _scanSignalLists = new List<IScanSignalList>();
        private ScanListDescriptor _descriptor;
        /// <summary>
        /// Defaults to 1 and is set by ConfigureDaq. It is passed to every SetDaqListMode call in
        /// SetupRawDataMeasurementDaq, so ConfigureDaq must run before setup for a new value to
        /// apply.
        /// </summary>
        private byte _prescaler = 1;
        /// <summary>
        /// Loop flag for PollingTask. StopDaq clears it, and the loop exits once its current round
        /// and sleep are done.
        /// </summary>
        private bool _pollingActive;
        private ushort _eventChannel;
        private UserApplicationState _userApplicationState;
        /// <summary>
        /// Guarded by locking the list itself, because sinks can subscribe from other threads while
        /// packets arrive.
        /// </summary>
        private readonly List<ITriggerSink> _triggerSinks = new List<ITriggerSink>();
        /// <summary>
        /// Optional. When set, its signals and metadata are appended to this sensor's own.
        /// </summary>
        private ISignalSource _externalSource;
        private static ILogger Logger = Logger<DuotecSensor>.Create();

        public DuotecSensor(XcpProtocol xcp)
        {
            _xcp = xcp;
        }

        public string Connection
        {
            get { return _xcp.TransportChannel; }
        }
        
        public uint SerialNumber { get; set; }

        public uint ProductionDate { get; set; }
        public string SoftwareName { get; set; }
        public SoftwareVersion SoftwareVersion { get; set; }
        public UserApplication UserApplication { get; set; }

        public string SoftwareVersionString
        {
            // Example: Major 1, Minor 2 and Revision 931 give "1.2.931".
            get { return $"{this.SoftwareVersion.Major}.{this.SoftwareVersion.Minor}.{this.SoftwareVersion.Revision}"; }
        }

        public int MaximumSteps { get; set; }
        public int MaximumScanListLength { get; set; }

        public DuotecConfiguration Configuration { get; set; }
        public string Name { get; set; }

        public ScanList2 ScanList { get; set; }

        /// <summary>
        /// Order matters: Name needs SerialNumber, and CreateSignals needs Name, ScanList and
        /// MaximumScanListLength. If Connect returns false, nothing is loaded or registered.
        /// </summary>
        public void Init()
        {
            if (_xcp.Connect())
            {
                LoadGeneralInformation();
                LoadSoftwareInformation();
                LoadDaltavexSettings();
                LoadScanList();
                LoadUserApplication();
                // The "0000" format pads to four digits: serial 42 gives "Sensor0042", and longer
                // serials keep all their digits.
                Name = $"Sensor{SerialNumber:0000}";
                CreateSignals();
                IoC.Get<ISignalManager>().RegisterSignalSource(this);
                IoC.Get<ISignalManager>().RegisterTriggerSource(this);


            }
        }

        /// <summary>
        /// Unregisters whether or not Init connected and registered.
        /// </summary>
        public void Deinit()
        {
            _xcp.Deinit();
            IoC.Get<ISignalManager>().UnregisterSignalSource(this);
            IoC.Get<ISignalManager>().UnregisterTriggerSource(this);
        }

        /// <summary>
        /// Appends to _scanSignalLists, so a rebuild must clear it first. Entries must hold at
        /// least MaximumScanListLength items. Each Daltavex, Callavik or Cortec entry adds one list.
        /// List i matches entry i only while every earlier entry has one of these types, and packet
        /// handling indexes by that position.
        /// </summary>
        private void CreateSignals()
        {
            for (int i = 0; i < MaximumScanListLength; i++)
            {
                if (this.ScanList.Entries[i].MeasurementType == MeasurementType.Daltavex)
                {
                    _scanSignalLists.Add(new ScanSignalList2(i, Name));
                }

                if (this.ScanList.Entries[i].MeasurementType == MeasurementType.Callavik)
                {
                    _scanSignalLists.Add(new ScanSignalListCallavik(i, Name));
                }

                if (this.ScanList.Entries[i].MeasurementType == MeasurementType.Cortec)
                {
                    _scanSignalLists.Add(new CortecScan(i, Name));
                }
            }

            _commonSignalList = new CommonSignalList2(Name);

            foreach (var signalList in _scanSignalLists)
            {
                // Signals are created only after every list has been added.
                signalList.CreateSignals();
            }

            _commonSignalList.CreateSignals();
        }

        private void LoadSoftwareInformation()
        {
            _xcp.SetMta(0, 0xff);
            

            // The second upload continues where the first ended, because XCP uploads advance the
            // MTA.
            var bytes = _xcp.Upload(16);
            // Names shorter than 16 characters are padded with NULs, and these are trimmed.
            SoftwareName = Encoding.ASCII.GetString(bytes.Take(16).ToArray()).TrimEnd('\0');
            bytes = _xcp.Upload(4);
            // Bytes 0 and 1 are taken raw. The revision in bytes 2–3 uses the protocol's byte
            // order.
            SoftwareVersion = new SoftwareVersion
            {
                Major = bytes[0],
                Minor = bytes[1],
                Revision = _xcp.BitConverter.ToUInt16(bytes.Skip(2).Take(2).ToArray(), 0)
            };
        }

        public void Activate()
        {
            _xcp.UserCommand(0xc0);
        }

        public void Deactivate()
        {
            _xcp.UserCommand(0xc1);
        }

        public void StartUserDaq()
        {
            throw new NotImplementedException();
        }

        private void LoadUserApplication()
        {
        }

        private void DownloadUserapplicationState()
        {
        }

        private void LoadGeneralInformation()
        {
            _xcp.SetMta(176, 0xff);
            // Nine bytes are read but only eight are decoded: bytes 0–3 give the serial and bytes
            // 4–7 the production date.
            byte[] bytes = _xcp.Upload(9);
            SerialNumber = _xcp.BitConverter.ToUInt32(bytes.Take(4).ToArray(), 0);
            ProductionDate = _xcp.BitConverter.ToUInt32(bytes.Skip(4).Take(4).ToArray(), 0);
        }

        private void LoadDaltavexSettings()
        {
            _xcp.SetMta(2, 0xff);
            
            byte[] bytes = _xcp.Upload(20);
            

            // The protocol's BitConverter is passed so that multi-byte fields use the device's
            // byte order.
            Configuration = DuotecConfigurationConverter.FromByteArray(bytes.ToArray(), _xcp.BitConverter);
        }

        private void LoadCallavikSettings()
        {
            _xcp.SetMta(3, 0xff);

            byte[] bytes = _xcp.Upload(32);
        }

        private void LoadScanList()
        {
            // The 4-byte descriptor gives the block size and the maximum length. The scan list
            // itself is then read as one block from MTA 4.
            _xcp.SetMta(1, 0xff);
            byte[] bytes = _xcp.Upload(4);
            _descriptor = new ScanListDescriptor(bytes);

            _xcp.SetMta(4, 0xff);
            byte[] data = _xcp.UploadBlock(_descriptor.SizeInBytes);

            ScanListParser parser = new ScanListParser();
            ScanList = parser.Parse(data);
            MaximumScanListLength = _descriptor.MaximumLength;
            // The maximum length is copied onto both the sensor and the ScanList object.
            ScanList.MaximumLength = (uint)_descriptor.MaximumLength;
        }

        /// <summary>
        /// If XCP supports daq the measurement is using XCP data acquisition, otherwise data is uploaded via polling.
        /// </summary>
        public void SetupRawDataMeasurement()
        {
            // Without DAQ support nothing is configured here. StartDaq then runs the polling loop
            // instead.
            if (_xcp.DaqSupported)
            {
                SetupRawDataMeasurementDaq();
            }
        }

        public void SetupUserMeasurement()
        {
            throw new NotImplementedException();
        }

        private void SetupRawDataMeasurementPolling()
        {
            _pollingActive = true;

            Task.Factory.StartNew(PollingTask);
        }

        private void PollingTask()
        {
            while (_pollingActive)
            {
                // The common block is read as 6 bytes from 191 below revision 931 and from 223
                // otherwise. It is handed on as list 31, which is the number the DAQ path assigns
                // to it.
                _xcp.SetMta((byte)(this.SoftwareVersion.Revision < 931 ? 191 : 223), 0xff);
                var data = _xcp.Upload(6);
                SmallDaqPacketReceived(31, 0, data);

                _xcp.SetMta(160, 0xff);
                // Each entry reads 10 bytes after the previous one without resetting the MTA. From
                // revision 931 on, entry 16 moves it to 208, matching the DAQ setup where entry 16
                // maps to 192 + 16.
                for (var i = 0; i < ScanList.Length; i++)
                {
                    if (i == 16 && this.SoftwareVersion.Revision >= 931)
                    {
                        _xcp.SetMta(208, 0xff);
                    }

                    data = _xcp.Upload(10);
                    SmallDaqPacketReceived((byte)i, 0, data);
                }

                System.Threading.Thread.Sleep(200);
            }
        }
        
        private void SetupRawDataMeasurementDaq()
        {
            Logger.Debug("Enter - SetupRawDataMeasurement - {0}", Name);

            // Each scan entry i gets DAQ list i carrying 10 bytes, and list 31 carries the 6-byte
            // common block. Revision 931 and later move entries 16 and up, and the common block,
            // to other addresses.
            if (this.SoftwareVersion.Revision < 931)
            {
                for (var i = 0; i < ScanList.Length; i++)
                {
                    _xcp.SetDaqListMode(DaqListMode.Direction, (ushort)i, (ushort)(160 + i), _prescaler, 0);
                    _xcp.SetDaqPointer((ushort)i, 0, 0);
                    _xcp.WriteDaq(0, 10, 0xff, (uint)(160 + i));
                }

                // The common DAQ list is set up only once CreateSignals has run.
                if (_commonSignalList != null)
                {
                    _xcp.SetDaqListMode(DaqListMode.Direction, (ushort)31, (ushort)192, _prescaler, 0);
                    _xcp.SetDaqPointer((ushort)31, 0, 0);
                    _xcp.WriteDaq(0, 6, 0xff, 191);
                }
            }
            else
            {
                for (var i = 0; i < ScanList.Length; i++)
                {
                    _xcp.SetDaqListMode(DaqListMode.Direction, (ushort)i, (ushort)(160 + i), _prescaler, 0);
                    _xcp.SetDaqPointer((ushort)i, 0, 0);

                    if (i < 16)
                    {
                        _xcp.WriteDaq(0, 10, 0xff, (uint)(160 + i));
                    }
                    else
                    {
                        // Example: i = 15 reads from 175, i = 16 from 208, and i = 20 from 212.
                        _xcp.WriteDaq(0, 10, 0xff, (uint)(192 + i));
                    }
                }

                if (_commonSignalList != null)
                {
                    _xcp.SetDaqListMode(DaqListMode.Direction, (ushort)31, (ushort)192, _prescaler, 0);
                    _xcp.SetDaqPointer((ushort)31, 0, 0);
                    _xcp.WriteDaq(0, 6, 0xff, 223);
                }
            }

            Logger.Debug("Leave - SetupRawDataMeasurement - {0}", Name);
        }

        public bool DaqRunning { get; private set; }

        /// <summary>
        /// The casts keep only the low bits: a prescaler of 300 becomes 44, and an event channel of
        /// 70000 becomes 4464.
        /// </summary>
        public void ConfigureDaq(int prescaler, int eventChannel)
        {
            _prescaler = (byte) prescaler;
            _eventChannel = (ushort) eventChannel;
        }

        public void StartDaq()
        {
            if (_xcp.DaqSupported)
            {
                // The handler is attached before starting and detached only after stopping, so no
                // packet arrives without it.
                _xcp.DaqPacketReceived = SmallDaqPacketReceived;
                _xcp.StartStopSynch(DaqStartStopMode.StartSelected);
            }
            else
            {
                SetupRawDataMeasurementPolling();
            }
            // Set for both paths, including polling.
            DaqRunning = true;
        }

        public void StopDaq()
        {
            if (_xcp.DaqSupported)
            {
                _xcp.StartStopSynch(DaqStartStopMode.StopAll);
                _xcp.DaqPacketReceived = null;
            }
            else
            {
                _pollingActive = false;

            }
            DaqRunning = false;
        }

        private void SmallDaqPacketReceived(byte daq, byte odt, byte[] data)
        {
            try
            {
                // List 31 is the common block: signed t in bytes 0–1, K1 in bytes 2–3 and K3 in
                // bytes 4–5. It returns early, so it never fires triggers.
                if (daq == 31)
                {
                    short t = _xcp.BitConverter.ToInt16(data.Skip(0).Take(2).ToArray(), 0);
                    ushort K1 = _xcp.BitConverter.ToUInt16(data.Skip(2).Take(2).ToArray(), 0);
                    ushort K3 = _xcp.BitConverter.ToUInt16(data.Skip(4).Take(2).ToArray(), 0);

                    if (_commonSignalList != null)
                    {
                        _commonSignalList.T.AddValue(t);
                        _commonSignalList.K1.AddValue(K1);
                        _commonSignalList.K3.AddValue(K3);
                    }

                    return;
                }

                // Byte 0 selects the decoding, and the DAQ number picks the signal list. An index
                // past the lists, or a list of a different type (giving null from "as"), throws
                // and is caught below.
                var type = data[0];
                if (type == (byte)ListType.Duotec)
                {
                    var sl = _scanSignalLists[(int)daq] as ScanSignalList2;

                    // Bytes 2–3 are read as signed and stored in Dac. Byte 1 is not read.
                    short t = _xcp.BitConverter.ToInt16(data.Skip(2).Take(2).ToArray(), 0);
                    ushort steps = _xcp.BitConverter.ToUInt16(data.Skip(4).Take(2).ToArray(), 0);
                    ushort adc = _xcp.BitConverter.ToUInt16(data.Skip(6).Take(2).ToArray(), 0);
                    ushort c = _xcp.BitConverter.ToUInt16(data.Skip(8).Take(2).ToArray(), 0);

                    sl.Steps.AddValue(steps);
                    sl.Dac.AddValue(t);
                    sl.Adc.AddValue(adc);

                    sl.C.AddValue(c);
                }
                else if (type == (byte)ListType.Callavik)
                {
                    var sl = _scanSignalLists[(int) daq] as ScanSignalListCallavik;

                    // Callavik: byte 1 is the channel, bytes 4-5 the time and bytes 6-9 a 32-bit
                    // count.
                    ushort channel = data[1];
                    var time = _xcp.BitConverter.ToUInt16(data.Skip(4).Take(2).ToArray(), 0);
                    var countBytes = data.Skip(6).Take(4).ToArray();
                    uint count = _xcp.BitConverter.ToUInt32(countBytes, 0);

                    sl.Channel.AddValue(channel);
                    sl.Count.AddValue(count);
                    sl.Time.AddValue(time);
                }

                else if (type == (byte) ListType.Cortec)
                {
                    var sl = _scanSignalLists[(int)daq] as CortecScan;

                    // Signed transmission in bytes 2–3 and unsigned positive and negative values
                    // in bytes 4–7, all widened to int.
                    int transmissionRaw = _xcp.BitConverter.ToInt16(data.Skip(2).Take(2).ToArray(), 0);
                    int positiveRaw = _xcp.BitConverter.ToUInt16(data.Skip(4).Take(2).ToArray(), 0);
                    int negativeRaw = _xcp.BitConverter.ToUInt16(data.Skip(6).Take(2).ToArray(), 0);

                    sl.Transmission.AddValue(transmissionRaw);
                    sl.Positive.AddValue(positiveRaw);
                    sl.Negative.AddValue(negativeRaw);
                }

                // Fires once per round, after the last entry: for a 4-entry scan list, on DAQ list
                // 3.
                if (daq == this.ScanList.Length - 1)
                {
                    ITriggerSink[] sinks;
                    // Sinks are copied under the lock and called outside it, so a sink may
                    // subscribe or unsubscribe during Trigger.
                    lock (_triggerSinks) sinks = _triggerSinks.ToArray();
                    foreach (var sink in sinks)
                    {
                        sink.Trigger();
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the packet's remaining values are dropped.
                Logger.Error(ex.Message);
            }
        }        

        public void DownloadGeneralInfo()
         {
            // Clears, then programs 8 bytes (serial, then date) at 176, which is where
            // LoadGeneralInformation reads them.
            _xcp.ProgramStart();
            _xcp.SetMta(176, 0xff);
            _xcp.ProgramClear(0);
            List<byte> bytes = new List<byte>();
            bytes.AddRange(_xcp.BitConverter.GetBytes(SerialNumber));
            bytes.AddRange(_xcp.BitConverter.GetBytes(ProductionDate));

            _xcp.Program(bytes, 4, 0);
            _xcp.ProgramReset();
        }

        public void DownloadScanList()
        {
            _xcp.SetMta(4, 0xff);

            var builder = new ScanListBuilder();
            var bytes = builder.Build(ScanList);
           
            _xcp.DownloadBlock(bytes);

            // Clearing is required because CreateSignals appends.
            _scanSignalLists.Clear();
            CreateSignals();
        }

        public void FlashDaltavexScanList()
        {
            _xcp.ProgramStart();

            // The program area is cleared first only when the software name contains "TRINITY".
            if (SoftwareName.Contains("TRINITY"))
            {
                _xcp.ProgramClear(0);
            }

            // Programs at 178, while LoadScanList reads the list from MTA 4.
            _xcp.SetMta(178, 0xff);

            var builder = new ScanListBuilder();
            var bytes = builder.Build(ScanList);

            _xcp.Program(bytes.ToList(), 4, 0);
            _xcp.ProgramReset();

            _scanSignalLists.Clear();
            CreateSignals();
        }

        public void DownloadDaltavexConfiguration()
        {
            // Same address as LoadDaltavexSettings; FlashDaltavexConfiguration programs 177 instead.
            _xcp.SetMta(2, 0xff);

            byte[] bytes = DuotecConfigurationConverter.ToByteArray(_xcp.BitConverter, Configuration);

            // Uses a plain Download rather than the ProgramStart/Program/ProgramReset sequence
            // used by FlashDaltavexConfiguration.
            _xcp.Download(bytes);
        }

        public void FlashDaltavexConfiguration()
        {
            _xcp.ProgramStart();
            _xcp.SetMta(177, 0xff);

            var bytes = DuotecConfigurationConverter.ToByteArray(_xcp.BitConverter, Configuration);

            _xcp.Program(bytes.ToList(), 4, 0);
            _xcp.ProgramReset();
        }

        // We only return the lists that are not empty.
        // If a list is empty we cannot show the signals, since there are no signals available.
        // and therefore we cannot analyse them in conditional programming.
        public IEnumerable<IScanSignalList> GetSignalLists()
        {
            // Returns the first ScanList.Length lists by position, and throws if fewer exist.
            var lists = new List<IScanSignalList>();
            for (var i = 0; i < ScanList.Length; i++)
            {
                lists.Add(_scanSignalLists[i]);
            }

            return lists;
        }

        public CommonSignalList2 CommonSignalList
        {
            get { return _commonSignalList; }
        }

        /// <summary>
        /// Order: scan lists, then the common list, then the external source.
        /// </summary>
        public IEnumerable<ISignal> GetSignals()
        {
            var signals = new List<ISignal>();
            for (var i = 0; i < ScanList.Length; i++)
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

            return signals;
        }

        public void StartTrigger()
        {
        }

        public void StopTrigger()
        {
        }

        // Support for ITriggerSource
        public void Subscribe(ITriggerSink triggerSink)
        {
            // A sink subscribed twice is triggered twice per round.
            lock (_triggerSinks) _triggerSinks.Add(triggerSink);
        }

        public void Unsubscribe(ITriggerSink triggerSink)
        {
            // Removes one occurrence. A sink that is not subscribed is ignored.
            lock (_triggerSinks) _triggerSinks.Remove(triggerSink);
        }


        /// <summary>
        /// Example: "Sensor0042:DataReceived".
        /// </summary>
        public string TriggerSourceName => Name + ":DataReceived";

        public IEnumerable<string> GetMetadata()
        {
            var generator = new ViewModel.LoggingMetadataGenerator();
            var data = generator.Generate();

            // Metadata from the external source is added only if it implements
            // IHaveMeasurementMetadata.
            if (_externalSource is IHaveMeasurementMetadata)
            {
                data.AddRange((_externalSource as IHaveMeasurementMetadata).GetMetadata());
            }

            return data;
        }

        public void EraseUserApplication()
        {
            // The state is set to Inactive before clearing 192 with ProgramClear(8).
            _userApplicationState = UserApplicationState.Inactive;
            DownloadUserapplicationState();

            _xcp.ProgramStart();
            _xcp.SetMta(192, 0xff);
            _xcp.ProgramClear(8);
            _xcp.ProgramReset();
        }

        public void DownloadUserApplication(List<byte> data)
        {
            _userApplicationState = UserApplicationState.Inactive;
            DownloadUserapplicationState();

            _xcp.ProgramStart();
            _xcp.SetMta(192, 0xff);
            _xcp.Program(data, 4, 0);
            _xcp.ProgramReset();

            // Set to Init only after programming and ProgramReset have run.
            _userApplicationState = UserApplicationState.Init;
            DownloadUserapplicationState();
        }

        public void AttachExternalSignalSource(ISignalSource externalSource)
        {
            _externalSource = externalSource;
        }

        public void UserCommand(byte id)
        {
            _xcp.UserCommand(id);
        }

        /// <summary>
        /// Generic read of count bytes from MTA id, using a block upload.
        /// </summary>
        public byte[] Upload(byte id, int count)
        {
            _xcp.SetMta(id, 0xff);

            return _xcp.UploadBlock(count);
        }

        public void SetupRawDataMultiMeasurement()
        {
            throw new NotImplementedException();
        }

        public void StartDaqMulti()
        {
            throw new NotImplementedException();
        }

        public void StopDaqMulti()
        {
            throw new NotImplementedException();
        }
    }
}
