/*
 * Talks to a module over one serial port in two ways: as an XCP slave whose DAQ list 0 delivers
 * raw values, and as a stream of '$'-terminated frames read by a background loop. Both paths
 * decode into the same five signals and then fire every subscribed trigger sink. Door movements
 * are handed straight to a D-Bus handler. A 16-byte configuration is read from and programmed to
 * address 0x0010. The constructor opens the port and registers the module; Init must run before
 * any XCP call, because the protocol object is created there.
 */
using Gallanix.Framework.Xcp.Common;
using Gallanix.Framework.Xcp.Protocol;
using Caliburn.Micro;
using DBus;
using Gallanix.Logging;
using SignalManagement;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace GALLANIX.DalleNix.Model
{
    /// <summary>
    /// Holds four 32-bit fields, serialised in order into 16 bytes: serial number at offset 0,
    /// production date at 4, then the two reserved words at 8 and 12.
    /// </summary>
    public class DOAConfiguration
    {
        public uint SerialNumber { get; set; }
        public uint ProductionDate { get; set; }
        public uint Reserved11 { get; set; }
        public uint Reserved12 { get; set; }

        public byte[] ToByteArray(IBitConverter bitConverter)
        {
            var result = new List<byte>();
            result.AddRange(bitConverter.GetBytes(SerialNumber));
            result.AddRange(bitConverter.GetBytes(ProductionDate));
            result.AddRange(bitConverter.GetBytes(Reserved11));
            result.AddRange(bitConverter.GetBytes(Reserved12));
            return result.ToArray();
        }

        /// <summary>
        /// Needs at least 16 bytes. Anything after byte 15 is ignored, so the 32 bytes from
        /// UploadConfiguration are accepted.
        /// </summary>
        public void FromByteArray(byte[] data)
        {
            SerialNumber = BitConverter.ToUInt32(data, 0);
            ProductionDate = BitConverter.ToUInt32(data, 4);
            Reserved11 = BitConverter.ToUInt32(data, 8);
            Reserved12 = BitConverter.ToUInt32(data, 12);
        }
    }

    public class DOAModule : ISignalSource, ITriggerSource, IHaveMeasurementMetadata
    {
        private bool _xcpInitialize;
        private readonly SerialPort _serialPort;
        private DBusHandler _dBusHandler;
        private XcpProtocol _xcp;

        private ISignal _callavikSignal0;
        private ISignal _callavikSignal1;
        private ISignal _induteDiffSumSignal;
        private ISignal _callavikAvgSignal;
        private ISignal _temperatureSignal;

        public IEnumerable<ISignal> GetSignals()
        {
            yield return _callavikSignal0;
            yield return _callavikSignal1;
            yield return _callavikAvgSignal;
            yield return _temperatureSignal;
            yield return _induteDiffSumSignal;
        }

        public string Name { get; private set; }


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

        /// <summary>
        /// Copies the list under the lock, so the trigger calls run outside it and the array being
        /// enumerated cannot change underneath them.
        /// </summary>
        private ITriggerSink[] GetTriggerSinks()
        {
            lock (_triggerSinks) return _triggerSinks.ToArray();
        }

        public string TriggerSourceName => Name + ":DataReceived";

        /// <summary>
        /// Returns the three labels themselves, not the values of those properties.
        /// </summary>
        public IEnumerable<string> GetMetadata()
        {
            return new[] { "SerialNumber", "SoftwareName", "SoftwareVersion" };
        }

        /// <summary>
        /// Each reading casts whatever the signal's GetValue yields to the property's type.
        /// </summary>
        public uint Callavik0 => (uint)_callavikSignal0.GetValue();

        public uint Callavik1 => (uint)_callavikSignal1.GetValue();

        public int CallavikAvg => (int)_callavikAvgSignal.GetValue();

        public int Temperature => (int)_temperatureSignal.GetValue();

        public int InduteDiffSum => (int)_induteDiffSumSignal.GetValue();


        public string Connection { get; set; }
        public string SoftwareName { get; set; }
        public SoftwareVersion SoftwareVersion { get; set; }
        public DOAConfiguration Configuration { get; set; }
        private readonly List<ITriggerSink> _triggerSinks = new List<ITriggerSink>();

        public DOAModule(string comPort)
        {
            Connection = comPort;
            _serialPort = new SerialPort(comPort, 230400, Parity.None, 8, StopBits.One);
            // ISO-8859-1 maps every byte 0–255 to exactly one char and back, so LoggingTask can
            // recover the raw frame bytes from ReadLine's string. With NewLine set to "$", each
            // ReadLine returns one frame without the terminator. DiscardInBuffer drops bytes that
            // arrived before this point.
            _serialPort.Encoding = Encoding.GetEncoding("ISO-8859-1");
            _serialPort.NewLine = "$";
            _serialPort.Open();
            _serialPort.DiscardInBuffer();
            // The door commands go through this D-Bus handler; its parameter tables are in the
            // configuration directory.
            _dBusHandler = new DBusHandler(IoC.Get<ConfigurationManager>().ConfigurationDirectory.FullName);

            // The signals carry this device name, and the measurement panel lists every registered
            // source by it.
            Name = "DOA_" + comPort;
            _callavikSignal0 = new Signal<uint>(Name, "Callavik0");
            _callavikSignal1 = new Signal<uint>(Name, "Callavik1");
            _callavikAvgSignal = new Signal<int>(Name, "CallavikAvg");
            _temperatureSignal = new Signal<int>(Name, "Temperature");
            _induteDiffSumSignal = new Signal<int>(Name, "CallavikDiffSum");
            Configuration = new DOAConfiguration();
            // Registration happens in the constructor, after all five signals exist, so the module
            // is listed before Connect or Init runs.
            IoC.Get<ISignalManager>().RegisterSignalSource(this);
            IoC.Get<ISignalManager>().RegisterTriggerSource(this);
        }

        /// <summary>
        /// Opens only the D-Bus side; the XCP link is set up separately by Init.
        /// </summary>
        public bool Connect()
        {
            return _dBusHandler.InitDbusUda();
        }

        /// <summary>
        /// Closes the port, then XCP, then D-Bus, then unregisters from the signal manager. It
        /// returns true whenever no call throws.
        /// </summary>
        public bool Disconnect()
        {
            _serialPort.Close();
            _xcp.Deinit();
            _dBusHandler.CloseDbusUda();
            IoC.Get<ISignalManager>().UnregisterSignalSource(this);
            IoC.Get<ISignalManager>().UnregisterTriggerSource(this);
            return true;
        }

        public bool Reference()
        {
            return _dBusHandler.MoveReference();
        }

        public bool OpenSlow()
        {
            return _dBusHandler.OpenSlow();
        }

        public bool CloseSlow()
        {
            return _dBusHandler.CloseSlow();
        }

        /// <summary>
        /// OpenCloseSlow maps to the handler's push variant and OpenCloseFast to its pull variant.
        /// </summary>
        public bool OpenCloseSlow()
        {
            return _dBusHandler.OpenClosePush();
        }

        public bool OpenFast()
        {
            return _dBusHandler.OpenFast();
        }

        public bool CloseFast()
        {
            return _dBusHandler.CloseFast();
        }

        public bool OpenCloseFast()
        {
            return _dBusHandler.OpenClosePull();
        }

        public void Init()
        {
            // The XCP link runs on the module's port.
            _xcp = new XcpProtocol(new Gallanix.Framework.Xcp.Transport.Rs232XTransport(_serialPort));
            _xcp.Start();
            if (_xcp.Connect())
            {
                LoadSoftwareInformation();
            }
        }

        /// <summary>
        /// Reads the name at address 0 and the version from the next four bytes, because UPLOAD
        /// advances the transfer address. Unlike the Cortec sensor, no serial number is read here.
        /// </summary>
        private void LoadSoftwareInformation()
        {
            //get sensor name
            _xcp.SetMta(0, 0xFF);
            var data = _xcp.Upload(16);
            SoftwareName = Encoding.ASCII.GetString(data.Take(16).ToArray()).TrimEnd('\0');
            //get software version
            data = _xcp.Upload(4);
            SoftwareVersion = new SoftwareVersion
            {
                Major = data[0],
                Minor = data[1],
                Revision = _xcp.BitConverter.ToUInt16(data.Skip(2).Take(2).ToArray(), 0)
            };
        }

        public void Start()
        {
            _xcp.SetDaqListMode(DaqListMode.Timestamp, 0, 0x00A0, 1, 0);
            _xcp.SetDaqPointer(0, 0, 0);
            // Defines one 16-byte entry (4 + 4 + 8) at 0x00A0 for DAQ list 0.
            // RawDataPacketReceived decodes the first 14 of those bytes.
            _xcp.WriteDaq(0, 4 + 4 + 8, 0xFF, 0x00A0);
            // The handler is in place before the lists start, so the first packets are handled.
            _xcp.DaqPacketReceived = RawDataPacketReceived;
            _xcp.Start();
            _xcp.StartStopSynch(DaqStartStopMode.StartSelected);
        }

        public void StartUART()
        {
            // Runs LoggingTask on a task-pool thread, so its blocking ReadLine calls do not hold
            // up the caller.
            Task.Factory.StartNew(LoggingTask);
        }

        public void Stop()
        {
            _xcp.StartStopSynch(DaqStartStopMode.StopAll);
        }

        private void LoggingTask()
        {
            while (true)
            {
                string v = _serialPort.ReadLine();
                byte[] data = _serialPort.Encoding.GetBytes(v);
                // ProcessData reads up to byte 14 (the average in bytes 11–14), so frames under 15
                // bytes are skipped. Longer frames are decoded from their first 15 bytes.
                if (data.Length >= 15)
                {
                    ProcessData(data);
                }
                
            }
        }

        /// <summary>
        /// Byte 0 is skipped. Bytes 1–2 are Callavik0, 3–4 Callavik1, 5–6 the signed temperature,
        /// 7–10 the difference sum and 11–14 the average.
        /// </summary>
        public void ProcessData(byte[] data)
        {
            _callavikSignal0.AddValue((uint)BitConverter.ToUInt16(data, 1));
            _callavikSignal1.AddValue((uint)BitConverter.ToUInt16(data, 3));
            _temperatureSignal.AddValue((int)BitConverter.ToInt16(data, 5));
            _induteDiffSumSignal.AddValue((int)BitConverter.ToUInt32(data, 7));
            _callavikAvgSignal.AddValue((int)BitConverter.ToUInt32(data, 11));
            foreach (ITriggerSink triggerSink in GetTriggerSinks())
            {
                triggerSink.Trigger();
            }
        }

        public bool DownloadConfiguration()
        {
            try
            {
                // A date of 0 or all ones counts as unset and is replaced with today's date as a
                // decimal YYYYMMDD number: year × 10000 + month × 100 + day.
                if (Configuration.ProductionDate == 0 || Configuration.ProductionDate == uint.MaxValue)
                    Configuration.ProductionDate =
                        (uint)(DateTime.Now.Year * 10000 + DateTime.Now.Month * 100 + DateTime.Now.Day);
                _xcp.ProgramStart();
                _xcp.SetMta(0x0010, 0xFF);
                // The area at 0x0010 is cleared before the 16 configuration bytes are programmed
                // there.
                _xcp.ProgramClear(0);
                _xcp.SetMta(0x0010, 0xFF);
                var data = Configuration.ToByteArray(_xcp.BitConverter);
                _xcp.Program(data.ToList(), 8, 0);
                _xcp.ProgramReset();
                return true;
            }
            catch
            {
                // Any exception during programming is swallowed and reported only as false.
                return false;
            }
        }

        public void UploadConfiguration()
        {
            var data = new List<byte>();
            _xcp.SetMta(0x0010, 0xFF);
            // 32 bytes are uploaded, but FromByteArray uses only the first 16.
            data.AddRange(_xcp.Upload(32));
            Configuration.FromByteArray(data.ToArray());
        }

        /// <summary>
        /// Only DAQ list 0 is used. Bytes 0–1 and 2–3 are the two Callavik values, 4–7 the
        /// difference sum, 8–11 the average and 12–13 the signed temperature.
        /// </summary>
        private void RawDataPacketReceived(byte daq, byte odt, byte[] data)
        {
            // Packets from any other list are ignored and fire no trigger.
            if (daq == 0)
            {
                _callavikSignal0.AddValue((uint)BitConverter.ToUInt16(data, 0));
                _callavikSignal1.AddValue((uint)BitConverter.ToUInt16(data, 2));
                _induteDiffSumSignal.AddValue((int)BitConverter.ToUInt32(data, 4));
                _callavikAvgSignal.AddValue((int)BitConverter.ToUInt32(data, 8));
                _temperatureSignal.AddValue((int)BitConverter.ToInt16(data, 12));
                foreach (ITriggerSink triggerSink in GetTriggerSinks())
                {
                    triggerSink.Trigger();
                }
            }
        }
    }
}
