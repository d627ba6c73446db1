/*
 * Connects to a level sensor over serial and XCP in the same way as the Callavik adapter, and
 * exposes twelve signals, but acquisition does not begin until Start. Start(true) starts the
 * sensor's DAQ. In that mode no loop in this class writes signals, and WriteLine, the IMeasurement
 * member that the adapter hands to the sensor, fills five of them. Start(false) launches a polling
 * task that uploads a sample about every 100 ms and fills all twelve. Both paths trigger the
 * subscribed sinks from a snapshot taken under a lock. Stop clears the run flag and stops DAQ, and
 * Close then de-initializes the sensor and closes the port, so the expected order is Start, Stop,
 * Close.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using Gallanix.Framework.Xcp.Protocol;
using Gallanix.Framework.Xcp.Transport;
using LevelSwitch;
using SignalManagement;
using VelmeZa;

namespace GALLANIX.DalleNix.Model {
    public class GarvedexSensorAdapter : ISignalSource, ITriggerSource, IMeasurement {
        GarvedexSensor _sensor;
        SerialPort _serialPort;
        ISignal _callavikSignal;
        ISignal _daltavexShortSignal;
        ISignal _daltavexLongSignal;
        ISignal _temperatureSignal;

        ISignal _lzvSignal;

        ISignal _callavikCompSignal;
        ISignal _daltavexShortCompSignal;
        ISignal _daltavexLongCompSignal;

        ISignal _stateSignal;
        ISignal _outputSignal;
        ISignal _thresholdSignal;
        ISignal _hysteresisSignal;

        readonly List<ITriggerSink> _triggerSinks = new List<ITriggerSink>();
        /// <summary>
        /// Start sets this in both modes and Stop clears it, but only the polling loop reads it.
        /// </summary>
        private bool _run;

        /// <summary>
        /// Unlike the Callavik adapter, the port is passed in and no task is started here.
        /// </summary>
        public GarvedexSensorAdapter(GarvedexSensor sensor, SerialPort serialPort) {
            _serialPort = serialPort;

            _sensor = sensor;

            // Same format as the other adapter: serial 7 gives "LS-Sensor00007".
            Name = $"{"LS-Sensor"}{_sensor.SerialNumber:00000}";

            _callavikSignal = new Signal<int>(Name, "Callavik");
            _daltavexShortSignal = new Signal<int>(Name, "DaltavexShort");
            _daltavexLongSignal = new Signal<int>(Name, "DaltavexLong");
            _temperatureSignal = new Signal<int>(Name, "Temperature");
            _lzvSignal = new Signal<int>(Name, "Lzv");
            _callavikCompSignal = new Signal<int>(Name, "CallavikComp");
            _daltavexShortCompSignal = new Signal<int>(Name, "DaltavexShortComp");
            _daltavexLongCompSignal = new Signal<int>(Name, "DaltavexLongComp");
            _stateSignal = new Signal<int>(Name, "State");
            _outputSignal = new Signal<int>(Name, "Output");
            _thresholdSignal = new Signal<int>(Name, "Threshold");
            _hysteresisSignal = new Signal<int>(Name, "Hysteresis");

            var signalManager = Caliburn.Micro.IoC.Get<ISignalManager>();
            signalManager.RegisterSignalSource(this);
            signalManager.RegisterTriggerSource(this);

            // This assignment links the sensor to the adapter's IMeasurement members, which the
            // DAQ mode relies on.
            sensor.Measurement = this;
        }

        public ISignal CallavikSignal => _callavikSignal;
        public ISignal DaltavexShortSignal => _daltavexShortSignal;
        public ISignal DaltavexLongSignal => _daltavexLongSignal;
        public ISignal LzvSignal => _lzvSignal;
        public ISignal CallavikCompSignal => _callavikCompSignal;
        public ISignal DaltavexShortCompSignal => _daltavexShortCompSignal;
        public ISignal DaltavexLongCompSignal => _daltavexLongCompSignal;
        public ISignal TemperatureSignal => _temperatureSignal;
        /// <summary>
        /// Output, Threshold and Hysteresis have no property and are reachable only through
        /// GetSignals.
        /// </summary>
        public ISignal StateSignal => _stateSignal;
        public string Connection { get; set; }

        /// <summary>
        /// Uses the same RTS pulse, buffer discard and connect sequence as the Callavik adapter, and
        /// likewise returns null after closing the port if Connect fails.
        /// </summary>
        public static GarvedexSensorAdapter Create(string comport) {
            var serialPort = new SerialPort(comport, 9600);
            serialPort.Open();
            serialPort.RtsEnable = true;
            Thread.Sleep(1000);
            serialPort.RtsEnable = false;

            Thread.Sleep(100);
            serialPort.DiscardInBuffer();
            serialPort.DiscardOutBuffer();

            var transport = new Rs232XTransport(serialPort);
            var xcp = new XcpProtocol(transport);
            xcp.Start();

            if (xcp.Connect()) {
                var sensor = new GarvedexSensor(xcp);
                sensor.Init();

                // The port is handed to the constructor, so Close can close it later.
                var adapter = new GarvedexSensorAdapter(sensor, serialPort) { Connection = comport };

                return adapter;
            }
            else {
                xcp.Deinit();
                serialPort.Close();
            }

            return null;
        }

        /// <summary>
        /// Returns all twelve signals, including those that only the polling task fills.
        /// </summary>
        public IEnumerable<ISignal> GetSignals() {
            yield return _callavikSignal;
            yield return _daltavexShortSignal;
            yield return _daltavexLongSignal;
            yield return _lzvSignal;
            yield return _temperatureSignal;
            yield return _callavikCompSignal;
            yield return _daltavexShortCompSignal;
            yield return _daltavexLongCompSignal;
            yield return _stateSignal;
            yield return _outputSignal;
            yield return _thresholdSignal;
            yield return _hysteresisSignal;
        }

        public string Name { get; }

        /// <summary>
        /// Updates only Callavik, the two Daltavex signals, Lzv and Temperature; the Comp, State,
        /// Output, Threshold and Hysteresis signals get no value here.
        /// </summary>
        public void WriteLine(string line) {
            _callavikSignal.AddValue(_sensor.CallavikCompensated);
            _daltavexShortSignal.AddValue(_sensor.DaltavexShortCompensated);
            _daltavexLongSignal.AddValue(_sensor.DaltavexLongCompensated);
            // The difference of the compensated values, for example 500 - 320 = 180.
            _lzvSignal.AddValue(_sensor.DaltavexShortCompensated - _sensor.DaltavexLongCompensated);
            _temperatureSignal.AddValue(_sensor.Temperature);

            foreach (var sink in GetTriggerSinks())
                sink.Trigger();
        }

        public DateTime StartTime => DateTime.Now;

        public void StartTrigger() {
        }

        public void StopTrigger() {
        }

        public void Subscribe(ITriggerSink triggerSink) {
            lock (_triggerSinks) _triggerSinks.Add(triggerSink);
        }

        public void Unsubscribe(ITriggerSink triggerSink) {
            lock (_triggerSinks) _triggerSinks.Remove(triggerSink);
        }

        /// <summary>
        /// Returns a copy, so callers trigger sinks outside the lock, and a sink that unsubscribes
        /// during Trigger does not change the array being enumerated.
        /// </summary>
        private ITriggerSink[] GetTriggerSinks() {
            lock (_triggerSinks) return _triggerSinks.ToArray();
        }

        public string TriggerSourceName => Name + ":DataReceived";

        public string Software => _sensor.SoftwareVersion;

        public bool Running => _run;

        /// <summary>
        /// With daq true no thread is started here, and the timing of samples comes from the
        /// sensor's DAQ.
        /// </summary>
        public void Start(bool daq) {
            if (daq) {
                _run = true;
                _sensor.StartDaq();
            }
            else {
                _run = true;
                Task.Factory.StartNew(PollingTask);
            }
        }

        /// <summary>
        /// Polling maps values differently from WriteLine. Callavik gets Period0 and CallavikComp
        /// gets Period1. The short and long signals hold the raw values, and their Comp signals
        /// hold the compensated ones.
        /// </summary>
        void PollingTask() {
            // Stop clears _run, and the loop sees this at its next check and exits.
            while (_run) {
                // Any exception in a pass is swallowed and the loop retries after the sleep, so a
                // failing sensor leaves gaps in the signals instead of ending the task.
                try {
                    _sensor.UploadMeasurement();

                    // The periods are cast to int to fit the int signals.
                    _callavikSignal.AddValue((int)_sensor.Period0);
                    _daltavexShortSignal.AddValue(_sensor.DaltavexShortRaw);
                    _daltavexLongSignal.AddValue(_sensor.DaltavexLongRaw);
                    // Lzv is still computed from the compensated values, although the short and
                    // long signals above carry raw values.
                    _lzvSignal.AddValue(_sensor.DaltavexShortCompensated - _sensor.DaltavexLongCompensated);
                    _temperatureSignal.AddValue(_sensor.Temperature);
                    _callavikCompSignal.AddValue((int)_sensor.Period1);
                    _daltavexShortCompSignal.AddValue(_sensor.DaltavexShortCompensated);
                    _daltavexLongCompSignal.AddValue(_sensor.DaltavexLongCompensated);
                    _stateSignal.AddValue(_sensor.State);
                    _outputSignal.AddValue(_sensor.Output);
                    _thresholdSignal.AddValue(_sensor.DaltavexThreshold);
                    _hysteresisSignal.AddValue(_sensor.DaltavexHysteresis);

                    foreach (var sink in GetTriggerSinks())
                        sink.Trigger();
                }
                catch (Exception) {
                }
                Thread.Sleep(100);
            }
        }

        public void Stop() {
            // StopDaq is called whatever mode Start used.
            _run = false;
            _sensor.StopDaq();
        }

        /// <summary>
        /// Close neither clears _run nor stops DAQ, so Stop is expected to run first.
        /// </summary>
        public void Close() {
            _sensor.DeInit();
            _serialPort.Close();
        }
    }
}
