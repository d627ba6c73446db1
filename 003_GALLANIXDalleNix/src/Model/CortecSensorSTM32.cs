/*
 * Drives one sensor over XCP. On a successful connect it reads identity, PRBS and evaluation
 * settings and a 15-slot scan list from fixed addresses, builds the slot and device signals, and
 * registers itself with the signal manager. During a measurement, DAQ lists 0 to ScanList.Length −
 * 1 feed the slot signals and list 15 feeds temperature and boost voltage. The packet of the last
 * active slot fires every subscribed trigger sink. Edited settings go back either to working
 * addresses, through DownloadConfiguration and DownloadScanList, or to 0x00B0–0x00B4 through
 * FlashConfiguration. Settings, scan list and signals exist only after Init has connected.
 */
using Gallanix.Framework.Xcp.Protocol;
using Caliburn.Micro;
using Gallanix.Logging;
using SignalManagement;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Gallanix.Framework.Xcp.Common;

namespace GALLANIX.DalleNix.Model
{
    public class CortecSensorSTM32 : ISignalSource, ITriggerSource, IHaveMeasurementMetadata, IActivatable
    {
        /// <summary>
        /// A single logger shared by all instances; it is used only to report exceptions from
        /// packet decoding.
        /// </summary>
        private static ILogger Logger = Logger<CortecSensorSTM32>.Create();

        private ISignal _temperatureSignal;
        private ISignal _boostVoltageSignal;
        private ISignal _resultSignal;
        private readonly XcpProtocol _xcp;

        public CortecSensorSTM32(XcpProtocol xcp)
        {
            _xcp = xcp;
        }

        public string Connection
        {
            get
            {
                return _xcp.TransportChannel;
            }
        }
            
        /// <summary>
        /// Always filled with 15 CortecScan slots, whatever ScanList.Length is. GetSignals and the
        /// packet handler index it by slot or DAQ list number.
        /// </summary>
        private List<IScanSignalList> _scanSignalLists = new List<IScanSignalList>();
        /// <summary>
        /// Every access locks this list. The packet handler copies it under the lock and calls the
        /// sinks outside it.
        /// </summary>
        private readonly List<ITriggerSink> _triggerSinks = new List<ITriggerSink>();

        public void Init()
        {
            // If Connect fails, nothing below runs. Name, the settings, ScanList and all signals
            // stay null, and the device is not registered.
            if (_xcp.Connect())
            {
                LoadSoftwareInformation();
                LoadSettings();
                // Name depends on SerialNumber, so LoadSoftwareInformation must come first.
                // CreateSignals must follow, because each slot copies Name when it is built.
                // Serial 42 gives "Cortec0042"; serial 12345 gives "Cortec12345".
                Name = $"Cortec{SerialNumber:0000}";
                CreateSignals();
                _temperatureSignal = new Signal<int>(Name, "Temperature");
                _boostVoltageSignal = new Signal<int>(Name, "BoostVoltage");
                _resultSignal = new Signal<int>(Name, "Result");
                // Registration comes last, so the manager only ever sees a source whose signals
                // already exist.
                IoC.Get<ISignalManager>().RegisterSignalSource(this);
                IoC.Get<ISignalManager>().RegisterTriggerSource(this);
            }
        }

        public void DeInit()
        {
            _xcp.Deinit();
            IoC.Get<ISignalManager>().UnregisterSignalSource(this);
            IoC.Get<ISignalManager>().UnregisterTriggerSource(this);
        }

        /// <summary>
        /// All 15 slots are constructed first and their signals created in a second pass; every
        /// slot gets the same device name.
        /// </summary>
        private void CreateSignals()
        {
            for (int i = 0; i < 15; i++)
            {
                _scanSignalLists.Add(new CortecScan(i, Name));
            }
            foreach (var scanSignalList in _scanSignalLists)
            {
                scanSignalList.CreateSignals();
            }
        }

