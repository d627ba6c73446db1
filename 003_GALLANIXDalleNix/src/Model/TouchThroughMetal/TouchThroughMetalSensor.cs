/*
 * Drives a touch-through-metal device over an XCP connection supplied by the caller. Init
 * connects, reads the software name, version and serial number from device memory, builds 48
 * signals (a count, a slope and a push flag for each of 16 channels) and registers with the signal
 * manager. If Connect fails, none of that is built, and GetSignals returns null. StartMeasurement
 * configures a DAQ list and installs DaqPacketReceived, which decodes each packet into the signals
 * and triggers the sinks. StopMeasurement stops DAQ and detaches the handler, and DeInit closes
 * the protocol and unregisters the sensor.
 */
using Caliburn.Micro;
using Gallanix.Framework.Xcp.Protocol;
using SignalManagement;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GALLANIX.DalleNix.Model.TouchThroughMetal
{
    public class TouchThroughMetalSensor : ISignalSource, ITriggerSource
    {
        /// <summary>
        /// Each of the three lists holds one signal per channel, indexed 0 to 15, and all are
        /// created in Init.
        /// </summary>
        private List<Signal<int>> _channels;
        private List<Signal<int>> _channelsSlope;
        private List<Signal<int>> _pushed;
        private List<ISignal> _signals;

        private readonly XcpProtocol _xcp;

        public string Connection => _xcp.TransportChannel;

        readonly List<ITriggerSink> _triggerSinks = new List<ITriggerSink>();
        public TouchThroughMetalSensor(XcpProtocol xcp)
        {
            _xcp = xcp;
        }

        /// <summary>
        /// Init must succeed before StartMeasurement, because the packet handler indexes the lists
        /// created here.
        /// </summary>
        public void Init()
        {
            if (_xcp.Connect())
            {
                // The serial number is read first, then padded to four digits, so serial 7 gives
                // "TTM0007".
                LoadSoftwareInformation();
                Name = $"TTM{SerialNumber:0000}";

                _channels = new List<Signal<int>>();
                _channelsSlope = new List<Signal<int>>();
                _pushed = new List<Signal<int>>();
                
                for (int i = 0; i < 16; ++i)
                {
                    _channels.Add(new Signal<int>(Name, $"Count{i:00}"));
                    _channelsSlope.Add(new Signal<int>(Name, $"Slope{i:00}"));
                    _pushed.Add(new Signal<int>(Name, $"Push{i:00}"));
                }

                _signals = new List<ISignal>();
                _signals.AddRange(_channels);
                _signals.AddRange(_channelsSlope);
                _signals.AddRange(_pushed);

                var signalManager = Caliburn.Micro.IoC.Get<ISignalManager>();
                signalManager.RegisterSignalSource(this);
                signalManager.RegisterTriggerSource(this);

            }
        }

        public void DeInit()
        {
            _xcp.Deinit();
            var signalManager = Caliburn.Micro.IoC.Get<ISignalManager>();
            signalManager.UnregisterSignalSource(this);
            signalManager.UnregisterTriggerSource(this);
        }

        void LoadSettings()
        {
        }

        void LoadSoftwareInformation()
        {
            // Uploads read consecutive bytes from the transfer address, so the 4-byte version is
            // read straight after the 16-byte name.
            this._xcp.SetMta(0x00, 0xFF);
            byte[] data = this._xcp.Upload(16);
            // Trailing NUL padding is removed, so "ABC" followed by 13 zero bytes becomes "ABC".
            SoftwareName = System.Text.Encoding.ASCII.GetString(data.Take(16).ToArray()).TrimEnd('\0');

            data = this._xcp.Upload(4);

            // Major and minor are single bytes, and the revision is 16 bits decoded with the
            // protocol's own byte-order converter.
            SoftwareVersion = new SoftwareVersion() { Major = data[0], Minor = data[1], Revision = this._xcp.BitConverter.ToUInt16(data.Skip(2).Take(2).ToArray(), 0) };

            // The serial number lives at a separate address and needs its own SetMta.
            this._xcp.SetMta(0x00B0, 0xFF);
            data = this._xcp.Upload(4);
            SerialNumber = this._xcp.BitConverter.ToUInt32(data.Take(4).ToArray(), 0);
        }

        public IEnumerable<ISignal> GetSignals()
        {
            return _signals;
        }

        public string Name { get; private set; }
        public string SoftwareName { get; set; }
        public uint SerialNumber { get; set; }
        public SoftwareVersion SoftwareVersion { get; set; }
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

        public string TriggerSourceName => this.Name + ":DataReceived";

        public void SetupRawDataMeasurement()
        {
            // StartMeasurement calls this on every start, so the list is configured afresh each
            // time before DAQ begins.
            this._xcp.SetDaqListMode((DaqListMode)2, 0, 16 * 10, 1, 0);
            this._xcp.SetDaqPointer(0, 0, 0);
            this._xcp.WriteDaq(0, 0x22, 0xFF, 14);
        }

        public void StartMeasurement()
        {
            SetupRawDataMeasurement();
            // The handler is installed before the start command, so the first packet is not lost.
            this._xcp.DaqPacketReceived = DaqPacketReceived;
            this._xcp.StartStopSynch(DaqStartStopMode.StartSelected);
            this.MeasurementRunning = true;
        }

        public void StopMeasurement()
        {
            // StopAll stops every DAQ list on the device, and the handler is cleared only
            // afterwards.
            this._xcp.StartStopSynch(DaqStartStopMode.StopAll);
            this._xcp.DaqPacketReceived = null;
            this.MeasurementRunning = false;
        }

        private void DaqPacketReceived(byte daq, byte odt, byte[] data)
        {
            // Exceptions are discarded, so a packet shorter than 32 bytes makes BitConverter throw
            // part-way, and the signals already written keep their new values.
            try
            {
                for (int i = 0; i < 16; ++i)
                {
                    // The previous count is read before the second loop overwrites it, so this
                    // loop must run first; a previous count of 1000 and a new one of 1012 give a
                    // slope of 12. System.BitConverter uses the machine's byte order, not the
                    // protocol converter.
                    var slope = BitConverter.ToUInt16(data, i * sizeof(ushort)) - (int)_channels[i].GetValue();
                    _channelsSlope[i].AddValue(slope);
                }

                for (int i = 0; i < 16; ++i)
                {
                    // Counts occupy the first 32 bytes, two bytes per channel.
                    int measurement = BitConverter.ToUInt16(data, i * sizeof(ushort));
                    _channels[i].AddValue(measurement);
                }

                // Push flags are decoded only from a packet of exactly 34 bytes, that is 32 bytes
                // of counts plus a 2-byte mask; otherwise the push signals get no value from that
                // packet.
                if (data.Length == 34)
                {
                    var pushed = BitConverter.ToUInt16(data.Skip(32).Take(2).ToArray(), 0);
                    // [0] should be '0' and [15] should be 1.
                    for (int i = 0; i < 16; ++i)
                    {
                        // Bit i sets channel i, so a mask of 0x0005 gives Push00 and Push02 the
                        // value 1 and every other channel 0.
                        _pushed[i].AddValue((pushed >> i) & 1);
                    }
                }

                // Only packets from DAQ list 0 trigger the sinks.
                if (daq == 0)
                {
                    ITriggerSink[] sinks;
                    lock (_triggerSinks) sinks = _triggerSinks.ToArray();
                    foreach (var sink in sinks)
                        sink.Trigger();
                }            
            }
            catch(Exception)
            {
            }
        }

        public void DownloadConfiguration()
        {
        }

        public void FlashConfiguration()
        {
        }
    }
}
