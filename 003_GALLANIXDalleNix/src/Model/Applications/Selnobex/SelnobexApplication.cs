/*
 * Connects to a sensor over XCP, reads its identity and scan list, sets up DAQ lists on the
 * device, decodes incoming DAQ packets into signals, and can also program configuration data back
 * to it. Init runs first: it loads the scan list, serial and software data, then writes DAQ lists
 * 0 to 3 for the raw mode and list 4 for the app mode. StartMeasurement or StartAppMeasurement
 * then rebuilds Signals and the matching display collection and sets which decoder receives
 * packets. Each decoder writes values into Signals by name, raises the matching callbacks and
 * fires every subscribed trigger sink. Trigger sinks are kept in a locked list, and raw packets
 * are decoded one after another on a task chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Collections.Concurrent;
using System.IO;
using Gallanix.Logging;

using Caliburn.Micro;

using GALLANIX.DalleNix.Model.Trinity;

using Gallanix.Framework.Xcp.Protocol;

using SignalManagement;

using Gallanix.Measurement.Model;

namespace GALLANIX.DalleNix.Model.Applications.Selnobex
{
    public class SelnobexApplication : ITrinityApplication, ISignalSource, ITriggerSource, IHaveMeasurementMetadata, ISeedAndKeyCalculator
    {
        /// <summary>
        /// One logger shared by all instances, used only for errors raised while decoding raw DAQ
        /// packets.
        /// </summary>
        private static Gallanix.Logging.ILogger Logger = Gallanix.Logging.Logger<SelnobexApplication>.Create();

        /// <summary>
        /// Filled by LoadScanList during Init; the DAQ sizes, the raw signal count and the
        /// RawSignals layout all depend on its Length.
        /// </summary>
        public ScanList2 ScanList { get; set; }

        private readonly XcpProtocol _xcp;

        public ITrinityUserConfiguration UserConfiguration { get; }

        public ITrinityUserConfiguration ExtendedParameter
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public BindableCollection<RawData> RawSignals { get; set; }

        public BindableCollection<AppData> AppSignals { get; set; }

        public RawData Temperature { get; set; }

        public AppData AppTemperature { get; set; }

        public Action<BindableCollection<RawData>> RawDataReceived { get; set; }
        public Action<RawData> TemperatureReceived { get; set; }
        public Action<BindableCollection<AppData>> AppDataReceived { get; set; }
        public Action<AppData> AppTemperatureReceived { get; set; }

        // Empty, not null, until CreateSignals: the application is registered from its
        // constructor, and a null list broke SignalManager.Signals for every source.
        public List<ISignal> Signals { get; set; } = new List<ISignal>();

        public string Name { get; set; }

        public uint SerialNumber { get; set; }
        public uint ProductionDate { get; set; }
        public string SoftwareName { get; set; }
        public SoftwareVersion SoftwareVersion { get; set; }


        /// <summary>
        /// Guarded by locking the list itself; readers take a snapshot through GetTriggerSinks.
        /// </summary>
        private readonly List<ITriggerSink> _triggerSinks = new List<ITriggerSink>();

        public string TriggerSourceName
        {
            // The serial number is padded to four digits, so serial 42 gives
            // "Sensor0042:DataReceived".
            get { return $"Sensor{SerialNumber:0000}:DataReceived"; }
        }


        /// <summary>
        /// Chooses which signal set CreateSignals builds: the fixed named app layout when true, the
        /// per-scan-entry raw layout when false.
        /// </summary>
        private bool _isMeasureApp = false;

        private readonly object _daqQueueLock = new object();
        /// <summary>
        /// Starts as a completed task so the first packet's continuation can run at once; each
        /// packet is chained onto the previous one under _daqQueueLock, which keeps packets in
        /// arrival order.
        /// </summary>
        private Task _daqQueue = Task.FromResult(true);

        public SelnobexApplication(XcpProtocol xcp, string name, SoftwareVersion version)
        {
            _xcp = xcp;
            Name = name;
            SoftwareVersion= version;

            UserConfiguration = new SelnobexConfiguration();

            // Registers while still in the constructor, before Init has loaded any data, so the
            // signal manager may read Signals while it is still empty.
            IoC.Get<ISignalManager>().RegisterSignalSource(this);
            IoC.Get<ISignalManager>().RegisterTriggerSource(this);
        }

        public IEnumerable<ISignal> GetSignals()
        {
            return Signals;
        }

        public void Init()
        {
            // The scan list must be loaded first, because SetupRawDataMeasurementDaq sizes its DAQ
            // entries from ScanList.Length.
            LoadScanList();
            LoadGeneralInformation();
            LoadSoftwareInformation();
            SetupRawDataMeasurementDaq();

            SetupDaqMeasurement();
        }

        public void Deinit()
        {
            IoC.Get<ISignalManager>().UnregisterSignalSource(this);
            IoC.Get<ISignalManager>().UnregisterTriggerSource(this);
        }

        private void SetupRawDataMeasurementDaq()
        {
            // Lists 0, 1 and 2 each get one entry of 8 bytes per scan entry, one list per virtual
            // button; the other arguments are passed to the device unchanged. With 4 scan entries
            // each entry is 32 bytes, and the byte cast keeps the size exact only up to 31 entries
            // (248 bytes).
            _xcp.SetDaqListMode(DaqListMode.Pid, 0, 160, 1, 0);
            _xcp.SetDaqPointer(0, 0, 1);
            _xcp.WriteDaq(0, (byte)(8 * ScanList.Length), 0xFF, 160);

            _xcp.SetDaqListMode(DaqListMode.Pid, 1, 96, 1, 0);
            _xcp.SetDaqPointer(1, 0, 1);
            _xcp.WriteDaq(0, (byte)(8 * ScanList.Length), 0xFF, 96);

            _xcp.SetDaqListMode(DaqListMode.Pid, 2, 128, 1, 0);
            _xcp.SetDaqPointer(2, 0, 1);
            _xcp.WriteDaq(0, (byte)(8 * ScanList.Length), 0xFF, 128);

            // List 3 carries a single 6-byte entry; the decoder reads only its first two bytes as
            // the temperature.
            _xcp.SetDaqListMode(DaqListMode.Pid, 3, 192, 1, 0);
            _xcp.SetDaqPointer(3, 0, 0);
            _xcp.WriteDaq(0, 6, 0xFF, 191);
        }

        public void SetupDaqMeasurement()
        {
            // List 4 carries one 36-byte entry, the layout that ProcessMeasurementData reads by
            // fixed offsets.
            _xcp.SetDaqListMode(DaqListMode.Pid, 4, 241, 1, 0);
            _xcp.SetDaqPointer(4, 0, 1);
            _xcp.WriteDaq(0, 36, 0xFF, 241);
        }

        /// <summary>
        /// Raw-mode packet handler. Lists 0 to 2 hold one 8-byte block per scan entry, and list 3
        /// holds the temperature; any other list number is ignored.
        /// </summary>
        private void SmallDaqMultiPacketReceived(byte daq, byte odt, byte[] data)
        {
            // Decoding runs on the thread pool after the previous packet's work, so RawSignals and
            // Signals are updated by one packet at a time and never out of order. An exception is
            // caught inside the continuation, which lets the chain carry on with the next packet.
            lock (_daqQueueLock) _daqQueue = _daqQueue.ContinueWith(_ =>
            {
                try
                {
                    if (daq < 3)
                    {
                        for (int i = 0; i < ScanList.Length; i++)
                        {
                            // Each scan entry uses 8 bytes: Steps at offset 4 and ADC at offset 6.
                            // For daq 1, entry 2 with 4 entries, j is 16, so Steps comes from
                            // bytes 20-21 and ADC from bytes 22-23.
                            int j = i*8;
                            var Steps = _xcp.BitConverter.ToUInt16(data.Skip(j + 4).Take(2).ToArray(), 0);
                            var ADC = _xcp.BitConverter.ToUInt16(data.Skip(j + 6).Take(2).ToArray(), 0);

                            // The flat index is daq times Length plus the entry number, the same
                            // order CreateRawSignals uses; in the example above it lands at slot
                            // 6.
                            RawSignals[i + ((int)daq * (int)ScanList.Length)] = new RawData
                            {
                                ButtonNumber = daq,
                                Name = BuildInfo(ScanList.Entries[i]),
                                ADC = ADC,
                                Steps = Steps,
                                Index = i + ((int)daq * (int)ScanList.Length)
                            };

                            // Matches the names built by CreateSignals in raw mode, such as
                            // Adc_1_2.
                            Signals
                                .Where(p => p.Name == $"Adc_{daq}_{i}")
                                .FirstOrDefault()
                                .AddValue(ADC);

                            Signals
                                .Where(p => p.Name == $"Steps_{daq}_{i}")
                                .FirstOrDefault()
                                .AddValue(Steps);
                        }
                        RawDataReceived?.Invoke(RawSignals);
                    }
                    else if (daq == 3)
                    {
                        // A signed value in tenths of a degree: a raw 253 becomes 25.3 for the
                        // Temperature callback, while the signal keeps the unscaled 253.
                        var Temperatur = _xcp.BitConverter.ToInt16(data.Skip(0).Take(2).ToArray(), 0);
                        Temperature = new RawData
                        {
                            Temperature = (double)Temperatur /10.0
                        };
                        TemperatureReceived?.Invoke(Temperature);
                        Signals
                            .Where(p => p.Name == "Temperature")
                            .FirstOrDefault()
                            .AddValue(Temperatur);

                        // Sinks fire once per temperature packet, not once per button packet, so
                        // each trigger comes after a complete set of raw lists.
                        foreach (var sink in GetTriggerSinks())
                        {
                            sink.Trigger();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message);
                    Console.WriteLine(ex.Message);
                }
            }, TaskScheduler.Default);
        }

       /// <summary>
       /// "C_N_LZV_Center:unsigned:16",
       /// "C_F_LZV_Center:unsigned:16",
       /// "C_N_LZV_Left:unsigned:16",
       /// "C_F_LZV_Left:unsigned:16",
       /// "C_N_LZV_Right:unsigned:16",
       /// "C_F_LZV_Right:unsigned:16",
       /// "C_LZV_Sum_Center_filter:unsigned:16",
       /// "C_LZV_Sum_Left_filter:unsigned:16",
       /// "C_LZV_Sum_Right_filter:unsigned:16",
       /// "derivativeCenter:signed:16",
       /// "derivativeLeft:signed:16",
       /// "derivativeRight:signed:16",
       /// "signalCenter:signed:16",
       /// "signalLeft:signed:16",
       /// "signalRight:signed:16",
       /// "ButtonCenter:unsigned:8",
       /// "ButtonLeft:unsigned:8",
       /// "ButtonRight:unsigned:8",
       /// "Temperatur:unsigned:16",
       /// </summary>
        public void ProcessDAQData(byte daq, byte odt, byte[] data)
        {
            // Every packet is written to the console as hex, whichever list it came from.
            Console.WriteLine($"daq: {daq}, odt: {odt}, data[{data.Length}]: {BitConverter.ToString(data)}");

            // Only list 4 is decoded in app mode; packets from any other list are printed and then
            // dropped.
            if (daq == 4)
            {
                ProcessMeasurementData(data);
            }
        }

        /// <summary>
        /// Reads the 36-byte list 4 packet at fixed offsets, matching the layout in the summary
        /// above: fifteen 16-bit fields at bytes 0-29, three button bytes at 30-32, and temperature
        /// at 34-35; byte 33 is not read. Integer byte order comes from _xcp.BitConverter.
        /// </summary>
        public void ProcessMeasurementData(byte[] data)
        {

            var signal = Signals.Where(p => p.Name == "C_N_LZV_Center").FirstOrDefault();
            signal.AddValue(_xcp.BitConverter.ToUInt16(data.Skip(0).Take(2).ToArray(), 0));

            signal = Signals.Where(p => p.Name == "C_F_LZV_Center").FirstOrDefault();
            signal.AddValue(_xcp.BitConverter.ToUInt16(data.Skip(2).Take(2).ToArray(), 0));

            signal = Signals.Where(p => p.Name == "C_N_LZV_Left").FirstOrDefault();
            signal.AddValue(_xcp.BitConverter.ToUInt16(data.Skip(4).Take(2).ToArray(), 0));

            signal = Signals.Where(p => p.Name == "C_F_LZV_Left").FirstOrDefault();
            signal.AddValue(_xcp.BitConverter.ToUInt16(data.Skip(6).Take(2).ToArray(), 0));

            signal = Signals.Where(p => p.Name == "C_N_LZV_Right").FirstOrDefault();
            signal.AddValue(_xcp.BitConverter.ToUInt16(data.Skip(8).Take(2).ToArray(), 0));

            signal = Signals.Where(p => p.Name == "C_F_LZV_Right").FirstOrDefault();
            signal.AddValue(_xcp.BitConverter.ToUInt16(data.Skip(10).Take(2).ToArray(), 0));

            signal = Signals.Where(p => p.Name == "C_LZV_Sum_Center_filter").FirstOrDefault();
            signal.AddValue(_xcp.BitConverter.ToUInt16(data.Skip(12).Take(2).ToArray(), 0));

            signal = Signals.Where(p => p.Name == "C_LZV_Sum_Left_filter").FirstOrDefault();
            signal.AddValue(_xcp.BitConverter.ToUInt16(data.Skip(14).Take(2).ToArray(), 0));

            signal = Signals.Where(p => p.Name == "C_LZV_Sum_Right_filter").FirstOrDefault();
            signal.AddValue(_xcp.BitConverter.ToUInt16(data.Skip(16).Take(2).ToArray(), 0));

            signal = Signals.Where(p => p.Name == "derivativeCenter").FirstOrDefault();
            signal.AddValue(_xcp.BitConverter.ToInt16(data.Skip(18).Take(2).ToArray(), 0));

            signal = Signals.Where(p => p.Name == "derivativeLeft").FirstOrDefault();
            signal.AddValue(_xcp.BitConverter.ToInt16(data.Skip(20).Take(2).ToArray(), 0));

            signal = Signals.Where(p => p.Name == "derivativeRight").FirstOrDefault();
            signal.AddValue(_xcp.BitConverter.ToInt16(data.Skip(22).Take(2).ToArray(), 0));

            signal = Signals.Where(p => p.Name == "signalCenter").FirstOrDefault();
            signal.AddValue(_xcp.BitConverter.ToInt16(data.Skip(24).Take(2).ToArray(), 0));

            signal = Signals.Where(p => p.Name == "signalLeft").FirstOrDefault();
            signal.AddValue(_xcp.BitConverter.ToInt16(data.Skip(26).Take(2).ToArray(), 0));

            signal = Signals.Where(p => p.Name == "signalRight").FirstOrDefault();
            signal.AddValue(_xcp.BitConverter.ToInt16(data.Skip(28).Take(2).ToArray(), 0));

            signal = Signals.Where(p => p.Name == "ButtonCenter").FirstOrDefault();
            signal.AddValue(data.Skip(30).Take(1).ToArray()[0]);

            signal = Signals.Where(p => p.Name == "ButtonLeft").FirstOrDefault();
            signal.AddValue(data.Skip(31).Take(1).ToArray()[0]);

            signal = Signals.Where(p => p.Name == "ButtonRight").FirstOrDefault();
            signal.AddValue(data.Skip(32).Take(1).ToArray()[0]);


            signal = Signals.Where(p => p.Name == "Temperature").FirstOrDefault();
            // Read unsigned here, unlike the signed temperature of raw mode; a raw 253 shows as
            // 25.3 below.
            var value=_xcp.BitConverter.ToUInt16(data.Skip(34).Take(2).ToArray(), 0);
            signal.AddValue(value);


            AppTemperature = new AppData
            {
                Name= "Temperature",
                Value=Convert.ToDouble(value)/10.0
            };

            // Temperature is the last entry CreateSignals adds in app mode, and CreateAppSignals
            // leaves it out, so the first Count-1 signals line up one for one with AppSignals by
            // index.
            for (int i = 0; i < (Signals.Count-1); i++)
            {
                AppSignals[i].Name = Signals[i].Name;
                AppSignals[i].Value = Convert.ToDouble(Signals[i].GetValue());
            }
            AppDataReceived?.Invoke(AppSignals);
            AppTemperatureReceived?.Invoke(AppTemperature);

            // Sinks fire after the callbacks, so a triggered reader sees the values from this
            // packet.
            foreach (var sink in GetTriggerSinks())
            {
                sink.Trigger();
            }
        }

        public void CreateSignals()
        {
           // Replaces the list rather than clearing it, so anyone still holding the old list keeps
           // a copy that no longer updates.
           Signals = new List<ISignal>();

            // The order in this branch matters: CreateAppSignals copies it, and
            // ProcessMeasurementData pairs AppSignals with Signals by index.
            if (_isMeasureApp)
            {
                // "C_N_LZV_Center:unsigned:16",
                Signals.Add(new Signal<ushort>(Name, "C_N_LZV_Center"));
                // "C_F_LZV_Center:unsigned:16",
                Signals.Add(new Signal<ushort>(Name, "C_F_LZV_Center"));
                // "C_N_LZV_Left:unsigned:16",
                Signals.Add(new Signal<ushort>(Name, "C_N_LZV_Left"));
                // "C_F_LZV_Left:unsigned:16",
                Signals.Add(new Signal<ushort>(Name, "C_F_LZV_Left"));
                // "C_N_LZV_Right:unsigned:16",
                Signals.Add(new Signal<ushort>(Name, "C_N_LZV_Right"));
                // "C_F_LZV_Right:unsigned:16",
                Signals.Add(new Signal<ushort>(Name, "C_F_LZV_Right"));
                // "C_LZV_Sum_Center_filter:unsigned:16",
                Signals.Add(new Signal<ushort>(Name, "C_LZV_Sum_Center_filter"));
                // "C_LZV_Sum_Left_filter:unsigned:16",
                Signals.Add(new Signal<ushort>(Name, "C_LZV_Sum_Left_filter"));
                // "C_LZV_Sum_Right_filter:unsigned:16",
                Signals.Add(new Signal<ushort>(Name, "C_LZV_Sum_Right_filter"));
                // "derivativeCenter:signed:16",
                Signals.Add(new Signal<short>(Name, "derivativeCenter"));
                // "derivativeLeft:signed:16",
                Signals.Add(new Signal<short>(Name, "derivativeLeft"));
                // "derivativeRight:signed:16",
                Signals.Add(new Signal<short>(Name, "derivativeRight"));
                // "signalCenter:signed:16",
                Signals.Add(new Signal<short>(Name, "signalCenter"));
                // "signalLeft:signed:16",
                Signals.Add(new Signal<short>(Name, "signalLeft"));
                // "signalRight:signed:16",
                Signals.Add(new Signal<short>(Name, "signalRight"));
                // "ButtonCenter:unsigned:8",
                Signals.Add(new Signal<byte>(Name, "ButtonCenter"));
                // "ButtonLeft:unsigned:8",
                Signals.Add(new Signal<byte>(Name, "ButtonLeft"));
                // "ButtonRight:unsigned:8",
                Signals.Add(new Signal<byte>(Name, "ButtonRight"));
                // "Temperatur:unsigned:16",
                Signals.Add(new Signal<ushort>(Name, "Temperature"));
            }
            else
            {

                // Builds an Adc and a Steps signal for every virtual button and scan entry, then
                // one Temperature signal, so 4 entries give 3×4×2+1 = 25 signals.
                for (int virtualDaq = 0; virtualDaq < 3; virtualDaq++)
                {
                    for (int j = 0; j < ScanList.Length; j++)
                    {
                        Signals.Add(new Signal<ushort>(Name, $"Adc_{virtualDaq}_{j}"));
                        Signals.Add(new Signal<ushort>(Name, $"Steps_{virtualDaq}_{j}"));
                    }
                }

                Signals.Add(new Signal<short>(Name, $"Temperature"));
            }
        }


        /// <summary>
        /// Pre-fills 3×Length zeroed slots so the raw decoder can assign by index; Index counts on
        /// from 0 across all three buttons.
        /// </summary>
        private void CreateRawSignals()
        {
        RawSignals = new BindableCollection<RawData>();

            var i = 0;

            for (int virtualDaq = 0; virtualDaq < 3; virtualDaq++)
            {
                for (int j = 0; j < ScanList.Length; j++)
                {
                    RawSignals.Add(new RawData
                    {
                        ButtonNumber = virtualDaq,
                        Name = $"Button{virtualDaq}_{BuildInfo(ScanList.Entries[j])}",
                        ADC = 0,
                        DAC = 0,
                        Steps = 0,
                        Index = i++
                    });
                }
            }
        }

        /// <summary>
        /// Must run after CreateSignals, because it copies the current signal names in order and
        /// skips only Temperature, which gets its own AppTemperature slot.
        /// </summary>
        private void CreateAppSignals()
        {
            AppSignals = new BindableCollection<AppData>();
            foreach (var signal in Signals)
            {
                if (signal.Name != "Temperature")
                {
                    AppSignals.Add(new AppData
                    {
                        Name = signal.Name,
                        Value = 0.0
                    });
                }
            }
            AppTemperature = new AppData
            {
                Name = "Temperature",
                Value = 0.0
            };
        }

        private void LoadGeneralInformation()
        {
            // Reads 8 bytes starting at this device address: the serial number in the first four
            // and the production date in the next four.
            _xcp.SetMta(0xD1, 0xFF);
            var data = _xcp.Upload(8);
            SerialNumber = _xcp.BitConverter.ToUInt32(data.Take(4).ToArray(), 0);
            ProductionDate = _xcp.BitConverter.ToUInt32(data.Skip(4).Take(4).ToArray(), 0);
        }

        private void LoadSoftwareInformation()
        {
            // Uploads the 16-byte name with trailing NULs trimmed, then 4 more bytes. The XCP
            // master address moves on after each upload, so those 4 bytes follow the name: major,
            // minor, then a 16-bit revision.
            _xcp.SetMta(0x00, 0xFF);
            var data = _xcp.Upload(16);
            SoftwareName = Encoding.ASCII.GetString(data.Take(16).ToArray()).TrimEnd('\0');
            data = _xcp.Upload(4);
            SoftwareVersion = new SoftwareVersion
            {
                Major = data[0],
                Minor = data[1],
                Revision = _xcp.BitConverter.ToUInt16(data.Skip(2).Take(2).ToArray(), 0),
            };
        }

        private void LoadScanList()
        {
            _xcp.SetMta(0x01, 0xFF);
            // A 4-byte descriptor gives the block size to fetch next and the maximum list length,
            // which is copied onto the parsed list.
            var descriptor= new ScanListDescriptor(_xcp.Upload(4));
            _xcp.SetMta(0x06, 0xFF);
            var data = _xcp.UploadBlock(descriptor.SizeInBytes);

            var parser = new ScanListParser();
            ScanList = parser.Parse(data);
            ScanList.MaximumLength = (uint)descriptor.MaximumLength;
        }

        /// <summary>
        /// Builds a short label for a scan entry. Capacitive entries show their step mode, and
        /// linked modes add the link index as two digits, so hard link 3 gives "CT H03". The other
        /// two types return fixed names, and any unmatched type or step mode gives an empty string.
        /// </summary>
        private string BuildInfo(ScanListEntry2 entry)
        {
            string text = "";

            if (entry.MeasurementType == MeasurementType.Capacitive)
            {
                var options = entry.Options as DaltavexOptions;
                var parameters = entry.Parameters as DaltavexParameters;

                if (options.StepMode == StepMode.Dynamic)
                    text += "CT DYN";
                else if (options.StepMode == StepMode.Disabled)
                    text += "CT FIX";
                else if (options.StepMode == StepMode.LinkHard)
                    text += $"CT H{parameters.LinkIndex:00}";
                else if (options.StepMode == StepMode.LinkSoft)
                    text += $"CT S{parameters.LinkIndex:00}";
            }
            else if (entry.MeasurementType == MeasurementType.Callavik)
            {
                return "CALLAVIK";
            }
            else if (entry.MeasurementType == MeasurementType.Cortec)
            {
                return "CORTEC";
            }

            return text;
        }


        public void StartMeasurement()
        {
            // Set before CreateSignals so it builds the raw, per-scan-entry signal set.
            _isMeasureApp = false;

            CreateSignals();
            CreateRawSignals();

            // The handler is attached before the start command so that no packet arrives before a
            // decoder is set.
            _xcp.DaqPacketReceived = (Action<byte, byte, byte[]>)SmallDaqMultiPacketReceived;
            _xcp.StartStopSynch(DaqStartStopMode.StartSelected);
        }

        public void StopMeasurement()
        {
            // Stops all lists before detaching the handler; raw packets already on _daqQueue still
            // run after this returns.
            _xcp.StartStopSynch(DaqStartStopMode.StopAll);
            _xcp.DaqPacketReceived = null;
        }


        public void StartAppMeasurement()
        {
            // Set before CreateSignals so it builds the fixed app signal set, which
            // CreateAppSignals then copies.
            _isMeasureApp = true;

            CreateSignals();
            CreateAppSignals();

            // Sends packets to ProcessDAQData, which decodes list 4 on the transport's own
            // callback thread rather than through the raw task chain.
            _xcp.DaqPacketReceived = (Action<byte, byte, byte[]>)ProcessDAQData;
            _xcp.StartStopSynch(DaqStartStopMode.StartSelected);
        }
        public void StopAppMeasurement()
        {
            _xcp.StartStopSynch(DaqStartStopMode.StopAll);
            _xcp.DaqPacketReceived = null;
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
        /// Returns a copy so sinks are triggered outside the lock, and a sink may subscribe or
        /// unsubscribe from inside Trigger without changing the loop.
        /// </summary>
        private ITriggerSink[] GetTriggerSinks()
        {
            lock (_triggerSinks) return _triggerSinks.ToArray();
        }

        public IEnumerable<string> GetMetadata()
        {
            // The serial number is padded to five digits here, but to four in TriggerSourceName.
            return new List<string>
            {
                $"SerialNumber:\t{SerialNumber:00000}",
                $"SoftwareName:\t{Name}",
                $"SoftwareVersion:\t{this.SoftwareVersion.Major}.{this.SoftwareVersion.Minor}.{this.SoftwareVersion.Revision}"
            };
        }

        public void Poll()
        {
        }


        /// <summary>
        /// Programming sequence: enter programming mode, wait one second, set the address, clear,
        /// write the configuration bytes, then reset the device. The numeric arguments are passed
        /// through unchanged.
        /// </summary>
        public void DownloadUserConfiguration()
        {
            _xcp.ProgramStart();
            Thread.Sleep(1000);
            _xcp.SetMta(255, 255);
            _xcp.ProgramClear(0);
            _xcp.Program(new List<byte>(UserConfiguration.GetConfiguration()), 8, 0);
            _xcp.ProgramReset();
        }

        public void DownloadCalibration()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Uses the same programming sequence as DownloadUserConfiguration, but writes the
        /// configuration's default bytes.
        /// </summary>
        public void DownloadDefaultConfiguration()
        {
            _xcp.ProgramStart();
            Thread.Sleep(1000);
            _xcp.SetMta(255, 255);
            _xcp.ProgramClear(0);
            _xcp.Program(new List<byte>(UserConfiguration.GetDefaultConfiguration()), 8, 0);
            _xcp.ProgramReset();
        }

        public void DownloadExtendedParameter()
        {
            throw new NotImplementedException();
        }


        /// <summary>
        /// The key is the seed plus a fixed offset. In the default unchecked context a seed of
        /// 0xFFFFFFFF wraps around to 320.
        /// </summary>
        public uint Calculate(uint seed)
        {
            return seed + 321;
        }

        public void StartTrigger()
        {

        }

        public void StopTrigger()
        {

        }
    }
}
