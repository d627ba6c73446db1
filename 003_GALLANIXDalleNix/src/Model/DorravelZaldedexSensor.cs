/*
 * Connects to a sensor over a serial port and samples its values on a background task. The task
 * runs a three-state loop every 200 ms: Init opens the link, unlocks it with a seed and key, and
 * reads the identity and calibration. Polling reads six live values, pushes them to the signals,
 * fires the trigger sinks, and raises DataReceived. Any failure moves to Timeout, which releases
 * the port and returns to Init, so the sensor reconnects on its own. The signals and the
 * signal-manager registration are created once, on the first successful connect, and are reused
 * after every reconnect.
 */
namespace GALLANIX.DalleNix.Model;

using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using Gallanix.Framework.Xcp.Protocol;
using Gallanix.Framework.Xcp.Transport;
using SignalManagement;

public class DorravelZaldedexSensor : ISignalSource, ITriggerSource, IHaveMeasurementMetadata
{
    /// <summary>
    /// Set on the first successful connect so that later reconnects do not create or register the
    /// signals a second time.
    /// </summary>
    private bool _frameworkInitialzed;
    private string _serialPortName;

    private Rs232OneWireTransport _transport;
    private XcpProtocol _xcp;
    private SerialPort _serialPort;
    private Task _pollingTask;
    private bool _pollingActive;

    private DorravelZaldedexCommunicationState _communicationState;

    private ISignal _daltavexRawSignal;
    private ISignal _daltavexCalibratedSignal;
    private ISignal _temperatureSignal;
    private ISignal _boxAvailableSignal;
    private ISignal _fillLevelSignal;
    private ISignal _dutyCycleSignal;
    
    public DorravelZaldedexSensor(string comPort)
    {
        _serialPortName = comPort;
        // Polling starts from the constructor, so connection attempts begin as soon as an instance
        // exists.
        Start();
    }

    /// <summary>
    /// Initialized is raised after every successful connect, including reconnects. DataReceived is
    /// raised after each completed poll. Both run on the polling thread.
    /// </summary>
    public Action Initialized { get; set; }
    public Action DataReceived { get; set; }

    public string SoftwareIdentification { get; private set; }
    public string Version { get; private set; }
    public string BuildInfo { get; private set; }

    public uint SensorId { get; private set; }
    public uint PulseCount { get; private set; }
    public uint DacStep { get; private set; }
    public float Slope { get; private set; }
    public uint Offset { get; private set; }
    public uint CorrectionLevel { get; private set; }
    public uint CorrectionBox { get; private set; }

    public ushort DaltaVexRawValueFiltered { get; private set; }
    public ushort TemperatureFiltered { get; private set; }
    public uint CalibratedValue { get; private set; }
    public uint DutyCycle { get; private set; }
    public uint BoxAvailable { get; private set; }
    public uint FillLevel { get; private set; }
    
    public void Start()
    {
        _pollingActive = true;
        _pollingTask = Task.Factory.StartNew(PollingTask);
    }

    public void StopPolling()
    {
        _pollingActive = false;
        // Waits at most two seconds, so the task may still be running when the field is cleared.
        _pollingTask.Wait(2000);
        _pollingTask = null;
    }

    private void PollingTask()
    {
        while (_pollingActive)
        {
            if (_pollingActive)
            {
                try
                {
                    // Each step is one state transition. The step sets _communicationState for the
                    // next pass of the loop.
                    switch (_communicationState)
                    {
                        case DorravelZaldedexCommunicationState.Init:
                            Init();
                            break;

                        case DorravelZaldedexCommunicationState.Polling:
                            Polling();
                            break;

                        case DorravelZaldedexCommunicationState.Timeout:
                            Timeout();
                            break;
                        default:
                            // An unknown state throws here, the exception is swallowed below, and
                            // the same state is tried again 200 ms later.
                            throw new ArgumentOutOfRangeException();
                    }
                }
                catch (Exception)
                {
                }

                // Sets the pace of the loop: a poll, or a reconnect attempt, at most every 200 ms
                // plus the time the step takes.
                Thread.Sleep(200);
            }
        }
    }
    
