/*
 * Streams three 16-bit raw values from a device over XCP and publishes them as integer signals.
 * The constructor opens the serial port, starts the protocol with SmallDaqPacketReceived attached,
 * creates the signals and registers the object with the signal manager as both a signal source and
 * a trigger source. Configure writes the measurement settings, Start programs DAQ list 0 and
 * starts acquisition, and Stop halts every list. The packet handler fills the signals and then
 * notifies sinks, sharing the sink list with Subscribe and Unsubscribe under a lock.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using Caliburn.Micro;
using Gallanix.Framework.Xcp.Protocol;
using Gallanix.Framework.Xcp.Transport;
using SignalManagement;

namespace GALLANIX.DalleNix.Model
{
    /// <summary>
    /// Reads Callavik and temperature raw values over XCP at 230400 baud. Every DAQ list 0 packet
    /// fires all trigger sinks.
    /// </summary>
    public class CallavikRawDataLogger : ISignalSource, ITriggerSource
    {
        private XcpProtocol _xcp;
        private ISignal _temperatureSignal;
        private ISignal _callavikSignal0;
        private ISignal _callavikSignal1;
        /// <summary>
        /// Yields in a fixed order, Callavik0, Callavik1, then Temperature, reading the fields at
        /// the time of enumeration.
        /// </summary>
        public IEnumerable<ISignal> GetSignals()
        {
            yield return _callavikSignal0;
            yield return _callavikSignal1;
            yield return _temperatureSignal;
        }

        public string Name
        {
            get { return "Callavik"; }
        }

        public string Connection { get; set; }

        public CallavikMeasurementMode MeasurementMode { get; set; }
        public uint MeasurementTime { get; set; }

        private readonly List<ITriggerSink> _triggerSinks = new List<ITriggerSink>();

        public CallavikRawDataLogger(string com)
        {
            Connection = com;

            SerialPort serialPort = new SerialPort(com, 230400);

            // Open throws if the port cannot be opened, so construction fails before any protocol
            // setup or registration happens.
            serialPort.Open();

            var xcp = new XcpProtocol(new Rs232XTransport(serialPort));
            xcp.DaqPacketReceived = SmallDaqPacketReceived;
            xcp.Start();
            _xcp = xcp;
            _temperatureSignal = new Signal<int>(Name, "Temperature");
            _callavikSignal0 = new Signal<int>(Name, "Callavik0");
            _callavikSignal1 = new Signal<int>(Name, "Callavik1");
            // Registration comes after all three signals are created, so a GetSignals call from
            // the manager sees no null entries.
            IoC.Get<ISignalManager>().RegisterSignalSource(this);
            IoC.Get<ISignalManager>().RegisterTriggerSource(this);
        }


        public void Start()
        {
			// DaqList Mode
            _xcp.SetDaqListMode((DaqListMode)0x02, 0, 160, 1, 0);
			// DAQ pointer
            _xcp.SetDaqPointer(0x00, 0x00, 0x00);
			// Write DAQ 1 ODT 1 entry
            _xcp.WriteDaq(0x00, 6, 255, 160);

            // Start runs again after the DAQ list is configured, and StartSelected then starts the
            // selected lists, here DAQ list 0 as set up above.
            _xcp.Start();
            _xcp.StartStopSynch(DaqStartStopMode.StartSelected);
        }

        public void Stop()
        {
            // StopAll halts every DAQ list, not only list 0.
            _xcp.StartStopSynch(DaqStartStopMode.StopAll);
        }

        public void Configure()
        {
            List<byte> callavikSettings = new List<byte>();
            // SetMta sets the transfer address that Download writes to; the two bytes go in the
            // order mode, then time.
            _xcp.SetMta(0x00, 0xFF);

            // Both casts keep only the low 8 bits, so a MeasurementTime of 300 is sent as 44, and
            // a mode value above 255 wraps the same way.
            callavikSettings.Add((byte) MeasurementMode);
            callavikSettings.Add((byte) MeasurementTime);
            _xcp.Download(callavikSettings.ToArray());
        }

        /// <summary>
        /// Packets for DAQ list 0 need at least six bytes: temperature at 0, Callavik0 at 2 and
        /// Callavik1 at 4, each UInt16. Sinks fire only after all three values are stored.
        /// </summary>
        private void SmallDaqPacketReceived(byte daq, byte odt, byte[] data)
        {
            if (daq == 0)
            {
                // BitConverter uses the machine's byte order; on a little-endian PC, bytes 0x34
                // 0x12 at offset 2 give 0x1234, which is 4660. A packet that is too short makes
                // these calls throw before any sink fires.
                _callavikSignal0.AddValue((int)BitConverter.ToUInt16(data, 2));
                _callavikSignal1.AddValue((int)BitConverter.ToUInt16(data, 4));
                _temperatureSignal.AddValue((int)BitConverter.ToUInt16(data, 0));
                ITriggerSink[] sinks;
                // The list is copied under the lock and the sinks run outside it, so a sink that
                // subscribes or unsubscribes during Trigger neither deadlocks nor breaks the loop.
                lock (_triggerSinks) sinks = _triggerSinks.ToArray();
                foreach (var triggerSink in sinks)
                {
                    triggerSink.Trigger();
                }
            }
        }
        public void Disconnect()
        {
            // Only the protocol is deinitialised here; the signal manager registrations made in
            // the constructor stay in place.
            _xcp.Deinit();
        }

        /// <summary>
        /// Empty because triggers come only from arriving DAQ packets, not from these calls.
        /// </summary>
        public void StartTrigger()
        {
        }

        public void StopTrigger()
        {

        }

        public void Subscribe(ITriggerSink triggerSink)
        {
            // Duplicates are allowed: a sink added twice is triggered twice per packet, and each
            // Unsubscribe removes one occurrence.
            lock (_triggerSinks) _triggerSinks.Add(triggerSink);
        }

        public void Unsubscribe(ITriggerSink triggerSink)
        {
            lock (_triggerSinks) _triggerSinks.Remove(triggerSink);
        }

        public string TriggerSourceName
        {
            // Yields "Callavik:DataReceived".
            get { return Name + ":DataReceived"; }
        }

        public string Callavik0 { get { return _callavikSignal0.FormattedValue; } }
        public string Callavik1 { get { return _callavikSignal1.FormattedValue; } }
        public string Temperature { get { return _temperatureSignal.FormattedValue; } }
    }
}
