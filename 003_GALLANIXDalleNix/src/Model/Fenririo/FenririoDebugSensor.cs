/*
 * Turns DAQ packets from a Fenririo device, read over XCP on a serial port, into named signals for
 * two electrode sets, and raises triggers to subscribed sinks. The constructor builds every
 * signal, registers with the signal manager and then hooks DataPacketReceived, which splits each
 * sample frame across two packet types. Packets with sys 1 carry channels 8–15 plus scalar values
 * and the active electrode number. Packets with sys 0 carry channels 0–7 and are routed by the
 * electrode number remembered in Electrode, so the order in which packets arrive matters.
 */
using Gallanix.Framework.Xcp.Protocol;
using SignalManagement;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using Gallanix.Framework.Xcp.Transport;
using System.Linq;
using Caliburn.Micro;


namespace GALLANIX.DalleNix.Model.Fenririo
{
    public class FenririoDebugSensor : ISignalSource, ITriggerSource
    {
        public ScanList Scanlist
        {
            get { return _scanlist; }
        }
        XcpProtocol _xcp;
        SerialPort _serialPort;

        /// <summary>
        /// Maps channel index 0–15 to its sample signal. Sys 0 packets fill keys 0–7 and sys 1
        /// packets fill keys 8–15.
        /// </summary>
        Dictionary<int, Signal<int>> _signalsAdcSample0_0;

        Dictionary<int, Signal<int>> _signalsAdcSample1_0;
        Dictionary<int, Signal<int>> _signalsAdcSample0_1;
        Dictionary<int, Signal<int>> _signalsAdcSample1_1;

        ScanList _scanlist;

        Signal<double> _pwm_Signal0;
        public Signal<double> _temperature0;
        public Signal<double> _f_res0;
        public Signal<double> _a_res0;

        Signal<double> _pwm_Signal1;
        public Signal<double> _temperature1;
        public Signal<double> _f_res1;
        public Signal<double> _a_res1;

        public Signal<float> _electrode;
        

        public double[,] C { get; }

        public FenririoConfiguration Configuration { get; set; }
        public bool DaqRunning { get; private set; }

        public string Connection;

        private double CSum = 220000;
        private int Electrode = 1;
        /// <summary>
        /// Set by a full 48-byte sys 1 packet and cleared by a sys 0 packet. It decides whether the
        /// current packet ends with a trigger.
        /// </summary>
        bool PacketAllReceived = false;

        readonly List<ITriggerSink> _triggerSinks = new List<ITriggerSink>();
        /// <summary>
        /// Electrode 0 returns set 0. Any other value returns set 1, which is the only list that
        /// also contains the electrode signal.
        /// </summary>
        public IEnumerable<ISignal> GetSignals(int electrode) 
        {
            List<ISignal> signals = new List<ISignal>();
            if (electrode == 0)
            {
                signals.AddRange(_signalsAdcSample0_0.Values);
                signals.AddRange(_signalsAdcSample0_1.Values);

                signals.Add(_pwm_Signal0);
                signals.Add(_temperature0);
                signals.Add(_f_res0);
                signals.Add(_a_res0);
            }
            else
            {
                signals.AddRange(_signalsAdcSample1_0.Values);
                signals.AddRange(_signalsAdcSample1_1.Values);

                signals.Add(_pwm_Signal1);
                signals.Add(_temperature1);
                signals.Add(_f_res1);
                signals.Add(_a_res1);
                signals.Add(_electrode);
            }
            return signals;
        }

        public string Name { get; set; }