        private void LoadSettings()
        {
            // 10 bytes at 0x0010 become the PRBS configuration and 16 bytes at 0x0011 the
            // evaluation configuration. DownloadConfiguration writes back to these same two
            // addresses.
            _xcp.SetMta(0x0010, 0xFF);
            var data = _xcp.Upload(10);
            PrbsConfiguration = PrbsConfiguration.FromByteArray(data.ToArray(), _xcp.BitConverter);

            _xcp.SetMta(0x0011, 0xFF);
            data = _xcp.Upload(16);

            EvaluationConfiguration = CortecEvaluationConfiguration.FromByteArray(data.ToArray(), _xcp.BitConverter);

            _xcp.SetMta(0x0020, 0xFF);
            // The scan-list length is a four-byte value at 0x0020, read in the protocol's byte
            // order. It decides how many slots are measured, listed by GetSignals and used to fire
            // triggers.
            var length = _xcp.BitConverter.ToUInt32(_xcp.Upload(4).ToArray(), 0);
            ScanList = new CortecScanList();
            ScanList.Length = length;
            _xcp.SetMta(0x0021, 0xFF);
            // The block at 0x0021 holds 15 four-byte entries, 60 bytes in all. Bytes 0–1 of each
            // entry are the PRBS mask and bytes 2–3 the static mask. The loop steps i = 0, 4, …,
            // 56, so entry 2 comes from bytes 8–11. All 15 entries are added, even those past
            // Length.
            var scanListData = _xcp.UploadBlock(60);
            for (int i = 0; i < 60; i += 4)
            {
                var entryData = scanListData.Skip(i).Take(4).ToArray();
                var entry = new CortecScanListEntry();
                entry.PrbsOutputMask = BitConverter.ToUInt16(entryData, 0);
                entry.StaticOutputMask = BitConverter.ToUInt16(entryData, 2);
                ScanList.Entries.Add(entry);
            }
        }
        public CortecScanList ScanList { get; set; }
        /// <summary>
        /// Writes the length to 0x0020 and the 60 entry bytes to 0x0021, the same addresses
        /// LoadSettings reads, so a later reload returns what was written here.
        /// </summary>
        public void DownloadScanList()
        {
            _xcp.SetMta(0x0020, 0xFF);
            _xcp.Download(_xcp.BitConverter.GetBytes(ScanList.Length));
            _xcp.SetMta(0x0021, 0xFF);
            _xcp.DownloadBlock(ScanListToByteArray());
        }

        /// <summary>
        /// Builds the 60-byte layout that LoadSettings parses: for each of 15 entries, the PRBS
        /// mask and then the static mask, two bytes each, in the protocol's byte order. Entries
        /// must hold at least 15 items, or the indexing throws.
        /// </summary>
        private byte[] ScanListToByteArray()
        {
            var data = new List<byte>();
            for (int i = 0; i < 15; i++)
            {
                data.AddRange(_xcp.BitConverter.GetBytes(ScanList.Entries[i].PrbsOutputMask));
                data.AddRange(_xcp.BitConverter.GetBytes(ScanList.Entries[i].StaticOutputMask));
            }
            return data.ToArray();
        }

        private void LoadSoftwareInformation()
        {
            //get sensor name
            _xcp.SetMta(0,0xFF);
            var data = _xcp.Upload(16);
            // Trailing NULs are trimmed, so a name shorter than 16 bytes ends at its last real
            // character.
            SoftwareName = Encoding.ASCII.GetString(data.Take(16).ToArray()).TrimEnd('\0');
            //get software version
            data = _xcp.Upload(4);
            // These four bytes follow the 16 name bytes without a new SetMta, because XCP UPLOAD
            // advances the transfer address. Byte 0 is the major version, byte 1 the minor, and
            // bytes 2–3 the revision.
            SoftwareVersion = new SoftwareVersion
            {
                Major = data[0],
                Minor = data[1],
                Revision = _xcp.BitConverter.ToUInt16(data.Skip(2).Take(2).ToArray(), 0)
            };

            //get serial number
            _xcp.SetMta(0x00B0,0xFF);
            data = _xcp.Upload(4);
            // The serial number is four bytes at 0x00B0, the same address FlashConfiguration
            // programs it back to.
            SerialNumber = _xcp.BitConverter.ToUInt32(data.Take(4).ToArray(), 0);
        }