    private void Init()
    {
        // Each attempt builds a new port, transport and protocol object, because Timeout disposes
        // the previous port.
        _serialPort = new SerialPort(_serialPortName);
        _serialPort.BaudRate = 115200;
        _serialPort.DataBits = 8;
        _serialPort.Parity = Parity.None;
        _serialPort.StopBits = StopBits.One;

        _transport = new Rs232OneWireTransport(_serialPort)
                    {
                        ConnectWithReset = true
                    };
        _xcp = new XcpProtocol(_transport);
        // With exceptions turned on, a silent device surfaces in the catch below and leads to
        // Timeout.
        _xcp.ThrowTimeoutException = true;

        _xcp.Start();
        
        try
        {
            // Connect to device
            if (_xcp.Connect())
            {
                // Get Seed and tell key back
                var s = _xcp.GetSeed();
                var k = CalculateKey(s);
                // If the key is rejected the state becomes Timeout, which releases this connection
                // before the next attempt.
                if (_xcp.SendKey(k))
                {
                    // Calibration is read before CreateSignals because Name is built from
                    // SensorId.
                    InitFromDevice();
                    LoadStaticConfiguration();
                    
                    CreateSignals();
                    
                    Initialized?.Invoke();
                    _communicationState = DorravelZaldedexCommunicationState.Polling;
                }
                else
                {
                    _communicationState = DorravelZaldedexCommunicationState.Timeout;
                }
            }
            else
            {
                _communicationState = DorravelZaldedexCommunicationState.Timeout;
            }
        }
        catch (Exception)
        {
            _communicationState = DorravelZaldedexCommunicationState.Timeout;
        }
    }

    private void CreateSignals()
    {
        // Before the first successful connect, Name and all six signals are null. The source is
        // also not yet registered with the signal manager.
        if (!_frameworkInitialzed)
        {
            _frameworkInitialzed = true;

            // SensorId 42 gives "DorravelZaldedex000042".
            Name = $"DorravelZaldedex{SensorId:000000}";
            _daltavexRawSignal = new Signal<int>(Name, "CTRaw");
            _daltavexCalibratedSignal = new Signal<int>(Name, "CTCal");
            _temperatureSignal = new Signal<int>(Name, "T");
            _boxAvailableSignal = new Signal<int>(Name, "Box");
            _fillLevelSignal = new Signal<int>(Name, "FillLevel");
            _dutyCycleSignal = new Signal<int>(Name, "DutyCycle");

            IoC.Get<ISignalManager>().RegisterSignalSource(this);
            IoC.Get<ISignalManager>().RegisterTriggerSource(this);
        }
    }

    private uint CalculateKey(uint seed)
    {
        // The key is the seed plus a fixed offset in unchecked uint arithmetic, so it wraps on
        // overflow: seed 0xFFFFFFFF gives 0x140.
        uint key = seed + 0x141;

        return key;
    }

    private void InitFromDevice()
    {
        // GetIdentification returns a length, and that length is used as the byte count of the
        // following Upload.
        var gpid = (byte)_xcp.GetIdentification(0);
        var revision = _xcp.Upload(gpid);
        // The device strings may be padded with NUL characters, so trailing NULs are trimmed
        // before they are stored.
        SoftwareIdentification = Encoding.ASCII.GetString(revision).TrimEnd((char)0);
        
        gpid = (byte)_xcp.GetIdentification(101);
        var hardware = _xcp.Upload(gpid);
        
        gpid = (byte)_xcp.GetIdentification(102);
        var build = _xcp.Upload(gpid);

        var hardwareStr = Encoding.ASCII.GetString(hardware).TrimEnd((char)0);
        var buildStr = Encoding.ASCII.GetString(build).TrimEnd((char)0);
        BuildInfo = $"{hardwareStr} {buildStr}";

        var version = _xcp.GetIdentificationDirect((byte)100);
        // The version is formatted as major.minor.build. The bytes {1, 4, 0x10, 0x00} give
        // "1.4.16" on a little-endian machine.
        Version = $"{version[0]}.{version[1]}.{BitConverter.ToUInt16(version, 2)}";
    }

    public void LoadStaticConfiguration()
    {
        // Pulses
        _xcp.SetMta(0x200000F0, 0);
        var values4 = _xcp.Upload((byte)4);
        PulseCount = BitConverter.ToUInt32(values4, 0);

        // DAC
        _xcp.SetMta(0x20000104, 0);
        values4 = _xcp.Upload((byte)4);
        DacStep = BitConverter.ToUInt32(values4, 0);
        
        // The five reads that follow use a single SetMta and depend on each Upload moving on by
        // four bytes. Their order must therefore match the layout in device memory.
        _xcp.SetMta(0x08006C00, 0);
        values4 = _xcp.Upload((byte)4);
        SensorId = BitConverter.ToUInt32(values4, 0);
        values4 = _xcp.Upload((byte)4);
        Slope = BitConverter.ToSingle(values4, 0);
        values4 = _xcp.Upload((byte)4);
        Offset = BitConverter.ToUInt32(values4, 0);
        values4 = _xcp.Upload((byte)4);
        CorrectionLevel = BitConverter.ToUInt32(values4, 0);
        values4 = _xcp.Upload((byte)4);
        CorrectionBox = BitConverter.ToUInt32(values4, 0);
    }
    
