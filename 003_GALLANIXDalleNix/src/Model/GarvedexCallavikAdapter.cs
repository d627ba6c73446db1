/*
 * Opens a serial port at 9600 baud, pulses RTS, connects the XCP protocol over the port and, if
 * that succeeds, initializes a GarvedexSensor and wraps it in an adapter that registers itself
 * with the signal manager as a signal and trigger source. The constructor starts a loop that asks
 * the sensor to upload a measurement and then calls WriteLine. WriteLine copies the sensor's
 * current values into seven signals and triggers every subscriber. The trigger sink list is shared
 * between that loop and callers of Subscribe and Unsubscribe, so it is guarded by a lock. Stop
 * ends the loop and shuts down the sensor and the port.
 */
using Gallanix.Framework.Xcp.Protocol;
using Gallanix.Framework.Xcp.Transport;
using LevelSwitch;
using SignalManagement;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using VelmeZa;

namespace GALLANIX.DalleNix.Model
{
    /// <summary>
    /// Wraps a GarvedexSensor that is already connected. A background task reads the sensor about every
    /// 100 ms, publishes the readings as signals under Name, and fires every subscribed trigger
    /// sink after each sample.
    /// </summary>
    public class GarvedexCallavikAdapter : ISignalSource, ITriggerSource, IMeasurement
    {
        GarvedexSensor _sensor;
        /// <summary>
        /// Only Create assigns this, after construction, so an adapter built directly through the
        /// constructor has no port, and the null-conditional close in Stop skips it.
        /// </summary>
        SerialPort _serialPort;
        /// <summary>
        /// The reader loop checks this once per pass, so the loop ends within roughly one cycle
        /// after Stop sets it.
        /// </summary>
        bool _exit;
        ISignal _daltavexShortSignal;
        ISignal _daltavexLongSignal;
        ISignal _lzvSignal;

        ISignal _callavikSignal;
        ISignal _callavikSignal1;
        ISignal _callavikSignal2;

        ISignal _temperatureSignal;
        /// <summary>
        /// Every access locks on the list itself, because sinks are triggered from the reader task
        /// while other threads subscribe or unsubscribe.
        /// </summary>
        readonly List<ITriggerSink> _triggerSinks = new List<ITriggerSink>();

        public GarvedexCallavikAdapter(GarvedexSensor sensor)
        {
            _sensor = sensor;

            // The serial number is padded to five digits, so serial 42 gives "LS-Sensor00042", and
            // that name prefixes every signal and the trigger source name.
            Name = $"{"LS-Sensor"}{_sensor.SerialNumber:00000}";

            _callavikSignal = new Signal<int>(Name, "Callavik");
            _callavikSignal1 = new Signal<uint>(Name, "Callavik1");
            _callavikSignal2 = new Signal<uint>(Name, "Callavik2");

            _temperatureSignal = new Signal<int>(Name, "Temperature");

            _daltavexShortSignal = new Signal<int>(Name, "DaltavexShort");
            _daltavexLongSignal = new Signal<int>(Name, "DaltavexLong");

            _lzvSignal = new Signal<int>(Name, "Lzv");
            _temperatureSignal = new Signal<int>(Name, "T");

            // Registration happens inside the constructor, so the signal manager sees the adapter
            // before Create sets Connection.
            var signalManager = Caliburn.Micro.IoC.Get<ISignalManager>();
            signalManager.RegisterSignalSource(this);
            signalManager.RegisterTriggerSource(this);

            // The loop starts at once and keeps running until Stop.
            Task.Factory.StartNew(CallavikReaderTask);
        }

        void CallavikReaderTask()
        {
            while (_exit == false)
            {
                // The sensor's values are refreshed before WriteLine runs, so each pass publishes
                // the sample from that same pass.
                _sensor.UploadMeasurement();

                WriteLine("");
                Thread.Sleep(100);
            }
        }