        /// <summary>
        /// Lists slot signals only for the first ScanList.Length slots, then temperature, boost
        /// voltage and result. With Length 3 that is 9 slot signals plus 3, so 12. A Length above
        /// 15 would index past the slot list and throw.
        /// </summary>
        public IEnumerable<ISignal> GetSignals()
        {
            var signalList = new List<ISignal>();
            for (int i = 0; i < ScanList.Length; i++)
            {
                signalList.AddRange(_scanSignalLists[i].GetSignals());
            }

            signalList.Add(_temperatureSignal);
            signalList.Add(_boostVoltageSignal);
            signalList.Add(_resultSignal);
            return signalList;
        }

        public PrbsConfiguration PrbsConfiguration { get; set; }
        public CortecEvaluationConfiguration EvaluationConfiguration { get; set; }

        #region ISensor
        public string Name { get; private set; }
        public string SoftwareName { get; set; }
        public uint SerialNumber { get; set; }
        public SoftwareVersion SoftwareVersion { get; set; }
        #endregion

        public bool MeasurementRunning { get; private set; }

        public void StartTrigger()
        {
        }

        public void StopTrigger()
        {
        }

        public void Subscribe(ITriggerSink triggerSink)
        {
            lock (_triggerSinks) _triggerSinks.Add(triggerSink);
        }

        public void Unsubscribe(ITriggerSink triggerSink)
        {
            lock (_triggerSinks) _triggerSinks.Remove(triggerSink);
        }

        public string TriggerSourceName => Name + ":DataReceived";

        /// <summary>
        /// Sets up one DAQ list per active slot: 8 bytes each, tied to 0x00A0 plus the list index,
        /// so list 3 uses 0x00A3. List 15 gets 6 bytes at 0x00AF. DaqPacketReceived decodes exactly
        /// these sizes.
        /// </summary>
        public void SetupRawDataMeasurement()
        {
            for (int i = 0; i < ScanList.Length; i++)
            {
                _xcp.SetDaqListMode(DaqListMode.Timestamp, (ushort)i, (ushort)(0x00A0 + i), 1, 0);
                _xcp.SetDaqPointer((ushort)i, 0, 0);
                _xcp.WriteDaq(0, 8, 0xFF,(uint)(0x00A0 + i));
            }

            _xcp.SetDaqListMode(DaqListMode.Timestamp, 15, 0x00AF, 1, 0);
            _xcp.SetDaqPointer(15, 0, 0);
            _xcp.WriteDaq(0, 6, 0xFF, 0x00AF);
        }
        public void Activate()
        {
            _xcp.UserCommand(0xC0);
        }

        public void Deactivate()
        {
            _xcp.UserCommand(0xC1);
        }

        public void StartMeasurement()
        {
            SetupRawDataMeasurement();
            // The handler is assigned before the start, so packets sent right away are handled.
            // StopMeasurement reverses the order: it stops all lists first and clears the handler
            // afterwards.
            _xcp.DaqPacketReceived = DaqPacketReceived;
            _xcp.StartStopSynch(DaqStartStopMode.StartSelected);
            MeasurementRunning = true;
        }

        public void StopMeasurement()
        {
            _xcp.StartStopSynch(DaqStartStopMode.StopAll);
            _xcp.DaqPacketReceived = null;
            MeasurementRunning = false;
        }

