/*
 * Reads temperature and humidity from up to four sensors over a serial port, publishes them as
 * float signals and fires trigger sinks after each decoded packet. The constructor opens the port,
 * starts an Rs232XTransport on it and registers the device with the signal manager as both a
 * signal source and a trigger source. Packets of 10 bytes carry two sensors as unsigned values,
 * and packets of 18 bytes carry four sensors as signed values. Both forms use 16-bit big-endian
 * fields from byte 2 on, each a temperature followed by a humidity, scaled by 1/100. The sink list
 * is shared between subscribers and the packet handler and is guarded by a lock.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using Caliburn.Micro;
using Gallanix.Framework.Xcp.Transport;
using SignalManagement;

namespace GALLANIX.DalleNix.Model
{
    public class SensirionDevice : ISignalSource, ITriggerSource
    {
        private Rs232XTransport _transport;
        private readonly SerialPort _serialPort;

        public string Name { get; }
        
        private readonly List<ITriggerSink> _triggerSinks = new List<ITriggerSink>();

        /// <summary>
        /// All eight signals share the device name "SENSIRION" and are created with the object, so
        /// GetSignals never yields null.
        /// </summary>
        private ISignal _humidtiy0Signal = new Signal<float>("SENSIRION","Humidity_0");
        private ISignal _temperature0Signal = new Signal<float>("SENSIRION", "Temperature_0");
        private ISignal _humidtiy1Signal = new Signal<float>("SENSIRION", "Humidity_1");
        private ISignal _temperature1Signal = new Signal<float>("SENSIRION", "Temperature_1");

        private ISignal _humidtiy2Signal = new Signal<float>("SENSIRION", "Humidity_2");
        private ISignal _temperature2Signal = new Signal<float>("SENSIRION", "Temperature_2");
        private ISignal _humidtiy3Signal = new Signal<float>("SENSIRION", "Humidity_3");
        private ISignal _temperature3Signal = new Signal<float>("SENSIRION", "Temperature_3");
        public SensirionDevice(string port)
        {
            // Open throws if the port cannot be opened, and then nothing is registered.
            _serialPort = new SerialPort(port, 115200);            
            _serialPort.Open();
            Name = "Sensirion";
            _transport = new Rs232XTransport(_serialPort);
            // The handler is attached before Start, so no packet arrives unhandled.
            _transport.PacketReceived += _transport_PacketReceived;
            _transport.Start();
            IoC.Get<ISignalManager>().RegisterSignalSource(this);
            IoC.Get<ISignalManager>().RegisterTriggerSource(this);
        }

        private void _transport_PacketReceived(object sender, PacketReceivedEventArgs e)
        {
            // Packets of any other length are ignored and fire no trigger.
            if (e.Packet.Length == 10)
            {
                // Each field is stored high byte first, and Reverse gives the low-byte-first order
                // BitConverter reads on little-endian hosts; bytes 0x09 0xC4 give 2500, published
                // as 25.00.
                var temperature0 = BitConverter.ToUInt16(e.Packet.Skip(2).Take(2).Reverse().ToArray(),0);
                var humidity0 = BitConverter.ToUInt16(e.Packet.Skip(4).Take(2).Reverse().ToArray(), 0);

                var temperature1 = BitConverter.ToUInt16(e.Packet.Skip(6).Take(2).Reverse().ToArray(), 0);
                var humidity1 = BitConverter.ToUInt16(e.Packet.Skip(8).Take(2).Reverse().ToArray(), 0);
                // Sensors 2 and 3 get no value from this packet form.
                _humidtiy0Signal.AddValue(humidity0/100.0f);
                _humidtiy1Signal.AddValue(humidity1 / 100.0f);
                _temperature0Signal.AddValue(temperature0/100.0f);                
                _temperature1Signal.AddValue(temperature1 / 100.0f);
                foreach (var t in GetTriggerSinks())
                {
                    t.Trigger();
                }
            }
            else if (e.Packet.Length == 18)
            {
                // Signed reads let negative temperatures through; bytes 0xFF 0x38 give -200,
                // published as -2.00.
                var temperature0 = BitConverter.ToInt16(e.Packet.Skip(2).Take(2).Reverse().ToArray(), 0);
                var humidity0 = BitConverter.ToInt16(e.Packet.Skip(4).Take(2).Reverse().ToArray(), 0);

                var temperature1 = BitConverter.ToInt16(e.Packet.Skip(6).Take(2).Reverse().ToArray(), 0);
                var humidity1 = BitConverter.ToInt16(e.Packet.Skip(8).Take(2).Reverse().ToArray(), 0);

                var temperature2 = BitConverter.ToInt16(e.Packet.Skip(10).Take(2).Reverse().ToArray(), 0);
                var humidity2 = BitConverter.ToInt16(e.Packet.Skip(12).Take(2).Reverse().ToArray(), 0);

                var temperature3 = BitConverter.ToInt16(e.Packet.Skip(14).Take(2).Reverse().ToArray(), 0);
                var humidity3 = BitConverter.ToInt16(e.Packet.Skip(16).Take(2).Reverse().ToArray(), 0);



                // A temperature of Int16.MaxValue (0x7FFF) skips both values of that sensor for
                // this packet, while the trigger below still fires.
                if (temperature0 != Int16.MaxValue)
                {
                    _humidtiy0Signal.AddValue(humidity0 / 100.0f);
                    _temperature0Signal.AddValue(temperature0 / 100.0f);
                }
                if (temperature1 != Int16.MaxValue)
                {
                    _humidtiy1Signal.AddValue(humidity1 / 100.0f);
                    _temperature1Signal.AddValue(temperature1 / 100.0f);
                }
                if (temperature2 != Int16.MaxValue)
                {
                    _humidtiy2Signal.AddValue(humidity2 / 100.0f);
                    _temperature2Signal.AddValue(temperature2 / 100.0f);
                }
                if (temperature3 != Int16.MaxValue)
                {
                    _humidtiy3Signal.AddValue(humidity3 / 100.0f);
                    _temperature3Signal.AddValue(temperature3 / 100.0f);
                }

                
                // Sinks run on a snapshot taken under the lock, so Subscribe or Unsubscribe called
                // from inside Trigger cannot disturb this loop.
                foreach (var t in GetTriggerSinks())
                {
                    t.Trigger();
                }
            }
        }

        public ISignal Humidity0 => _humidtiy0Signal;

        public ISignal Humidity1 => _humidtiy1Signal;

        public ISignal Humidity2 => _humidtiy2Signal;

        public ISignal Humidity3 => _humidtiy3Signal;

        public ISignal Temperature0 => _temperature0Signal;

        public ISignal Temperature1 => _temperature1Signal;

        public ISignal Temperature2 => _temperature2Signal;

        public ISignal Temperature3 => _temperature3Signal;


        public IEnumerable<ISignal> GetSignals()
        {
            yield return Humidity0;
            yield return Temperature0;
            yield return Humidity1;
            yield return Temperature1;
            yield return Humidity2;
            yield return Temperature2;
            yield return Humidity3;
            yield return Temperature3;
        }
        /// <summary>
        /// Triggers fire from the packet handler whether or not StartTrigger or StopTrigger has
        /// been called.
        /// </summary>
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

        private ITriggerSink[] GetTriggerSinks()
        {
            // Copies under the lock so callers can iterate without holding it.
            lock (_triggerSinks) return _triggerSinks.ToArray();
        }

        /// <summary>
        /// Gives "Sensirion:DataReceived".
        /// </summary>
        public string TriggerSourceName => Name + ":DataReceived";
    }
}
