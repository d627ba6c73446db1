using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using Caliburn.Micro;
using Gallanix.Framework.Xcp.Common;
using Gallanix.Framework.Xcp.Protocol;
using Gallanix.Framework.Xcp.Transport;
using SignalManagement;

namespace GALLANIX.DalleNix.Model
{
    /// <summary>
    /// Class for accessing the MagnetBox which is the software name of the device
    /// which is used by daltavex to trigger measurements.
    /// </summary>
    public class MagnetBox : ISignalSource, ITriggerSource
    {
        private readonly List<ITriggerSink> _triggerSinks = new List<ITriggerSink>();

        private XcpProtocol _xcp;

        private ISignal _cycleCount;

        public IEnumerable<ISignal> GetSignals()
        {
            yield return _cycleCount;
        }

        /// <summary>
        /// Gets or sets the configuration.
        /// </summary>
        /// <value>
        /// The configuration.
        /// </value>
        public MagnetBoxConfiguration Configuration { get; set; }

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; private set; }

        /// <summary>
        /// Gets or sets the connection.
        /// </summary>
        /// <value>
        /// The connection.
        /// </value>
        public string Connection { get; set; }

        /// <summary>
        /// Gets or sets the name of the software.
        /// </summary>
        /// <value>
        /// The name of the software.
        /// </value>
        public string SoftwareName { get; set; }

