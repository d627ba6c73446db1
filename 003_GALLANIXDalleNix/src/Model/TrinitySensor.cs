/*
 * Drives one sensor over an XCP protocol object: Init connects, then reads identity, software,
 * settings and the scan list from fixed addresses with SetMta followed by Upload. It selects an
 * application from the reported name and version, builds one signal list per scan entry, and
 * registers itself with the signal manager. Measurement data arrives either as DAQ packets or from
 * a background polling loop, and after each full scan cycle every subscribed trigger sink fires.
 * FlashConfiguration assembles a padded configuration image with a CRC, programs it and verifies
 * it. Init must run first, because ScanList, Name and the signal lists are only set there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using Caliburn.Micro;

using Gallanix.Framework.Xcp.Common;
using Gallanix.Framework.Xcp.Protocol;
using Gallanix.Logging;
using Gallanix.Measurement.Model;

using GALLANIX.DalleNix.Model.Trinity;
using GALLANIX.DalleNix.ViewModel;

using SignalManagement;

using DuotecConfigurationConverter = GALLANIX.DalleNix.Model.DuotecConfigurationConverter;

namespace GALLANIX.DalleNix.Model
{
  public class TrinitySensor : ITriggerSource, IHaveMeasurementMetadata, IDaltavexSensor, ISignalSource, IActivatable
  {
    private readonly XcpProtocol _xcp;
    private List<IScanSignalList> _scanSignalLists = new List<IScanSignalList>();
    private CommonSignalList2 _commonSignalList;
    private ScanListDescriptor _descriptor;
    /// <summary>
    /// Prescaler for the raw DAQ lists, set through ConfigureDaq. It only takes effect if
    /// ConfigureDaq runs before SetupRawDataMeasurement.
    /// </summary>
    private byte _prescaler = 1;
    /// <summary>
    /// Keeps the polling loops running; StopDaq clears it to end them.
    /// </summary>
    private bool _pollingActive;
    private ushort _eventChannel;
    /// <summary>
    /// Optional extra source whose signals and metadata are appended to this sensor's own.
    /// </summary>
    private ISignalSource _externalSource;

    public TrinitySensor(XcpProtocol xcp)
    {
      this._xcp = xcp;
    }

    public string Connection
    {
      get { return _xcp.TransportChannel; }
    }

    public uint SerialNumber { get; set; }
    public uint ProductionDate { get; set; }

    public string SoftwareName { get; set; }

    public string SoftwareSeries { get; set; }

    public SoftwareVersion SoftwareVersion { get; set; }

    public string SoftwareVersionString
    {
      get { return $"{SoftwareVersion.Major}.{SoftwareVersion.Minor}.{SoftwareVersion.Revision}"; }
    }

    public int MaximumScanListLength { get; set; }
    public DuotecConfiguration Configuration { get; set; }
    public PrbsConfiguration CortecConfiguration { get; set; }

    public string Name { get; set; }

    public ScanList2 ScanList { get; set; }

    /// <summary>
    /// Order matters here. LoadSoftwareInformation supplies the SoftwareName that gets split.
    /// CheckApplication may then replace SoftwareName and SoftwareVersion. LoadScanList and Name
    /// must be set before CreateSignals reads them. If Connect returns false, nothing is loaded or
    /// registered.
    /// </summary>
    public void Init()
    {
      if (_xcp.Connect())
      {
        LoadGeneralInformation();
        LoadSoftwareInformation();

        // Hier auswerten ob die StarterAppl oder GumWrapper geladen sind                
        string[] parts = SoftwareName.Split('_');
        // For example, "App_G0" gives SoftwareSeries "G0", which later selects the 8 argument in
        // FlashConfiguration. A name without '_' gives an empty series.
        if (parts.Length > 1)
        {
          SoftwareSeries = parts[1].Trim();
        }
        else
        {
          SoftwareSeries = "";
        }

        CheckApplication();

        LoadDaltavexSettings();
        LoadCallavikSettings();
        LoadCortecSettings();
        LoadScanList();
        Name = $"Sensor{SerialNumber:0000}";
        CreateSignals();

        // Registration comes last so the manager can already query GetSignals.
        IoC.Get<ISignalManager>().RegisterSignalSource(this);
        IoC.Get<ISignalManager>().RegisterTriggerSource(this);
      }
    }

    public ITrinityApplication Application { get; set; }

    /// <summary>
    /// Reads a 16-byte application name, then a 4-byte version from the bytes that follow. This
    /// relies on XCP Upload advancing the MTA. Byte 0 is Major, byte 1 is Minor, and bytes 2–3 are
    /// Revision in the protocol's byte order.
    /// </summary>
    private void CheckApplication()
    {

      _xcp.SetMta(0x0F0, 0xff);
      byte[] data = _xcp.Upload(16);

      // TrimEnd strips the NUL padding of names shorter than 16 bytes.
      string name = Encoding.ASCII.GetString(data.Take(16).ToArray()).TrimEnd('\0');

      // Folgender Schritt für Abwärtskompatibilität zu Firmware die ApplicationName nicht sentet.
      if (name == "")
      {
        name = "Standard Sensor";
      }

      data = _xcp.Upload(4);

      SoftwareVersion version = new SoftwareVersion
      {
        Major = data[0],
        Minor = data[1],
        Revision = _xcp.BitConverter.ToUInt16(data.Skip(2).Take(2).ToArray(), 0)
      };

      // aus Name und Version erzeugen wir die Application!
      Application = ApplicationFactory.Create(_xcp, name, version);

      // If the factory returns null, SoftwareName and SoftwareVersion keep the values read by
      // LoadSoftwareInformation, and no application is initialised.
      if (Application != null)
      {
        SoftwareName = Application.Name;
        SoftwareVersion = version;

        // Applications that compute keys unlock the device with a seed/key exchange before their
        // own Init runs.
        if (Application is ISeedAndKeyCalculator)
        {
          uint seed = _xcp.GetSeed();
          uint key = (Application as ISeedAndKeyCalculator).Calculate(seed);
          _xcp.SendKey(key);
        }

        Application.Init();
      }
    }

    public void Deinit()
    {
      _xcp.Deinit();

      IoC.Get<ISignalManager>().UnregisterSignalSource(this);
      IoC.Get<ISignalManager>().UnregisterTriggerSource(this);
    }

    public ScanListDescriptor ScanListDescriptor
    {
      get { return _descriptor; }
    }

    /// <summary>
    /// Walks MaximumScanListLength entries and adds one list per Daltavex, Callavik or Cortec
    /// entry; other types add nothing. SmallDaqPacketReceived indexes _scanSignalLists by DAQ
    /// number, so that index matches the entry index only while every earlier entry has one of
    /// these three types. Callers clear _scanSignalLists before calling again, and the common list
    /// is replaced each time.
    /// </summary>
    private void CreateSignals()
    {
      for (int i = 0; i < MaximumScanListLength; i++)
      {
        if (ScanList.Entries[i].MeasurementType == MeasurementType.Daltavex)
        {
          _scanSignalLists.Add(new ScanSignalList2(i, Name));
        }
        if (ScanList.Entries[i].MeasurementType == MeasurementType.Callavik)
        {
          _scanSignalLists.Add(new ScanSignalListCallavik(i, Name));
        }
        if (ScanList.Entries[i].MeasurementType == MeasurementType.Cortec)
        {
          _scanSignalLists.Add(new CortecScan(i, Name));
        }
      }
      _commonSignalList = new CommonSignalList2(Name);

      foreach (IScanSignalList scanSignalList in _scanSignalLists)
      {
        scanSignalList.CreateSignals();
      }

      _commonSignalList.CreateSignals();
    }

    private void LoadSoftwareInformation()
    {
      _xcp.SetMta(0x0000, 0xff);
      byte[] data = _xcp.Upload(16);

      SoftwareName = Encoding.ASCII.GetString(data.Take(16).ToArray()).TrimEnd('\0');

      data = _xcp.Upload(4);

      SoftwareVersion = new SoftwareVersion
      {
        Major = data[0],
        Minor = data[1],
        Revision = _xcp.BitConverter.ToUInt16(data.Skip(2).Take(2).ToArray(), 0)
      };
    }

    public void Activate() { _xcp.UserCommand(0xC0); }
    public void Deactivate() { _xcp.UserCommand(0xC1); }

    /// <summary>
    /// Bytes 0–3 are the serial number and bytes 4–7 the production date, decoded with the
    /// protocol's BitConverter so the sensor's byte order is respected.
    /// </summary>
    private void LoadGeneralInformation()
    {
      _xcp.SetMta(0xD1, 0xff);
      byte[] data = _xcp.Upload(8);

      SerialNumber = _xcp.BitConverter.ToUInt32(data.Take(4).ToArray(), 0);
      ProductionDate = _xcp.BitConverter.ToUInt32(data.Skip(4).Take(4).ToArray(), 0);
    }

    private void LoadDaltavexSettings()
    {
      _xcp.SetMta(0xD2, 0xff);
      byte[] data = _xcp.Upload(20);

      Configuration = GALLANIX.DalleNix.Model.DuotecConfigurationConverter.FromByteArray(data.ToArray(), _xcp.BitConverter);
    }

    private void LoadCallavikSettings()
    {
      _xcp.SetMta(0xD3, 0xff);
      _xcp.Upload(32);
    }

    private void LoadCortecSettings()
    {
      _xcp.SetMta(0xD4, 0xff);
      byte[] data = _xcp.Upload(32);

      CortecConfiguration = PrbsConfiguration.FromByteArray(data, _xcp.BitConverter);
    }

    /// <summary>
    /// The 4-byte descriptor at 0x01 gives the block size and maximum length. That many bytes are
    /// then read from 0x06 and parsed into ScanList.
    /// </summary>
    private void LoadScanList()
    {
      _xcp.SetMta(0x01, 0xff);
      byte[] data = _xcp.Upload(4);
      _descriptor = new ScanListDescriptor(data);

      _xcp.SetMta(0x06, 0xff);
      byte[] rowData = _xcp.UploadBlock(_descriptor.SizeInBytes);

      ScanListParser parser = new ScanListParser();
      ScanList = parser.Parse(rowData);

      MaximumScanListLength = _descriptor.MaximumLength;
      ScanList.MaximumLength = (uint)_descriptor.MaximumLength;
    }

    /// <summary>
    /// First sets all 32 DAQ lists to event 0 and prescaler 0, then configures the raw lists.
    /// Without DAQ support nothing is set up, and StartDaq falls back to polling.
    /// </summary>
    public void SetupRawDataMeasurement()
    {
      if (_xcp.DaqSupported)
      {
        for (int i = 0; i < 32; i++)
        {
          _xcp.SetDaqListMode(DaqListMode.DaqP, (ushort)i, 0, 0, 0);
        }

        SetupRawDataMeasurementDaq();
      }
    }

    public void SetupUserMeasurement()
    {
      if (_xcp.DaqSupported)
      {
        for (int i = 0; i < 32; i++)
        {
          _xcp.SetDaqListMode(DaqListMode.DaqP, (ushort)i, 0, 0, 0);
        }
        Application?.SetupDaqMeasurement();
      }
    }

    private void SetupRawDataMeasurementPolling()
    {
      _pollingActive = true;
      Task.Factory.StartNew(PollingTask);
    }

    private void SetupUserDataMeasurementPolling()
    {
      _pollingActive = true;
      Task.Factory.StartNew(UserPollingTask);
    }

    /// <summary>
    /// Emulates DAQ by reading the same memory the DAQ lists would sample. It reads 6 bytes at 0xBF
    /// and hands them in as DAQ 31, then reads one 8-byte record per scan entry from 0xA0 onward,
    /// so SmallDaqPacketReceived decodes polled and pushed data the same way. The 200 ms sleep
    /// limits a cycle to about five per second plus transfer time.
    /// </summary>
    private void PollingTask()
    {
      while (_pollingActive)
      {
        // Common List
        _xcp.SetMta(0x0BF, 0xff);
        byte[] data = _xcp.Upload(6);
        SmallDaqPacketReceived(31, 0, data);

        _xcp.SetMta(0x0A0, 0xff);
        for (int i = 0; i < ScanList.Length; i++)
        {
          data = _xcp.Upload(8);
          SmallDaqPacketReceived((byte)i, 0, data);
        }

        Thread.Sleep(200);
      }
    }

    /// <summary>
    /// Has no sleep, so the loop runs as fast as Application.Poll returns, firing every sink once
    /// per pass.
    /// </summary>
    private void UserPollingTask()
    {
      while (_pollingActive)
      {
        Application?.Poll();

        foreach (ITriggerSink triggerSink in GetTriggerSinks())
        {
          triggerSink.Trigger();
        }
      }
    }

    /// <summary>
    /// DAQ list i uses event 0xA0+i and one 8-byte entry at address 0xA0+i; for example, list 2
    /// gets event 0xA2 and address 0xA2. List 31 samples the 6-byte common block at 0xBF on event
    /// 0xC0, matching the layout SmallDaqPacketReceived expects for DAQ 31.
    /// </summary>
    private void SetupRawDataMeasurementDaq()
    {
      Logger.Debug("Enter - SetupRawDataMeasurement - {0}", Name);

      for (int i = 0; i < ScanList.Length; i++)
      {
        _xcp.SetDaqListMode(DaqListMode.DaqP, (ushort)i, (ushort)(0xA0 + i), _prescaler, 0);
        _xcp.SetDaqPointer((ushort)i, 0, 0);
        _xcp.WriteDaq(0, 8, 0xff, (uint)(0xA0 + i));
      }

      if (_commonSignalList != null)
      {
        _xcp.SetDaqListMode(DaqListMode.DaqP, 31, 0x0C0, _prescaler, 0);
        _xcp.SetDaqPointer(31, 0, 0);
        _xcp.WriteDaq(0, 6, 0xff, 0x0BF);
      }

      Logger.Debug("Leave - SetupRawDataMeasurement - {0}", Name);
    }

    public bool DaqRunning { get; private set; }

    /// <summary>
    /// Both values are truncated by the casts: a prescaler of 300 becomes 44.
    /// </summary>
    public void ConfigureDaq(int prescaler, int eventChannel)
    {
      _prescaler = (byte)prescaler;
      _eventChannel = (ushort)eventChannel;
    }

    /// <summary>
    /// The callback is installed before StartStopSynch so the first packets are not missed.
    /// DaqRunning becomes true in the polling case as well.
    /// </summary>
    public void StartDaq()
    {
      if (_xcp.DaqSupported)
      {
        _xcp.DaqPacketReceived = SmallDaqPacketReceived;
        _xcp.StartStopSynch(DaqStartStopMode.StartSelected);
      }
      else
      {
        SetupRawDataMeasurementPolling();
      }

      DaqRunning = true;
    }

    public void StartUserDaq()
    {
      if (_xcp.DaqSupported)
      {
        _xcp.DaqPacketReceived = UserDaqPacketReceived;
        _xcp.StartStopSynch(DaqStartStopMode.StartSelected);
      }
      else
      {
        SetupUserDataMeasurementPolling();
      }

      DaqRunning = true;
    }

    /// <summary>
    /// Passes each whole packet to the application and fires every sink once per packet, unlike the
    /// raw path, which fires once per scan cycle.
    /// </summary>
    private void UserDaqPacketReceived(byte arg1, byte arg2, byte[] message)
    {
      Application?.ProcessMeasurementData(message);

      foreach (ITriggerSink triggerSink in GetTriggerSinks())
      {
        triggerSink.Trigger();
      }
    }

    /// <summary>
    /// Only one of the two stop paths runs, matching whichever start path was taken.
    /// </summary>
    public void StopDaq()
    {
      if (_xcp.DaqSupported)
      {
        _xcp.StartStopSynch(DaqStartStopMode.StopAll);
        _xcp.DaqPacketReceived = null;
      }
      else
      {
        _pollingActive = false;
      }

      DaqRunning = false;
    }

    /// <summary>
    /// DAQ 31 carries temperature, K1 and K3 as 16-bit words. Other packets start with a type byte
    /// (0 Daltavex, 1 Callavik, 2 Cortec), and any exception is logged and that packet dropped.
    /// </summary>
    private void SmallDaqPacketReceived(byte daq, byte odt, byte[] data)
    {
      try
      {
        if (daq == 31)
        {
          short temp = _xcp.BitConverter.ToInt16(data.Skip(0).Take(2).ToArray(), 0);           // 10mK/LSB
          ushort k1 = _xcp.BitConverter.ToUInt16(data.Skip(2).Take(2).ToArray(), 0);            // 0.4pF/LSB
          ushort k3 = _xcp.BitConverter.ToUInt16(data.Skip(4).Take(2).ToArray(), 0);            // 0.4pF/LSB

          if (_commonSignalList != null)
          {
            _commonSignalList.T.AddValue(temp);
            _commonSignalList.K1.AddValue(k1);
            _commonSignalList.K3.AddValue(k3);
          }
        }
        else
        {
          // Byte 1 is not used by the Daltavex and Cortec layouts; the Callavik layout reads it as
          // the channel.
          byte measurementType = data[0];
          if (measurementType == 0)
          {
            // Daltavex
            ScanSignalList2 signalList = _scanSignalLists[daq] as ScanSignalList2;
            // Layout: bytes 2–3 hold the signed DAC, bytes 4–5 the steps, bytes 6–7 the ADC.
            short dac = _xcp.BitConverter.ToInt16(data.Skip(2).Take(2).ToArray(), 0);              // LSB /DCAP-E
            ushort steps = _xcp.BitConverter.ToUInt16(data.Skip(4).Take(2).ToArray(), 0);          // step/LSB
            ushort adc = _xcp.BitConverter.ToUInt16(data.Skip(6).Take(2).ToArray(), 0);            // LSB
            signalList.Steps.AddValue(steps);
            signalList.Dac.AddValue(dac);
            signalList.Adc.AddValue(adc);
          }
          else if (measurementType == 1)
          {
            // Callavik
            ScanSignalListCallavik signalList = _scanSignalLists[daq] as ScanSignalListCallavik;

            // Layout: byte 1 holds the channel, bytes 2–3 the time, bytes 4–7 the count.
            ushort channel = data[1];
            ushort time = _xcp.BitConverter.ToUInt16(data.Skip(2).Take(2).ToArray(), 0);

            byte[] cnt = data.Skip(4).Take(4).ToArray();
            uint count = _xcp.BitConverter.ToUInt32(cnt, 0);

            signalList.Channel.AddValue(channel);
            signalList.Count.AddValue(count);
            signalList.Time.AddValue(time);
          }
          else if (measurementType == 2)
          {
            // Cortec
            CortecScan signalList = _scanSignalLists[daq] as CortecScan;

            // Layout: bytes 2–3 hold the signed transmission, bytes 4–5 positive, bytes 6–7
            // negative.
            int transmission = _xcp.BitConverter.ToInt16(data.Skip(2).Take(2).ToArray(), 0);

            int positive = _xcp.BitConverter.ToUInt16(data.Skip(4).Take(2).ToArray(), 0);

            int negative = _xcp.BitConverter.ToUInt16(data.Skip(6).Take(2).ToArray(), 0);

            signalList.Transmission.AddValue(transmission);
            signalList.Positive.AddValue(positive);
            signalList.Negative.AddValue(negative);
          }

          // Sinks fire only after the last scan entry, so they see a complete cycle; DAQ 31 never
          // fires them.
          if (daq == ScanList.Length - 1)
          {
            foreach (ITriggerSink triggerSink in GetTriggerSinks())
            {
              triggerSink.Trigger();
            }
          }
        }
      }
      catch (Exception e)
      {
        Logger.Error(e.Message);
      }
    }

    public void DownloadGeneralInfo()
    {
      this.FlashConfiguration();
    }

    /// <summary>
    /// Writes the scan list at 0x06 and rebuilds the signal lists. The descriptor and
    /// MaximumScanListLength are not reread.
    /// </summary>
    public void DownloadScanList()
    {
      _xcp.SetMta(0x06, 0xff);

      ScanListBuilder builder = new ScanListBuilder();
      byte[] rowData = builder.Build(ScanList);

      _xcp.DownloadBlock(rowData);

      _scanSignalLists.Clear();

      CreateSignals();
    }

    public void FlashDaltavexScanList()
    {
      this.FlashConfiguration();
      _scanSignalLists.Clear();

      CreateSignals();
    }

    /// <summary>
    /// Builds a 1024-byte image. It starts with five 32-byte slots: identity (serial, date, 24
    /// zeros), Duotec, Callavik (zeros), Cortec, and 32 × 0xFF. Then come the scan list padded to
    /// 448 bytes and the user config padded to 400 bytes with 0xAA, for 1008 bytes in total. The
    /// CRC covers these 1008 bytes; 12 × 0xFF and the 4 CRC bytes follow. A Duotec or Cortec block
    /// over 32 bytes makes the array size negative, which throws. A longer scan list or user config
    /// gets no padding and shifts the data after it.
    /// </summary>
    private void FlashConfiguration()
    {
      List<byte> data = new List<byte>();

      data.AddRange(this._xcp.BitConverter.GetBytes(SerialNumber));
      data.AddRange(_xcp.BitConverter.GetBytes(ProductionDate));
      data.AddRange(new byte[24]);

      byte[] duotecConfig = DuotecConfigurationConverter.ToByteArray(_xcp.BitConverter, Configuration);
      data.AddRange(duotecConfig);
      data.AddRange(new byte[32 - duotecConfig.Length]);

      byte[] callavikConfig = new byte[4];
      data.AddRange(callavikConfig);
      data.AddRange(new byte[32 - callavikConfig.Length]);

      byte[] cortecConfig = PrbsConfiguration.ToByteArray(this._xcp.BitConverter, this.CortecConfiguration);
      data.AddRange(cortecConfig);
      data.AddRange(new byte[32 - cortecConfig.Length]);

      for (int i = 0; i < 32; i++)
      {
        data.Add(0xff);
      }

      ScanListBuilder builder = new ScanListBuilder();
      byte[] rowData = builder.Build(ScanList);
      data.AddRange(rowData);

      for (int i = 0; i < 448 - rowData.Length; i++)
      {
        data.Add(0xff);
      }

      if (Application?.UserConfiguration != null)
      {
        byte[] userConfig = Application.UserConfiguration.GetConfiguration();

        data.AddRange(userConfig);

        for (int i = 0; i < 400 - userConfig.Length; i++)
        {
          data.Add(0xaa);
        }
      }
      else
      {
        for (int i = 0; i < 400; i++)
        {
          data.Add(0xaa);
        }
      }

      Stm32CrcCalculator crcCalculator = new Stm32CrcCalculator();
      uint crc = crcCalculator.Calculate(data.ToArray());

      for (int i = 0; i < 12; i++)
      {
        data.Add(0xff);
      }

      data.AddRange(this._xcp.BitConverter.GetBytes(crc));

      this._xcp.SetMta(0xd0, 0xff);

      // Waits one second after ProgramStart before clearing. The G0 series is programmed with 8
      // instead of 4.
      _xcp.ProgramStart();
      Thread.Sleep(1000);
      _xcp.ProgramClear(0);

      if (SoftwareSeries == "G0")
      {
        _xcp.Program(data.ToList(), 8, 0);
      }
      else
      {
        _xcp.Program(data.ToList(), 4, 0);
      }
      _xcp.ProgramReset();

      // A CRC mismatch is only logged and is not reported to the caller.
      if (!this.ConfigurationCrcCheck(crc))
      {
        Logger.Warning("CRC Check after download failed!");
      }
      else
      {
        Logger.Info("CRC Check OK");
      }
    }

    /// <summary>
    /// Asks the device for a checksum over the same 1008 bytes from 0xD0 and compares it with the
    /// CRC computed locally.
    /// </summary>
    private bool ConfigurationCrcCheck(uint expectedCrc)
    {
      this._xcp.SetMta(0xd0, 0xff);
      uint crc = this._xcp.BuildChecksum(1008U);

      return crc == expectedCrc;
    }

    /// <summary>
    /// Returns only the first ScanList.Length lists, even if CreateSignals built more.
    /// </summary>
    public IEnumerable<IScanSignalList> GetSignalLists()
    {
      List<IScanSignalList> signalLists = new List<IScanSignalList>();

      for (int i = 0; i < ScanList.Length; i++)
      {
        signalLists.Add(_scanSignalLists[i]);
      }

      return signalLists;
    }

    public CommonSignalList2 CommonSignalList { get { return _commonSignalList; } }

    /// <summary>
    /// Order: scan signals, then common, then external, then application signals.
    /// </summary>
    public IEnumerable<ISignal> GetSignals()
    {
      List<ISignal> signals = new List<ISignal>();
      for (int i = 0; i < ScanList.Length; i++)
      {
        signals.AddRange(_scanSignalLists[i].GetSignals());
      }

      if (_commonSignalList != null)
      {
        signals.AddRange(_commonSignalList.GetSignals());
      }

      if (_externalSource != null)
      {
        signals.AddRange(_externalSource.GetSignals());
      }

      var signalSource = Application as ISignalSource;

      if (signalSource != null)
      {
        signals.AddRange(signalSource.GetSignals());
      }

      return signals;
    }

    /// <summary>
    /// Empty, because sinks fire from the data path whenever measurement runs.
    /// </summary>
    public void StartTrigger()
    {
    }

    public void StopTrigger()
    {
    }

    /// <summary>
    /// Locked because subscriptions can change while the polling task or DAQ callbacks are firing.
    /// GetTriggerSinks hands out a copy, so iteration never sees a list being changed.
    /// </summary>
    private readonly List<ITriggerSink> _triggerSinks = new List<ITriggerSink>();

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
      lock (_triggerSinks) return _triggerSinks.ToArray();
    }

    public string TriggerSourceName
    {
      get { return Name + ":DataReceived"; }
    }

    public IEnumerable<string> GetMetadata()
    {
      var metadataGenerator = new LoggingMetadataGenerator();

      var generate = metadataGenerator.Generate();

      if (_externalSource is IHaveMeasurementMetadata)
      {
        generate.AddRange(((IHaveMeasurementMetadata)_externalSource).GetMetadata());
      }

      return generate;
    }

    public void AttachExternalSignalSource(ISignalSource externalSource)
    {
      this._externalSource = externalSource;
    }

    public void UserCommand(byte id)
    {
      this._xcp.UserCommand(id);
    }

    /// <summary>
    /// Reads count bytes from any address with a block upload.
    /// </summary>
    public byte[] Upload(byte id, int count)
    {
      _xcp.SetMta(id, 0xff);
      return _xcp.UploadBlock(count);
    }

    /// <summary>
    /// Writes only the Cortec configuration at address 4, without rebuilding the flashed image or
    /// its CRC.
    /// </summary>
    public void DownloadCortec()
    {
      byte[] configData = PrbsConfiguration.ToByteArray(_xcp.BitConverter, this.CortecConfiguration);
      _xcp.SetMta(0x00000004, 0xFF);
      _xcp.Download(configData);
    }

    private static Gallanix.Logging.ILogger Logger = Gallanix.Logging.Logger<TrinitySensor>.Create();
  }
}
