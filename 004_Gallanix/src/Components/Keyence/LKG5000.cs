/*
 * Reads a laser displacement value over two paths. The constructor opens the device over USB
 * through LKIF2 and stores one reading. After Init, a serial port delivers text readings, which
 * are parsed and appended to the same LaserWay signal. Each serial reading then calls Trigger on
 * every subscribed sink, so the object serves as both a signal source and a trigger source, and it
 * registers itself as both with the signal manager during construction. Init must run before any
 * serial reading can arrive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.IO.Ports;
using Caliburn.Micro;
using SignalManagement;

namespace Gallanix.Components.Keyence
{
    public class LKG5000 : ISignalSource, IHaveMeasurementMetadata, ITriggerSource
    {
        /// <summary>
        /// Holds the return code of the LKIF2 calls made in the constructor; the second call
        /// overwrites the first.
        /// </summary>
        private LKIF2.RC _rc;
        private SerialPort _serialPort;

        /// <summary>
        /// Guarded by locking the list itself; Subscribe, Unsubscribe and the serial handler all
        /// take that lock.
        /// </summary>
        private readonly List<ITriggerSink> _triggerSinks = new List<ITriggerSink>();

        public LKG5000()
        {
            _rc = LKIF2.LKIF2_OpenDeviceUsb();

            Name = "LK-G5000";
            // Created before the first reading and before registration, so the signal already
            // holds a value when the manager receives this source.
            _laserWay = new Signal<double>(Name, "LaserWay");

            LKIF2.LKIF_REFLECTIONMODE lkif_ReflectionMode = LKIF2.LKIF_REFLECTIONMODE.LKIF_REFLECTIONMODE_DIFFUSION;
            int deviceIndex = 0;
            LKIF2.LKIF_FLOATVALUE_OUT fValueOut = new LKIF2.LKIF_FLOATVALUE_OUT();
            // One reading from device 0 seeds the signal, so LaserWay has a value before any
            // serial data arrives.
            _rc = LKIF2.LKIF2_GetCalcDataSingle(deviceIndex, ref fValueOut);
            _laserWay.AddValue(fValueOut.Value);

            IoC.Get<SignalManagement.ISignalManager>().RegisterSignalSource(this);
            IoC.Get<SignalManagement.ISignalManager>().RegisterTriggerSource(this);
        }

        public void Init()
        {
            _serialPort = new SerialPort();
            _serialPort.Encoding = System.Text.Encoding.ASCII;
            // Uses the first COM port whose registry entry matches the vendor and product ids, in
            // the order the registry enumerates them.
            _serialPort.PortName = ComPortNames("0720", "0013").FirstOrDefault();
            _serialPort.BaudRate = 9600;
            _serialPort.Parity = System.IO.Ports.Parity.None;
            _serialPort.StopBits = System.IO.Ports.StopBits.One;
            _serialPort.Handshake = System.IO.Ports.Handshake.None;
            _serialPort.DataBits = 8;

            // Subscribed before Open, so data arriving right after the port opens still raises the
            // handler.
            _serialPort.DataReceived += new SerialDataReceivedEventHandler(SerialPortDataReceived);

            _serialPort.Open();
        }

        /// <summary>
        /// Walks the Enum tree three levels deep: bus, then device ids matching the pattern, then
        /// instances. For "0720" and "0013" the pattern is ^VID_0720.PID_0013, where the dot
        /// accepts any single separator character and IgnoreCase lets lower-case hex match. Returns
        /// an empty list when nothing matches.
        /// </summary>
        private List<String> ComPortNames(String VID, String PID)
        {
            String pattern = String.Format("^VID_{0}.PID_{1}", VID, PID);
            Regex _rx = new Regex(pattern, RegexOptions.IgnoreCase);
            List<string> comports = new List<string>();

            RegistryKey rk1 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum");
            foreach (String s3 in rk1.GetSubKeyNames())
            {
                RegistryKey rk2 = rk1.OpenSubKey(s3);
                foreach (String s in rk2.GetSubKeyNames())
                {
                    if (_rx.Match(s).Success)
                    {
                        RegistryKey rk3 = rk2.OpenSubKey(s);
                        foreach (String s2 in rk3.GetSubKeyNames())
                        {
                            // The port the driver gave the device, e.g. "COM3", is its PortName
                            // under Device Parameters; an instance without one is skipped.
                            string portName = (string)rk3.OpenSubKey(s2 + "\\Device Parameters")?.GetValue("PortName");
                            if (!string.IsNullOrEmpty(portName))
                            {
                                comports.Add(portName);
                            }
                        }
                    }
                }
            }
            return comports;
        }
        /// <summary>
        /// SerialPort raises this on a worker thread. All buffered text is parsed as one number
        /// with the invariant culture.
        /// </summary>
        private void SerialPortDataReceived(object sender, SerialDataReceivedEventArgs e)
        {

            if (e.EventType == SerialData.Eof)
            {
                return;
            }

            // The value is stored before the sinks fire, so a sink that reads LaserWay inside
            // Trigger sees this reading.
            _laserWay.AddValue(Convert.ToDouble(_serialPort.ReadExisting(), System.Globalization.CultureInfo.InvariantCulture));

            ITriggerSink[] sinks;
            // Sinks are copied under the lock and triggered outside it, so a sink may subscribe or
            // unsubscribe during Trigger without changing the list being iterated.
            lock (_triggerSinks) sinks = _triggerSinks.ToArray();
            foreach (var sink in sinks)
            {
                sink.Trigger(); 
            }

        }
        public string Name { get; }
        private ISignal _laserWay;

        public IEnumerable<ISignal> GetSignals()
        {
            yield return _laserWay;
        }

        public IEnumerable<string> GetMetadata()
        {
            return new List<string>()
            {
                "Keyence GK5000",
            };
        }

        /// <summary>
        /// Triggers fire from the serial handler whether or not these two methods are called.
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

        /// <summary>
        /// For example "LK-G5000:DataReceived".
        /// </summary>
        public string TriggerSourceName => Name + ":DataReceived";

        /// <summary>
        /// Returns the latest stored value, which is either the constructor's seed or the last
        /// serial reading.
        /// </summary>
        public double LaserWay => (double)_laserWay.GetValue();
    }
}