        public FenririoDebugSensor(string port)
        {
            C = new double[16, 2];
            Connection = port;

            // Opens the port at 115200 baud before XCP starts. If the port is missing or busy, the
            // constructor throws before anything is registered.
            _serialPort = new SerialPort(port, 115200);
            _serialPort.Open();
            var xcpTransport = new Rs232OneWireTransport(_serialPort) { ConnectWithReset = false };
            _xcp = new XcpProtocol(xcpTransport);
            _xcp.Start();

            // Turns off timeout exceptions after Start, so timeouts later in the session are not
            // raised as exceptions.
            _xcp.ThrowTimeoutException = false;

            // The name prefixes every signal and the trigger source name, so port "COM3" gives
            // "Fenririo_COM3".
            Name = "Fenririo_" + port;

            _electrode = new Signal<float>(Name, "Electrode");

            _signalsAdcSample0_0 = new Dictionary<int, Signal<int>>();
            _signalsAdcSample0_1 = new Dictionary<int, Signal<int>>();
            
            _pwm_Signal0 = new Signal<double>(Name, "PWM0");
            _temperature0 = new Signal<double>(Name, "Temperature0");
            _f_res0 = new Signal<double>(Name, "F_res0");
            _a_res0 = new Signal<double>(Name, "A_res0");

            for (int i = 0; i < 16; i++)
            {
                _signalsAdcSample0_0.Add(i, new Signal<int>(Name, String.Format("AdcSample0_{0}", i)));
                _signalsAdcSample0_1.Add(i, new Signal<int>(Name, String.Format("OscIn0_{0}", i)));
                
            }

            _signalsAdcSample1_0 = new Dictionary<int, Signal<int>>();
            _signalsAdcSample1_1 = new Dictionary<int, Signal<int>>();

            _pwm_Signal1 = new Signal<double>(Name, "PWM1");
            _temperature1 = new Signal<double>(Name, "Temperature1");
            _f_res1 = new Signal<double>(Name, "F_res1");
            _a_res1 = new Signal<double>(Name, "A_res1");

            for (int i = 0; i < 16; i++)
            {
                _signalsAdcSample1_0.Add(i, new Signal<int>(Name, String.Format("AdcSample1_{0}", i)));
                _signalsAdcSample1_1.Add(i, new Signal<int>(Name, String.Format("OscIn1_{0}", i)));
            }

            // The object registers itself only after all signals exist, so the manager never sees
            // a half-built source.
            IoC.Get<ISignalManager>().RegisterSignalSource(this);
            IoC.Get<ISignalManager>().RegisterTriggerSource(this);
            DaqRunning = true;
            // The handler is attached last, so no packet can reach dictionaries that are not yet
            // created.
            _xcp.DaqPacketReceived = DataPacketReceived;
        }

        public IEnumerable<ISignal> GetSignals()
        {
            // No signals here (they come per electrode); an empty list, not null, which broke
            // SignalManager.Signals for every source while this one was registered.
            return new List<ISignal>();
        }

        /// <summary>
        /// Undoes both registrations and then deinitializes XCP.
        /// </summary>
        public void Disconnect()
        {

            IoC.Get<ISignalManager>().UnregisterSignalSource(this);
            IoC.Get<ISignalManager>().UnregisterTriggerSource(this);
            _xcp.Deinit();
        }

        uint CalculateKey(uint seed) => seed + 321;