        public ISignal CallavikSignal1 => _callavikSignal1;
        public ISignal CallavikSignal2 => _callavikSignal2;
        public ISignal CallavikSignal => _callavikSignal;
        public ISignal DaltavexShortSignal => _daltavexShortSignal;
        public ISignal DaltavexLongSignal => _daltavexLongSignal;
        public ISignal DaltavexLzvSignal => _lzvSignal;
        public ISignal TemperatureSignal => _temperatureSignal;
        public string Connection { get; set; }

        public static GarvedexCallavikAdapter Create(string comport)
        {
            // Other port settings keep the SerialPort defaults.
            var serialPort = new SerialPort(comport, 9600);
            serialPort.Open();
            // RTS is held high for one second, then low, and after a further 100 ms both buffers
            // are discarded, so bytes left from the pulse never reach the protocol.
            serialPort.RtsEnable = true;
            Thread.Sleep(1000);
            serialPort.RtsEnable = false;
            Thread.Sleep(100);
            serialPort.DiscardInBuffer();
            serialPort.DiscardOutBuffer();

            var transport = new Rs232XTransport(serialPort);
            var xcp = new XcpProtocol(transport);
            xcp.Start();

            // The sensor is initialized before the adapter is built, because the constructor reads
            // SerialNumber to form Name.
            if (xcp.Connect())
            {
                var sensor = new GarvedexSensor(xcp);
                sensor.Init();

                var adapter = new GarvedexCallavikAdapter(sensor);
                adapter.Connection = comport;
                adapter._serialPort = serialPort;

                return adapter;
            }
            else
            {
                // On failure the protocol and the port are both shut down and null is returned, so
                // callers must check the result.
                xcp.Deinit();
                serialPort.Close();
            }

            return null;
        }

        public IEnumerable<ISignal> GetSignals()
        {
            yield return _callavikSignal;
            yield return _callavikSignal1;
            yield return _callavikSignal2;
            yield return _daltavexShortSignal;
            yield return _daltavexLongSignal;
            yield return _lzvSignal;
            yield return _temperatureSignal;
        }

        public string Name { get; }

        public void WriteLine(string line)
        {
            // Callavik gets the compensated value, while Callavik1 and Callavik2 get the raw
            // Period0 and Period1.
            _callavikSignal.AddValue(_sensor.CallavikCompensated);
            _callavikSignal1.AddValue(_sensor.Period0);
            _callavikSignal2.AddValue(_sensor.Period1);

            _daltavexShortSignal.AddValue(_sensor.DaltavexShortCompensated);
            _daltavexLongSignal.AddValue(_sensor.DaltavexLongCompensated);
            // Lzv is the difference of the compensated values, so a short value of 500 and a long
            // value of 320 give 180.
            _lzvSignal.AddValue(_sensor.DaltavexShortCompensated - _sensor.DaltavexLongCompensated);
            _temperatureSignal.AddValue(_sensor.Temperature);

            ITriggerSink[] sinks;
            // The sinks are copied under the lock and triggered outside it, so a sink can
            // subscribe or unsubscribe during Trigger without changing the list while it is being
            // enumerated.
            lock (_triggerSinks)
                sinks = _triggerSinks.ToArray();
            foreach (var sink in sinks)
                sink.Trigger();
        }

        public DateTime StartTime => DateTime.Now;

        public void StartTrigger()
        {
        }

        public void StopTrigger()
        {
        }

        public void Subscribe(ITriggerSink triggerSink)
        {
            lock (_triggerSinks)
                _triggerSinks.Add(triggerSink);
        }

        public void Unsubscribe(ITriggerSink triggerSink)
        {
            lock (_triggerSinks)
                _triggerSinks.Remove(triggerSink);
        }

        public string TriggerSourceName => Name + ":DataReceived";

        public string Software => _sensor.SoftwareVersion;

        public void Stop()
        {
            _exit = true;

            _sensor.DeInit();
            _serialPort?.Close();
        }
    }
}