        private void DaqPacketReceived(byte daq, byte odt, byte[] data)
        {
            try
            {
                if (daq == 15)
                {
                    // List 15 carries a signed temperature in bytes 2–3 and an unsigned boost
                    // voltage in bytes 4–5; bytes 0–1 are not read.
                    var temperature = _xcp.BitConverter.ToInt16(data.Skip(2).Take(2).ToArray(), 0);
                    var boostVoltage = _xcp.BitConverter.ToUInt16(data.Skip(4).Take(2).ToArray(), 0);
                    _temperatureSignal.AddValue((int)temperature);
                    _boostVoltageSignal.AddValue((int)boostVoltage);
                }
                else
                {
                    // Only packets whose first byte is 2 carry slot values: signed transmission in
                    // bytes 2–3, unsigned positive in 4–5 and unsigned negative in 6–7. Other
                    // packets still reach the trigger check below.
                    if (data[0] == 2)
                    {
                        var scanSignalList = _scanSignalLists[daq] as CortecScan;
                        int transmission = _xcp.BitConverter.ToInt16(data.Skip(2).Take(2).ToArray(), 0);
                        int positive = _xcp.BitConverter.ToUInt16(data.Skip(4).Take(2).ToArray(), 0);
                        int negative = _xcp.BitConverter.ToUInt16(data.Skip(6).Take(2).ToArray(), 0);
                        scanSignalList.Transmission.AddValue(transmission);
                        scanSignalList.Positive.AddValue(positive);
                        scanSignalList.Negative.AddValue(negative);
                    }

                    // The last active slot closes a scan, so with Length 4 the packet of list 3
                    // fires the triggers. Calling the sinks on a copied array means a sink that
                    // subscribes or unsubscribes inside Trigger does not disturb the loop.
                    if (daq == ScanList.Length - 1)
                    {
                        ITriggerSink[] sinks;
                        lock (_triggerSinks) sinks = _triggerSinks.ToArray();
                        foreach (var triggerSink in sinks)
                        {
                            triggerSink.Trigger();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, for example from a packet too short for its fields, is logged by
                // message only. The packet is dropped and later packets are still processed.
                Logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// Reads the software and PRBS objects, so LoadSoftwareInformation and LoadSettings must
        /// have run. Start state and toggle mask are printed as four hex digits; the output mask as
        /// two.
        /// </summary>
        public IEnumerable<string> GetMetadata()
        {
            return new[]
            {
                $"SoftwareName:\t{SoftwareName}",
                $"SoftwareVersion:\t{SoftwareVersion.Major}.{SoftwareVersion.Minor}.{SoftwareVersion.Revision}",
                $"PRBS Length:\t{PrbsConfiguration.Length}",
                $"PRBS Start State:\t0x{PrbsConfiguration.StartState:X4}",
                $"PRBS Toogle Mask:\t0x{PrbsConfiguration.ToggleMask:X4}",
                $"PRBS Output:\t0x{PrbsConfiguration.OutputMask:X2}",
                $"PRBS Bittime (µs):\t{PrbsConfiguration.Bittime}",
            };
        }

        /// <summary>
        /// Writes to 0x0010 and 0x0011, the same addresses LoadSettings reads the two
        /// configurations from.
        /// </summary>
        public void DownloadConfiguration()
        {
            _xcp.SetMta(0x0010, 0xFF);

            // The flag is set before serialising, so it is part of the bytes sent. It stays 1 on
            // the object afterwards.
            PrbsConfiguration.ChangedFlag = 1;

            var data = PrbsConfiguration.ToByteArray(_xcp.BitConverter, PrbsConfiguration);
            _xcp.Download(data);
            _xcp.SetMta(0x0011, 0xFF);
            data = CortecEvaluationConfiguration.ToByteArray(_xcp.BitConverter, EvaluationConfiguration);
            _xcp.Download(data);
        }
        /// <summary>
        /// Programs serial number, PRBS configuration, evaluation configuration, scan-list length
        /// and scan-list entries to 0x00B0 through 0x00B4, in that order, between ProgramStart and
        /// ProgramReset. The scan-list bytes use the same 60-byte layout as DownloadScanList.
        /// </summary>
        public void FlashConfiguration()
        {
            _xcp.ProgramStart();
            _xcp.SetMta(0x00B0, 0xFF);
            var data = _xcp.BitConverter.GetBytes(SerialNumber);
            _xcp.Program(data.ToList(), 4, 0);
            _xcp.SetMta(0x00B1, 0xFF);
            data = PrbsConfiguration.ToByteArray(_xcp.BitConverter, PrbsConfiguration);
            _xcp.Program(data.ToList(), 4, 0);
            _xcp.SetMta(0x00B2, 0xFF);
            data = CortecEvaluationConfiguration.ToByteArray(_xcp.BitConverter, EvaluationConfiguration);
            _xcp.Program(data.ToList(), 4, 0);

            _xcp.SetMta(0x00B3, 0xFF);

            //length
            data = _xcp.BitConverter.GetBytes(ScanList.Length);
            _xcp.Program(data.ToList(), 4, 0);
            _xcp.SetMta(0x00B4, 0xFF);

            //scanlist
            data = ScanListToByteArray();
            _xcp.Program(data.ToList(), 4, 0);
            _xcp.ProgramReset();
        }
    }
}