    private void Polling()
    {
        try
        {
            _xcp.SetMta(0x2000006A, 0);
            var valueArray = _xcp.Upload((byte)2);     // daltavex_raw_4
            DaltaVexRawValueFiltered = BitConverter.ToUInt16(valueArray, 0);
            
            _xcp.SetMta(0x20000080, 0);
            valueArray = _xcp.Upload((byte)2);     // daltavex_temp_filtered_4
            TemperatureFiltered = BitConverter.ToUInt16(valueArray, 0);

            _xcp.SetMta(0x200000B4, 0);
            valueArray = _xcp.Upload((byte)4);     // calibrated_daltavex_filtered
            // Four bytes are fetched here, but only the first two are converted.
            CalibratedValue = BitConverter.ToUInt16(valueArray, 0);
		
            _xcp.SetMta(0x200000C8, 0);
            valueArray = _xcp.Upload((byte)1);     // box_available
            BoxAvailable = valueArray[0];

            _xcp.SetMta(0x200000C6, 0);
            valueArray = _xcp.Upload((byte)2);     // fill
            FillLevel = BitConverter.ToUInt16(valueArray, 0);
            
            _xcp.SetMta(0x200000C4, 0);
            valueArray = _xcp.Upload((byte)2);     // resulting_duty_cycle_pump
            DutyCycle = BitConverter.ToUInt16(valueArray, 0);
            
            // Values are stored in the properties as they are read. They reach the signals only
            // after all six reads have succeeded.
            _daltavexRawSignal.AddValue((int)DaltaVexRawValueFiltered);
            _daltavexCalibratedSignal.AddValue((int)CalibratedValue);
            _temperatureSignal.AddValue((int)TemperatureFiltered);
            _boxAvailableSignal.AddValue((int)BoxAvailable);
            _fillLevelSignal.AddValue((int)FillLevel);
            _dutyCycleSignal.AddValue((int)DutyCycle);

            ITriggerSink[] sinks;
            // The sinks are copied under the lock so that Subscribe or Unsubscribe on another
            // thread cannot change the list while it is being iterated.
            lock (_triggerSinks) sinks = _triggerSinks.ToArray();
            foreach (var s in sinks)
            {
                s.Trigger();
            }
            
            DataReceived?.Invoke();
        }
        catch (Exception)
        {
            // A failed read stops this cycle and sends the loop into reconnection, without pushing
            // the partial values.
            _communicationState = DorravelZaldedexCommunicationState.Timeout;
        }
    }

    private void Timeout()
    {
        // The protocol is shut down first. After a one-second pause the port is disposed, and then
        // a fresh Init runs.
        _xcp.Deinit();
        Thread.Sleep(1000);
        _serialPort.Dispose();
        _serialPort = null;
            
        _communicationState = DorravelZaldedexCommunicationState.Init;
    }
    
    
    /// <summary>
    /// Yields the six signals in a fixed order. Before the first connect it yields six nulls.
    /// </summary>
    public IEnumerable<ISignal> GetSignals()
    {
        yield return _daltavexRawSignal;
        yield return _daltavexCalibratedSignal;
        yield return _temperatureSignal;
        yield return _boxAvailableSignal;
        yield return _fillLevelSignal;
        yield return _dutyCycleSignal;
    }

    public string Name { get; private set; }
    public void StartTrigger()
    {
    }

    public void StopTrigger()
    {
    }

    private readonly List<ITriggerSink> _triggerSinks = new List<ITriggerSink>();
    
    public void Subscribe(ITriggerSink triggerSink)
    {
        lock (_triggerSinks) _triggerSinks.Add(triggerSink);
    }

    public void Unsubscribe(ITriggerSink triggerSink)
    {
        lock (_triggerSinks) _triggerSinks.Remove(triggerSink);
    }

    public string TriggerSourceName => Name + ":DataReceived";
    public string Connection => _serialPortName;

    public IEnumerable<string> GetMetadata()
    {
        // Each entry is a key and a value separated by a tab. SensorId 42 gives "00042", and a
        // Slope of 1.5 gives "1.50000".
        return new List<string>
        {
            $"SerialNumber:\t{SensorId:00000}",
            "SoftwareName:\t" + SoftwareIdentification,
            "SoftwareVersion:\t" + Version,
            $"Steps:\t{PulseCount}",
            $"Dac:\t{DacStep}",
            $"Slope:\t{Slope:F5}",
            $"Offset:\t{Offset}",
            $"SelfCalibrated:\t{CorrectionBox}",
            $"SelfCalibrationOffset:\t{CorrectionLevel}",
        };
    }
    
    public void DeInit()
    {
        StopPolling();
        // The null-conditional calls cover an instance that never completed Init, or whose port
        // was already released in Timeout.
        _xcp?.Deinit();
        Thread.Sleep(1000);
        _serialPort?.Dispose();
        _serialPort = null;
    }
}
