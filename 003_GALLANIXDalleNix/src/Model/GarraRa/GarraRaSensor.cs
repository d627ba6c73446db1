/*
 * Opens the sensor's serial link and reads its identity once. After that it turns each DAQ packet
 * into ten integer signals and then fires every subscribed trigger sink. Signals and the trigger
 * source are registered with the ISignalManager from IoC at the end of construction and
 * unregistered in Disconnect, so the container from AppStart must exist first. Packets arrive only
 * after Start, and Stop halts them. The sink list is guarded by one lock, and a copy of it is
 * taken under that lock before each packet's sinks run.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using Caliburn.Micro;
using Gallanix.Framework.Xcp.Protocol;
using Gallanix.Framework.Xcp.Transport;
using SignalManagement;

namespace GALLANIX.DalleNix.Model.GarraRa
{
    /// <summary>
    /// A GarraRa rotary/push sensor over XCP on RS232, run as its sibling JalsaRaSensor: the
    /// constructor connects and reads name, version and identity; Start downloads the active
    /// measurement (the view's tab) to 0x20 and starts one DAQ list whose packet carries, little
    /// endian, MA3, P1, P2 (UInt16), temperature (Int16), P1 and P2 centre points (UInt16), P1S and
    /// P2S (Int16), state and push value (one byte each): 18 bytes.
    /// </summary>
    public class GarraRaSensor : ISignalSource, ITriggerSource
    {
        private const int PacketSize = 18;
        private readonly XcpProtocol _xcp;
        private readonly List<ITriggerSink> _triggerSinks = new List<ITriggerSink>();
        private readonly Signal<int> _ma3;
        private readonly Signal<int> _p1;
        private readonly Signal<int> _p2;
        private readonly Signal<int> _temperature;
        private readonly Signal<int> _p1CenterPoint;
        private readonly Signal<int> _p2CenterPoint;
        private readonly Signal<int> _p1S;
        private readonly Signal<int> _p2S;
        private readonly Signal<int> _state;
        private readonly Signal<int> _push;

        public GarraRaSensor(string com)
        {
            Connection = com;
            // Opens the port at 230400 baud.
            var port = new SerialPort(com, 230400);
            port.Open();
            // Drops bytes already waiting on the port so the first XCP reply is not mixed with old
            // data.
            port.DiscardInBuffer();
            _xcp = new XcpProtocol(new Rs232XTransport(port));
            _xcp.Start();

            // These defaults are set before connecting, so if Connect fails the serial number is 0
            // and Name keeps the port name rather than being null.
            Configuration = new GarraRaConfiguration();
            Name = "GarraRa " + com;
            if (_xcp.Connect())
            {
                // Address 0 holds the 16-byte name and then the 4-byte version; the second Upload
                // has no SetMta before it and relies on XCP uploads moving the address forward.
                _xcp.SetMta(0, 0xFF);
                var data = _xcp.Upload(16);
                // Take(16) limits the name to 16 bytes, and trailing NUL padding is trimmed.
                SoftwareName = Encoding.ASCII.GetString(data.Take(16).ToArray()).TrimEnd('\0');
                data = _xcp.Upload(4);
                // Bytes 0 and 1 are major and minor; bytes 2–3 are the revision, read in the XCP
                // converter's byte order.
                SoftwareVersion = new SoftwareVersion { Major = data[0], Minor = data[1], Revision = _xcp.BitConverter.ToUInt16(data, 2) };
                _xcp.SetMta(0x10, 0xFF);
                Configuration = GarraRaConfiguration.FromByteArray(_xcp.Upload(8), _xcp.BitConverter);
                // A serial of 42 gives "GarraRa 0042"; a serial above 9999 prints all of its
                // digits, for example "GarraRa 12345".
                Name = string.Format("{0}{1:0000}", "GarraRa ", SerialNumber);
            }

            // The signals are made after Name is final, so they carry the serial-based name
            // whenever Connect succeeded.
            _ma3 = new Signal<int>(Name, "MA3");
            _p1 = new Signal<int>(Name, "P1");
            _p2 = new Signal<int>(Name, "P2");
            _temperature = new Signal<int>(Name, "Temperature");
            _p1CenterPoint = new Signal<int>(Name, "P1CenterPoint");
            _p2CenterPoint = new Signal<int>(Name, "P2CenterPoint");
            _p1S = new Signal<int>(Name, "P1S");
            _p2S = new Signal<int>(Name, "P2S");
            _state = new Signal<int>(Name, "State");
            _push = new Signal<int>(Name, "Push");
            IoC.Get<ISignalManager>().RegisterSignalSource(this);
            IoC.Get<ISignalManager>().RegisterTriggerSource(this);
        }

        public string Name { get; private set; }
        public string Connection { get; }
        public string SoftwareName { get; private set; }
        public SoftwareVersion SoftwareVersion { get; private set; } = new SoftwareVersion();
        public GarraRaConfiguration Configuration { get; private set; }
        public uint SerialNumber => Configuration.SerialNumber;
        public bool DaqRunning { get; private set; }

        /// <summary>What the sensor measures: 0 position, 1 P1/P2, 2 push button, 3 evaluation.</summary>
        public int ActiveMeasurement { get; set; }

        public int MA3Value => _ma3.Value;
        public int P1Value => _p1.Value;
        public int P2Value => _p2.Value;
        public int TemperatureValue => _temperature.Value;
        public int P1CenterPointValue => _p1CenterPoint.Value;
        public int P2CenterPointValue => _p2CenterPoint.Value;
        public int P1SValue => _p1S.Value;
        public int P2SValue => _p2S.Value;
        public int State => _state.Value;
        public int PushValue => _push.Value;

        public IEnumerable<ISignal> GetSignals()
        {
            // Returns a new array on each call, in the order the fields appear in the packet.
            return new ISignal[] { _ma3, _p1, _p2, _temperature, _p1CenterPoint, _p2CenterPoint, _p1S, _p2S, _state, _push };
        }

        public void Start()
        {
            // The measurement selector is written before the DAQ list is set up; the cast sends
            // only the low byte of ActiveMeasurement.
            _xcp.SetMta(0x20, 0xFF);
            _xcp.Download(new[] { (byte)ActiveMeasurement });
            _xcp.SetDaqListMode(DaqListMode.Stimulation, 0, 0xa0, 1, 0);
            _xcp.SetDaqPointer(0, 0, 0);
            // PacketSize is used both here and in the length check of DataPacketReceived, so the
            // two stay in step when it changes.
            _xcp.WriteDaq(0, PacketSize, 0xff, 0xa0);
            // The handler is attached before the start command so that the first packets are not
            // lost.
            _xcp.DaqPacketReceived = DataPacketReceived;
            // DaqRunning is true only if the start command reports success.
            DaqRunning = _xcp.StartStopSynch(DaqStartStopMode.StartSelected);
        }

        public void Stop()
        {
            // Stops all lists, not just list 0, and clears DaqRunning whatever the command
            // returns.
            _xcp.StartStopSynch(DaqStartStopMode.StopAll);
            DaqRunning = false;
        }

        public void Disconnect()
        {
            _xcp.Deinit();
            IoC.Get<ISignalManager>().UnregisterSignalSource(this);
            IoC.Get<ISignalManager>().UnregisterTriggerSource(this);
        }

        private void DataPacketReceived(byte daq, byte odt, byte[] data)
        {
            // Packets from other lists or shorter than 18 bytes are dropped whole, so no signal
            // gets part of a sample.
            if (daq != 0 || data.Length < PacketSize)
            {
                return;
            }
            // System.BitConverter reads in the machine's byte order, which is little endian on x86
            // and x64.
            _ma3.AddValue((int)BitConverter.ToUInt16(data, 0));
            _p1.AddValue((int)BitConverter.ToUInt16(data, 2));
            _p2.AddValue((int)BitConverter.ToUInt16(data, 4));
            // Int16 fields keep their sign: bytes FF FF give -1 here, where UInt16 would give
            // 65535.
            _temperature.AddValue((int)BitConverter.ToInt16(data, 6));
            _p1CenterPoint.AddValue((int)BitConverter.ToUInt16(data, 8));
            _p2CenterPoint.AddValue((int)BitConverter.ToUInt16(data, 10));
            _p1S.AddValue((int)BitConverter.ToInt16(data, 12));
            _p2S.AddValue((int)BitConverter.ToInt16(data, 14));
            // State and push are single unsigned bytes, so their values run from 0 to 255.
            _state.AddValue((int)data[16]);
            _push.AddValue((int)data[17]);
            ITriggerSink[] sinks;
            // Sinks run on a copy taken under the lock and with the lock released, so a sink may
            // subscribe or unsubscribe from inside Trigger without changing the list being walked.
            lock (_triggerSinks) sinks = _triggerSinks.ToArray();
            foreach (var triggerSink in sinks)
            {
                triggerSink.Trigger();
            }
        }

        /// <summary>
        /// Triggers come only from DAQ packets, so StartTrigger and StopTrigger have nothing to
        /// start or stop.
        /// </summary>
        public void StartTrigger()
        {
        }

        public void StopTrigger()
        {
        }

        public void Subscribe(ITriggerSink triggerSink)
        {
            // A sink added twice is triggered twice per packet, and each Unsubscribe call removes
            // one of its entries.
            lock (_triggerSinks) _triggerSinks.Add(triggerSink);
        }

        public void Unsubscribe(ITriggerSink triggerSink)
        {
            lock (_triggerSinks) _triggerSinks.Remove(triggerSink);
        }

        /// <summary>
        /// Gives, for example, "GarraRa 0042:DataReceived".
        /// </summary>
        public string TriggerSourceName => Name + ":DataReceived";
    }
}
