/*
 * Talks to a ranging device over XCP and publishes its distances, rates, range states and
 * gesture-algorithm outputs as signals. The constructor opens the port at 115200 baud, starts the
 * protocol, builds the signals and registers as a signal and trigger source. Init reads the
 * software name and version. Start programs DAQ list 0 with two ODT entries, attaches
 * DataPacketReceived and starts acquisition. Each list-0 packet updates the signals, reports any
 * gesture through GestureDetected and then triggers the subscribed sinks; Disconnect unregisters
 * and closes the port.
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

namespace GALLANIX.DalleNix.Model
{
    public class RangingSensor : ISignalSource, ITriggerSource
    {
        private XcpProtocol _xcp;
        public SerialPort _serialPort;

        public string SoftwareName { get; set; }
        public SoftwareVersion SoftwareVersion { get; set; }
        public Action<int> GestureDetected { get; set; }

        public string Connection { get; set; }

        private ISignal _algorithmState;
        private ISignal _algorithmGestureCode;
        private ISignal _upDownAlgorithmState;
        private ISignal _upDownAlgorithmGestueCode;

        /// <summary>
        /// Read only while the constructor builds signals, so changing them afterwards has no
        /// effect. The packet handler always looks up the sensor 0 names for pixels 0 and 1, so
        /// those keys must exist or the lookup throws.
        /// </summary>
        public int SensorCount = 1;
        public int PixelCount = 2;

        /// <summary>
        /// Keyed by each signal's Name; the packet handler and GetSignal look signals up by keys
        /// such as S0_Range_0.
        /// </summary>
        Dictionary<string, Signal<float>> _signals = new Dictionary<string, Signal<float>>();
        private bool[] _dataReceived = new bool[4];

        readonly List<ITriggerSink> _triggerSinks = new List<ITriggerSink>();

        public RangingSensor(string port)
        {
            Connection = port;

            _serialPort = new SerialPort(port, 115200);
            _serialPort.Open();
            // Bytes received before this point are dropped so they are not passed to the protocol
            // started next.
            _serialPort.DiscardInBuffer();

            var xcp = new XcpProtocol(new Rs232XTransport(_serialPort));
            xcp.Start();
            _xcp = xcp;

            // Set before the signals are built because the four algorithm signals take it as their
            // source; the per-pixel signals use VL53L1 instead.
            Name = "RangingSensor";

            _algorithmState = new Signal<int>(Name, "AlgorithmState");
            _algorithmGestureCode = new Signal<int>(Name, "GestureCode");
            _upDownAlgorithmState = new Signal<int>(Name, "UpDownState");
            _upDownAlgorithmGestueCode = new Signal<int>(Name, "UpDownGestureCode");

            // With one sensor and two pixels, this builds six signals: S0_Range_0, S0_Range_1,
            // S0_Rate_0, S0_Rate_1, S0_State_0 and S0_State_1.
            for (int s = 0; s < SensorCount; s++)
            {
                for (int i = 0; i < PixelCount; i++)
                {
                    var distanceSignal = new Signal<float>("VL53L1", string.Format("S{0}_Range_{1}", s, i));
                    _signals.Add(distanceSignal.Name, distanceSignal);
                }
                for (int i = 0; i < PixelCount; i++)
                {
                    var rateSignal = new Signal<float>("VL53L1", string.Format("S{0}_Rate_{1}", s, i));
                    _signals.Add(rateSignal.Name, rateSignal);
                }
                for (int i = 0; i < PixelCount; i++)
                {
                    var rangeStatus = new Signal<float>("VL53L1", string.Format("S{0}_State_{1}", s, i));
                    _signals.Add(rangeStatus.Name, rangeStatus);
                }
            }
            IoC.Get<ISignalManager>().RegisterSignalSource(this);
            IoC.Get<ISignalManager>().RegisterTriggerSource(this);
        }

        public void Init()
        {
            LoadSoftwareInformation();
        }

        private void LoadSoftwareInformation()
        {
            // An XCP UPLOAD advances the transfer address by the bytes it reads, so the second,
            // 4-byte upload continues right after the 16 name bytes.
            _xcp.SetMta(0x00, 0xFF);
            byte[] upload = _xcp.Upload(0x10);


            // Trailing zero bytes pad the 16-byte field and TrimEnd removes them; a name that
            // fills all 16 bytes is kept whole.
            SoftwareName = Encoding.ASCII.GetString(upload.Take(16).ToArray()).TrimEnd('\0');

            upload = _xcp.Upload(4);

            SoftwareVersion = new SoftwareVersion
            {
                Major = upload[0],
                Minor = upload[1],
                Revision = _xcp.BitConverter.ToUInt16(upload.Skip(2).Take(2).ToArray(), 0)
            };
        }

        /// <summary>
        /// Returns null for an unknown name instead of throwing.
        /// </summary>
        public Signal<float> GetSignal(string name)
        {
            if (_signals.ContainsKey(name))
            {
                return _signals[name];
            }
            return null;
        }

        public void Start()
        {
            // DaqList Mode
            _xcp.SetDaqListMode((DaqListMode)0x02, 0, 160, 1, 0);
            // DAQ pointer
            _xcp.SetDaqPointer(0x00, 0x00, 0x00);
            // Write DAQ 1 ODT 1 entry
            _xcp.WriteDaq(0x00, 16, 255, 160);
            // Moves the DAQ pointer to the second ODT, so the next WriteDaq adds a second entry to
            // list 0.
            _xcp.SetDaqPointer(0x00, 0x00, 0x01);
            // Write DAQ 1 ODT 2 entry
            _xcp.WriteDaq(0x00, 6, 255, 161);

            // The handler is attached here rather than in the constructor, so this class handles
            // no DAQ packets before Start runs.
            _xcp.DaqPacketReceived = DataPacketReceived;
            _xcp.Start();
            _xcp.StartStopSynch(DaqStartStopMode.StartSelected);
        }

        public void Stop()
        {
            _xcp.StartStopSynch(DaqStartStopMode.StopAll);
        }

        /// <summary>
        /// List 0 packets hold two Int16 ranges at offsets 0 and 2, two floats at 4 and 8, the
        /// algorithm state and gesture at 12 and 13, the range states at 14 and 15, and the up/down
        /// state and gesture at 16 and 17, so a packet needs at least 18 bytes. Packets for other
        /// lists are ignored.
        /// </summary>
        private void DataPacketReceived(byte daq, byte odt, byte[] data)
        {
            int gesture = 0;
            if (daq == 0)
            {
                _signals["S0_Range_0"].AddValue(BitConverter.ToInt16(data, 0));
                _signals["S0_Range_1"].AddValue(BitConverter.ToInt16(data, 2));
                _signals["S0_Rate_0"].AddValue(BitConverter.ToSingle(data, 4));
                _signals["S0_Rate_1"].AddValue(BitConverter.ToSingle(data, 8));
                _algorithmState.AddValue((int)data[12]);
                _algorithmGestureCode.AddValue((int)data[13]);
                _signals["S0_State_0"].AddValue(data[14]);
                _signals["S0_State_1"].AddValue(data[15]);
                _upDownAlgorithmState.AddValue((int)data[16]);
                _upDownAlgorithmGestueCode.AddValue((int)data[17]);

                // The main gesture code wins over the up/down one: data[13]=0 and data[17]=3
                // report 3, while data[13]=5 and data[17]=3 report 5. A result of zero means no
                // gesture and calls nothing.
                if (data[13] != 0)
                {
                    gesture = data[13];
                }
                else if (data[17] != 0)
                {
                    gesture = data[17];
                }
                if (gesture != 0)
                {
                    // GestureDetected must be set before such a packet arrives, since invoking a
                    // null delegate throws and the sinks below would then not run.
                    GestureDetected.Invoke(gesture);
                }
                // The copy is taken under the lock and the sinks run outside it, so they may
                // subscribe or unsubscribe while being triggered.
                ITriggerSink[] sinks;
                lock (_triggerSinks) sinks = _triggerSinks.ToArray();
                foreach (var triggerSink in sinks)
                {
                    triggerSink.Trigger();
                }
            }
        }

        /// <summary>
        /// Builds a new list on each call: the per-pixel signals in dictionary order, then the four
        /// algorithm signals.
        /// </summary>
        public IEnumerable<ISignal> GetSignals()
        {
            List<ISignal> signals = new List<ISignal>();
            signals.AddRange(_signals.Values);
            signals.Add(_algorithmState);
            signals.Add(_algorithmGestureCode);
            signals.Add(_upDownAlgorithmState);
            signals.Add(_upDownAlgorithmGestueCode);
            return signals;
        }

        public string Name { get; }
        /// <summary>
        /// Sends no Stop to the device; it only unregisters from the signal manager and then closes
        /// the port.
        /// </summary>
        public void Disconnect()
        {
            IoC.Get<ISignalManager>().UnregisterSignalSource(this);
            IoC.Get<ISignalManager>().UnregisterTriggerSource(this);
            _serialPort.Close();
        }

        /// <summary>
        /// Empty; triggers come only from received DAQ packets.
        /// </summary>
        public void StartTrigger()
        {
        }

        public void StopTrigger()
        {

        }

        public void Subscribe(ITriggerSink triggerSink)
        {
            // Duplicate subscriptions are kept, and each one is triggered.
            lock (_triggerSinks) _triggerSinks.Add(triggerSink);
        }

        public void Unsubscribe(ITriggerSink triggerSink)
        {
            lock (_triggerSinks) _triggerSinks.Remove(triggerSink);
        }

        public string TriggerSourceName
        {
            // Yields "RangingSensor:DataReceived".
            get { return Name + ":DataReceived"; }
        }
    }
}