        /// <summary>
        /// Gets or sets the software version.
        /// </summary>
        /// <value>
        /// The software version.
        /// </value>
        public SoftwareVersion SoftwareVersion { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="MagnetBox"/> class.
        /// </summary>
        /// <param name="com">The com.</param>
        public MagnetBox(string com)
        {
            Connection = com;
            // Opening the port here makes construction throw if the port is missing or already in
            // use, before the instance registers with the signal manager.
            var port = new SerialPort(com, 230400);
            port.Open();
            var xcp = new XcpProtocol(new Rs232XTransport(port));
            xcp.Start();

            _xcp = xcp;

            Configuration = new MagnetBoxConfiguration();
        }




        /// <summary>
        /// Inits this instance.
        /// </summary>
        public void Init()
        {
            // UploadConfiguration must run before the Name assignment, because Name is built from
            // the serial number it reads.
            LoadSoftwareInformation();
            UploadConfiguration();
            var ser = Configuration.SerialNumber;
            // The 0000 format pads to at least four digits: serial 42 gives MagnetBox0042, and
            // serial 12345 gives MagnetBox12345.
            Name = $"MagnetBox{ser:0000}";
            // Created once Name is known, so the signal carries the device name; then registered.
            _cycleCount = new Signal<int>(Name, "CycleCount");
            IoC.Get<ISignalManager>().RegisterSignalSource(this);
            IoC.Get<ISignalManager>().RegisterTriggerSource(this);
        }

        /// <summary>
        /// Loads the software information.
        /// </summary>
        private void LoadSoftwareInformation()
        {
            _xcp.SetMta(0x00000000, 0xFF);
            var retVal = _xcp.Upload(0x10);
            SoftwareName = Encoding.ASCII.GetString(retVal.Take(16).ToArray()).TrimEnd('\0');
            // There is no new SetMta here, because XCP advances the MTA after each upload, so
            // these 4 bytes follow the 16-byte name field. Byte 0 is the major version, byte 1 the
            // minor version, and bytes 2-3 the revision in the protocol's byte order.
            retVal = _xcp.Upload(4);
            SoftwareVersion = new SoftwareVersion()
            {
                Major = retVal[0],
                Minor = retVal[1],
                Revision = _xcp.BitConverter.ToUInt16(retVal.Skip(2).Take(2).ToArray(),0),
            };
        }

        /// <summary>
        /// Starts this instance.
        /// </summary>
        public void Start()
        {
            _xcp.UserCommand(0xB1);  // to enable cycle counting.
            _xcp.SetDaqListMode(DaqListMode.StartStopSynchronousDataTransfer, 0x0000, 0x00A0, 0x01, 0x00);
            _xcp.SetDaqPointer(0x00, 0x00, 0x00);

            // The entry is 4 bytes long, which matches the 4-byte count that DataPacketReceived
            // decodes from DAQ list 0.
            _xcp.WriteDaq(0x00, 0x04, 0xFF, 0x000000A0);
            // The handler is assigned rather than added, so calling Start again replaces it
            // instead of dispatching every packet twice. It is set before transfer starts so that
            // no packet arrives without a handler.
            _xcp.DaqPacketReceived = DataPacketReceived;
            _xcp.Start();
            _xcp.StartStopSynch(DaqStartStopMode.StartSelected);
        }

        /// <summary>
        /// Stops this instance.
        /// </summary>
        public void Stop()
        {
            _xcp.UserCommand(0xB2);    // Stop cycle count.
            _xcp.StartStopSynch(DaqStartStopMode.StopAll);
        }

        public void Pause()
        {
            // Only the cycle-count command is sent, so unlike Stop, the DAQ transfer keeps
            // running.
            _xcp.UserCommand(0xB3);
        }

        /// <summary>
        /// Downloads the configuration.
        /// </summary>
        public void DownloadConfiguration()
        {
            // A production date of zero or all ones counts as unset and is stamped with today as
            // year*10000 + month*100 + day, so month 3, day 7 of year Y gives Y0307.
            if (Configuration.ProductionDate == 0 || Configuration.ProductionDate == UInt32.MaxValue)
            {
                Configuration.ProductionDate = (UInt32)(DateTime.Now.Year * 10000 + DateTime.Now.Month * 100 + DateTime.Now.Day);

            }
            _xcp.ProgramStart();
            _xcp.SetMta(0x00000010, 0xFF);
            _xcp.ProgramClear(0x00000000);
            // The MTA is set again so that programming starts at the same address that was
            // selected before the clear.
            _xcp.SetMta(0x00000010, 0xFF);
            // The configuration serializes to 26 bytes.
            var retVal = Configuration.ToByteArray(_xcp.BitConverter);
            _xcp.Program(retVal.ToList(), 0x4, 0x0000);
            _xcp.ProgramReset();
        }

        /// <summary>
        /// Uploads the configuration.
        /// </summary>
        public void UploadConfiguration()
        {
            _xcp.SetMta(0x00000010, 0xFF);
            // These 24 bytes cover every field FromByteArray reads, the last of which ends at
            // offset 21.
            var retVal = _xcp.Upload(24);
            Configuration.FromByteArray(retVal);
        }

        /// <summary>
        /// Datas the packet received.
        /// This method is called when a data packet is received from MagnetBox.
        /// In this method the cycle count is updated and all subscribed trigger sinks are triggered.
        /// </summary>
        /// <param name="daq">The DAQ.</param>
        /// <param name="odt">ODT.</param>
        /// <param name="data">The data.</param>
        private void DataPacketReceived(byte daq, byte odt, byte[] data)
        {
            // Only DAQ list 0, the list set up in Start, carries the cycle count, and packets from
            // other lists are ignored.
            if (daq == 0)
            {
                // The count is decoded in host byte order and cast to int, so counts above
                // int.MaxValue turn negative; for example, 0x80000000 becomes -2147483648.
                _cycleCount.AddValue((int)BitConverter.ToUInt32(data, 0));
                ITriggerSink[] sinks;
                lock (_triggerSinks) sinks = _triggerSinks.ToArray();
                foreach (var triggerSink in sinks)
                {
                    triggerSink.Trigger();
                }
            }
        }

        public void Disconnect()
        {
            _xcp.Deinit();
        }

        /// <summary>
        /// Starts this instance.
        /// </summary>
        public void StartTrigger()
        {

        }

        /// <summary>
        /// Stops this instance.
        /// </summary>
        public void StopTrigger()
        {
        }

        /// <summary>
        /// Subscribes the specified trigger sink.
        /// </summary>
        /// <param name="triggerSink">The trigger sink.</param>
        public void Subscribe(ITriggerSink triggerSink)
        {
            // Duplicates are kept, so a sink added twice is triggered twice per cycle, and each
            // Unsubscribe call removes one occurrence.
            lock (_triggerSinks) _triggerSinks.Add(triggerSink);
        }

        /// <summary>
        /// Unsubscribes the specified trigger sink.
        /// </summary>
        /// <param name="triggerSink">The trigger sink.</param>
        public void Unsubscribe(ITriggerSink triggerSink)
        {
            lock (_triggerSinks) _triggerSinks.Remove(triggerSink);
        }

        /// <summary>
        /// Name stays null until Init runs, so before that this yields only ":DataReceived".
        /// </summary>
        public string TriggerSourceName => $"{Name}:DataReceived";

        public int CycleCount => (int)_cycleCount.GetValue();
    }
}