        void DataPacketReceived(byte sys, byte scan, byte[] data)
        {

            if (sys == 1 )
            {
                // Byte layout of the 48-byte packet: bytes 0–31 hold eight 4-byte pairs, each a
                // sample then an oscillator value as UInt16. Byte 32 holds PWM, 34 the
                // temperature, 36 the electrode, 40 A_res as a float and 44 F_res as a float.
                // Bytes 38–39 are not read.
                if (data.Count() == 48)
                {
                    _electrode.AddValue(_xcp.BitConverter.ToUInt16(data.Skip(36).Take(2).ToArray(), 0));
                    // Stores the electrode number so the sys 0 packets that follow, which carry no
                    // electrode field, can be routed.
                    Electrode = Convert.ToInt32(_electrode.GetValue());
                    if ( Electrode == 0)
                    {
                        for (int i = 8; i < 16; i++)
                        {
                            // Pair k lands in slot k+8. For i = 10 the sample is read at offset 8
                            // and the oscillator value at offset 10.
                            _signalsAdcSample0_0[i].AddValue(_xcp.BitConverter.ToUInt16(data, 4 * (i - 8)));
                            _signalsAdcSample0_1[i].AddValue(_xcp.BitConverter.ToUInt16(data, 4 * (i - 8) + 2));
                        }

                        _pwm_Signal0.AddValue(_xcp.BitConverter.ToUInt16(data.Skip(32).Take(2).ToArray(), 0));
                        // The raw value is in tenths, so 253 becomes 25.3.
                        _temperature0.AddValue(_xcp.BitConverter.ToUInt16(data.Skip(34).Take(2).ToArray(), 0) / 10.0d);
                        _a_res0.AddValue(_xcp.BitConverter.ToSingle(data.Skip(40).Take(4).ToArray(), 0));
                        _f_res0.AddValue(_xcp.BitConverter.ToSingle(data.Skip(44).Take(4).ToArray(), 0));

                    }

                    else if (Convert.ToInt32(_electrode.GetValue()) == 1)
                    {
                        for (int i = 8; i < 16; i++)
                        {
                            _signalsAdcSample1_0[i].AddValue(_xcp.BitConverter.ToUInt16(data, 4 * (i - 8)));
                            _signalsAdcSample1_1[i].AddValue(_xcp.BitConverter.ToUInt16(data, 4 * (i - 8) + 2));
                        }

                        _pwm_Signal1.AddValue(_xcp.BitConverter.ToUInt16(data.Skip(32).Take(2).ToArray(), 0));
                        _temperature1.AddValue(_xcp.BitConverter.ToUInt16(data.Skip(34).Take(2).ToArray(), 0) / 10.0d);
                        _a_res1.AddValue(_xcp.BitConverter.ToSingle(data.Skip(40).Take(4).ToArray(), 0));
                        _f_res1.AddValue(_xcp.BitConverter.ToSingle(data.Skip(44).Take(4).ToArray(), 0));

                    }
                    PacketAllReceived = true;
                }
                else
                {
                    _pwm_Signal0.AddValue(0);
                    _temperature0.AddValue(0);
                    _pwm_Signal1.AddValue(0);
                    _temperature1.AddValue(0);
                }
            }
            if (sys == 0 )
            {
                {
                    // Channels 0–7 use the same 4-byte pairing as the sys 1 frame, read from
                    // offset 4*i. Electrode values other than 0 or 1 drop the packet's samples.
                    for (int i = 0; i < 8; i++)
                    {
                        if (Electrode == 1)
                        {
                            _signalsAdcSample0_0[i].AddValue(_xcp.BitConverter.ToUInt16(data, 4 * i));
                            _signalsAdcSample0_1[i].AddValue(_xcp.BitConverter.ToUInt16(data, 4 * i +2 ));
                        }

                        else if (Electrode == 0)
                        {
                            _signalsAdcSample1_0[i].AddValue(_xcp.BitConverter.ToUInt16(data, 4 * i));
                            _signalsAdcSample1_1[i].AddValue(_xcp.BitConverter.ToUInt16(data, 4 * i + 2));
                        }
                    }

                    // Clearing the flag here means a sys 0 packet never triggers. Only the sys 1
                    // half completes a frame.
                    PacketAllReceived = false;
                }
            }

            // Sinks fire after a full sys 1 packet. They also fire after any later packet whose
            // sys is neither 0 nor 1, until a sys 0 packet clears the flag.
            if (PacketAllReceived)
            {

                // Sinks run in subscription order.
                ITriggerSink[] sinks;
                // Copying under the lock lets sinks subscribe or unsubscribe during Trigger
                // without changing the list being iterated. Trigger itself runs outside the lock.
                lock (_triggerSinks) sinks = _triggerSinks.ToArray();
                foreach (var triggerSink in sinks)
                    triggerSink.Trigger();

            }
        }

        /// <summary>
        /// Triggering depends only on incoming packets, so starting and stopping do nothing.
        /// </summary>
        public void StartTrigger()
        {

        }

        public void StopTrigger()
        {

        }
        public void Subscribe(ITriggerSink triggerSink)
        {
            // Adding the same sink twice makes it fire twice per packet. Remove takes out one
            // entry each call.
            lock (_triggerSinks) _triggerSinks.Add(triggerSink);
        }

        public void Unsubscribe(ITriggerSink triggerSink)
        {
            lock (_triggerSinks) _triggerSinks.Remove(triggerSink);
        }

        /// <summary>
        /// For port "COM3" this returns "Fenririo_COM3:DataReceived".
        /// </summary>
        public string TriggerSourceName
        {
            get { return Name + ":DataReceived"; }
        }
    }
}
