/*
 * Drives a sensor reached over a serial port with the XCP protocol. The constructor opens the
 * port, unlocks the device with a seed/key exchange, reads its configuration and scan list, builds
 * two sets of per-electrode signals and registers itself with the signal manager. After Start, DAQ
 * packets arrive in DataPacketReceived, which decodes them into those signals and fires the
 * subscribed trigger sinks after a 48-byte packet. The other methods move scan lists, lookup
 * tables and configuration blocks to and from device memory by setting the memory transfer address
 * first and then uploading or programming. FenririoConfiguration converts the calibration values
 * to and from the 152-byte block the device holds.
 */
using Caliburn.Micro;
using Gallanix.Framework.Xcp.Protocol;
using Gallanix.Framework.Xcp.Transport;
using SignalManagement;
using System;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Collections.Generic;
using System.Text;


namespace GALLANIX.DalleNix.Model.Fenririo
{
    public class FenririoSensor : ISignalSource, ITriggerSource
    {
        #region member

        double CSum = 220000;
        /// <summary>
        /// Holds the electrode number from bytes 36-37 of the latest 48-byte system-1 packet. It
        /// starts at 1 and decides which signal set the system-0 samples are stored in.
        /// </summary>
        int Electrode = 1;

        private XcpProtocol _xcp;

        private SerialPort _serialPort;

        Dictionary<int, Signal<int>> _signalsAdcSample0;
        Dictionary<int, Signal<int>> _signalsAdcSample1;

        /// <summary>
        /// These are per-electrode sample signals keyed 0 to 15. The _0 dictionaries hold AdcSample
        /// values and the _1 dictionaries hold OscIn values. Keys 0-7 are filled from system-0
        /// packets and keys 8-15 from system-1 packets.
        /// </summary>
        Dictionary<int, Signal<int>> _signalsAdcSample0_0;
        Dictionary<int, Signal<int>> _signalsAdcSample1_0;

        Dictionary<int, Signal<int>> _signalsAdcSample0_1;
        Dictionary<int, Signal<int>> _signalsAdcSample1_1;

        /// <summary>
        /// UploadScanlist and LoadScanList replace this object wholesale, so an instance taken from
        /// Scanlist earlier no longer reflects the current list.
        /// </summary>
        ScanList _scanlist;

        Signal<double> _pwm_Signal0;
        public Signal<double> _temperature0;
        public Signal<double> _f_res0;
        public Signal<double> _a_res0;

        Signal<double> _pwm_Signal1;
        public Signal<double> _temperature1;
        public Signal<double> _f_res1;
        public Signal<double> _a_res1;

        /// <summary>
        /// Receives the raw electrode number of each 48-byte packet. GetSignals lists it only in
        /// its non-zero branch.
        /// </summary>
        public Signal<float> _electrode;

        /// <summary>
        /// A 48-byte system-1 packet sets this and every system-0 packet clears it.
        /// DataPacketReceived fires the trigger sinks only while it is true, so a system-0 packet
        /// never triggers.
        /// </summary>
        bool PacketAllReceived = false;

        public ScanList Scanlist { get => _scanlist;  }
        /// <summary>
        /// The constructor allocates this as 16 rows by 2 columns, and nothing in this class writes
        /// to it.
        /// </summary>
        public double[,] C { get;}

        /// <summary>
        /// Holds the raw 24 bytes that ReadLUTInfoBlock reads from address 0xD8.
        /// </summary>
        public List<byte> LUTInfo { get; set; }

        public FenririoConfiguration Configuration { get; set; }

        public string Connection;
        /// <summary>
        /// Start sets this flag and Stop clears it. It does not gate packet handling.
        /// </summary>
        public bool DaqRunning { get; private set; }

        #endregion

        public IEnumerable<ISignal> GetSignals()
        {
            // No signals here (they come per electrode); an empty list, not null, which broke
            // SignalManager.Signals for every source while this one was registered.
            return new List<ISignal>();
        }

        /// <summary>
        /// Electrode 0 returns 36 signals: 16 AdcSample, 16 OscIn, then PWM, temperature, F_res and
        /// A_res. Any other value returns the electrode-1 set plus the _electrode signal, 37 in
        /// all. The dictionaries are created only when the constructor's key exchange succeeds, so
        /// this method is usable only on a connected sensor.
        /// </summary>
        public IEnumerable<ISignal> GetSignals(int electrode)
        {
            List<ISignal> signals = new List<ISignal>();
            
            if(electrode == 0)
            {
                signals.AddRange(_signalsAdcSample0_0.Values.ToArray());
                signals.AddRange(_signalsAdcSample0_1.Values.ToArray());                
                signals.Add(_pwm_Signal0);
                signals.Add(_temperature0);
                signals.Add(_f_res0);
                signals.Add(_a_res0);
            }
            else
            {
                signals.AddRange(_signalsAdcSample1_0.Values.ToArray());
                signals.AddRange(_signalsAdcSample1_1.Values.ToArray());
                signals.Add(_pwm_Signal1);
                signals.Add(_temperature1);
                signals.Add(_f_res1);
                signals.Add(_a_res1);
                signals.Add(_electrode);
            }           

            return signals;
        }

        public string Name { get; set; }

        /// <summary>
        /// Guarded by locking the list itself. Subscribe and Unsubscribe take the same lock, and
        /// DataPacketReceived copies the list under that lock before calling out.
        /// </summary>
        private readonly List<ITriggerSink> _triggerSinks = new List<ITriggerSink>();

        /// <summary>
        /// The port is opened outside the try block, so a port that cannot be opened throws to the
        /// caller. Any exception raised after that is shown in a message box and swallowed, leaving
        /// a partly built object. Signals, scan list and registration exist only when both Connect
        /// and SendKey succeed; a rejected key shows no message.
        /// </summary>
        public FenririoSensor(string port)
        {
            C = new double[16,2];

            Connection = port;

            // The port is made and opened as in FenririoDebugSensor.
            _serialPort = new SerialPort(port, 115200);
            _serialPort.Open();
            IXcpTranport xcpTransport = new Rs232OneWireTransport(_serialPort) { ConnectWithReset = Properties.Settings.Default.ConnectWithReset };
            _xcp = new XcpProtocol(xcpTransport);
            _xcp.Start();
            // Set before Connect so that timeouts surface as exceptions, which the catch below
            // reports.
            _xcp.ThrowTimeoutException = true;

            try
            {
                // Connect
                if (_xcp.Connect())
                {
                    // Read seed -> calculate key
                    uint seed = _xcp.GetSeed();
                    uint key = CalculateKey(seed);
                    // Send Key                    
                    if (_xcp.SendKey(key))
                    {
                        // The XML file must be loaded first because ReadConfiguration calls
                        // SetConfiguration on this object. The device values then overwrite it.
                        // FreqCal1-3, which the device block lacks, keep their file values, and so
                        // does every field when the upload is too short.
                        Configuration = (FenririoConfiguration)IoC.Get<ConfigurationManager>().LoadConfiguration(Properties.Settings.Default.ConfigurationDirectory + @"\FenririoConfiguration.xml");

                        ReadConfiguration();
                        ReadLUTInfoBlock();

                        // Name prefixes every signal created below and the trigger source name,
                        // for example Fenririo_COM3.
                        Name = "Fenririo_" + port;

                        _electrode = new Signal<float>(Name, "Electrode");
                        _signalsAdcSample0_0 = new Dictionary<int, Signal<int>>();
                        _signalsAdcSample0_1 = new Dictionary<int, Signal<int>>();
                        _pwm_Signal0 = new Signal<double>(Name, "PWM0");
                        _temperature0 = new Signal<double>(Name, "Temperature0");
                        _f_res0 = new Signal<double>(Name, "F_res0");
                        _a_res0 = new Signal<double>(Name, "A_res0");

                        // All keys 0-15 must exist, because DataPacketReceived indexes 0-7 and
                        // 8-15 directly and would throw on a missing key.
                        for (int i = 0; i < 16; ++i)
                        {
                            _signalsAdcSample0_0.Add(i, new Signal<int>(Name, string.Format("AdcSample0_{0}", i)));
                            _signalsAdcSample0_1.Add(i, new Signal<int>(Name, string.Format("OscIn0_{0}", i)));
                        }                        

                        _signalsAdcSample1_0 = new Dictionary<int, Signal<int>>();
                        _signalsAdcSample1_1 = new Dictionary<int, Signal<int>>();
                        _pwm_Signal1 = new Signal<double>(Name, "PWM1");
                        _temperature1 = new Signal<double>(Name, "Temperature1");
                        _f_res1 = new Signal<double>(Name, "F_res1");
                        _a_res1 = new Signal<double>(Name, "A_res1");

                        for (int i = 0; i < 16; ++i)
                        {
                            _signalsAdcSample1_0.Add(i, new Signal<int>(Name, string.Format("AdcSample1_{0}", i)));
                            _signalsAdcSample1_1.Add(i, new Signal<int>(Name, string.Format("OscIn1_{0}", i)));
                        }                         

                        // UploadScanlist replaces this instance with the list read from the
                        // device. The empty one remains only if that call throws.
                        _scanlist = new ScanList();
                        UploadScanlist();

                        // Registration comes last, so the signal manager only sees a source whose
                        // signals all exist.
                        Caliburn.Micro.IoC.Get<ISignalManager>().RegisterSignalSource(this);
                        Caliburn.Micro.IoC.Get<ISignalManager>().RegisterTriggerSource(this);
                    }
                }
                else
                {
                    MessageBox.Show("Failure: Can not connect to the sensor!!!");
                }
            }
            catch (Exception se)
            {
                MessageBox.Show(se.Message);
            }
        }

        /// <summary>
        /// Answers the device's seed with seed plus 321. In an unchecked context the uint sum
        /// wraps, so a seed of 4294967295 gives key 320.
        /// </summary>
        uint CalculateKey(uint seed)
        {
            return seed + 321;
        }

        /// <summary>
        /// The sys value selects the layout. Value 1 carries a 48-byte packet, and value 0 carries
        /// eight sample pairs in 32 bytes. Those lengths match the 32 and 48 passed to WriteDaq in
        /// Start.
        /// </summary>
        void DataPacketReceived(byte sys, byte scan, byte[] data)
        {            
            if (sys == 1)
            {
                // Layout of the 48-byte packet: bytes 0-31 hold eight 4-byte channel entries
                // (sample, then OscIn), 32-33 PWM, 34-35 temperature in tenths, 36-37 electrode,
                // 40-43 A_res float and 44-47 F_res float. Bytes 38-39 are not read.
                if (data.Count() == 48)
                {
                    _electrode.AddValue(_xcp.BitConverter.ToUInt16(data.Skip(36).Take(2).ToArray(), 0));
                    // The electrode number is stored before branching, so both the branch below
                    // and the following system-0 packets use it.
                    this.Electrode = Convert.ToInt32(_electrode.GetValue());

                    if (Electrode == 0)
                    {
                        // Channel i sits at offset 4*(i-8): channel 8 reads bytes 0 and 2, and
                        // channel 15 reads bytes 28 and 30.
                        for (int i = 8; i < 16; ++i)
                        {
                            _signalsAdcSample0_0[i].AddValue(_xcp.BitConverter.ToUInt16(data, 4 * (i-8)));
                            _signalsAdcSample0_1[i].AddValue(_xcp.BitConverter.ToUInt16(data, 4 * (i-8) + 2));
                        }

                        _pwm_Signal0.AddValue(_xcp.BitConverter.ToUInt16(data.Skip(32).Take(2).ToArray(), 0));
                        // Dividing by 10 turns a raw 253 into 25.3.
                        _temperature0.AddValue(_xcp.BitConverter.ToUInt16(data.Skip(34).Take(2).ToArray(), 0) / 10d);
                        _a_res0.AddValue(_xcp.BitConverter.ToSingle(data.Skip(40).Take(4).ToArray(), 0));
                        _f_res0.AddValue(_xcp.BitConverter.ToSingle(data.Skip(44).Take(4).ToArray(), 0));
                    }
                    else if(Convert.ToInt32(_electrode.GetValue()) == 1)
                    {
                        for (int i = 8; i < 16; ++i)
                        {
                            _signalsAdcSample1_0[i].AddValue(_xcp.BitConverter.ToUInt16(data, 4 * (i-8)));
                            _signalsAdcSample1_1[i].AddValue(_xcp.BitConverter.ToUInt16(data, 4 * (i-8) + 2));
                        }

                        _pwm_Signal1.AddValue(_xcp.BitConverter.ToUInt16(data.Skip(32).Take(2).ToArray(), 0));
                        _temperature1.AddValue(_xcp.BitConverter.ToUInt16(data.Skip(34).Take(2).ToArray(), 0) / 10d);
                        _a_res1.AddValue(_xcp.BitConverter.ToSingle(data.Skip(40).Take(4).ToArray(), 0));
                        _f_res1.AddValue(_xcp.BitConverter.ToSingle(data.Skip(44).Take(4).ToArray(), 0));
                    }

                    // This is set even when the electrode is neither 0 nor 1 and nothing was
                    // decoded, so triggers still fire.
                    PacketAllReceived = true;
                }
                else
                {
                    // A system-1 packet of any other length pushes zeros into PWM and temperature
                    // for both electrodes. It leaves PacketAllReceived as the previous packet left
                    // it.
                    _pwm_Signal0.AddValue(0);
                    _temperature0.AddValue(0);
                    _pwm_Signal1.AddValue(0);
                    _temperature1.AddValue(0);
                }
            }
            if (sys == 0)
            {
                // Channels 0-7 are read at offset 4*i, sample then OscIn. With Electrode 1 they go
                // to the electrode-0 dictionaries, and with 0 to the electrode-1 dictionaries. Any
                // other value drops them.
                for (int i = 0; i < 8; i++)
                {                    
                    if (Electrode == 1)
                    {
                        _signalsAdcSample0_0[i].AddValue(_xcp.BitConverter.ToUInt16(data, 4 * i));
                        _signalsAdcSample0_1[i].AddValue(_xcp.BitConverter.ToUInt16(data, 4 * i + 2));
                    }                        
                    else if(Electrode == 0)
                    {
                        _signalsAdcSample1_0[i].AddValue(_xcp.BitConverter.ToUInt16(data, 4 * i));
                        _signalsAdcSample1_1[i].AddValue(_xcp.BitConverter.ToUInt16(data, 4 * i + 2));
                    }                        
                }
                PacketAllReceived = false;
            }                      

            if (PacketAllReceived)
            {
                ITriggerSink[] sinks;
                // Copying under the lock lets a sink subscribe or unsubscribe from inside Trigger
                // without changing the array being iterated, and Trigger runs outside the lock.
                lock (_triggerSinks) sinks = _triggerSinks.ToArray();
                foreach (var triggerSink in sinks)
                {
                    triggerSink.Trigger();
                }
            }
        }

        /// <summary>
        /// Sets up DAQ lists 0 and 1 before starting them. The 32 and 48 passed to WriteDaq match
        /// the two packet lengths DataPacketReceived decodes.
        /// </summary>
        public void Start()
        {
            DaqRunning = true;

            _xcp.SetDaqListMode(DaqListMode.DAQ, 0, 241, 1, 0);
            _xcp.SetDaqPointer(0, 0, 1);
            _xcp.WriteDaq(0, 32, 0xFF, 241);

            _xcp.SetDaqListMode(DaqListMode.DAQ, 1, 242, 1, 0);
            _xcp.SetDaqPointer(1, 0, 1);
            _xcp.WriteDaq(0, 48, 0xFF, 242);

            // The handler is attached before StartStopSynch, so no packet arrives without it.
            _xcp.DaqPacketReceived = DataPacketReceived;

            _xcp.Start();
            _xcp.StartStopSynch(DaqStartStopMode.StartSelected);
        }

        public void Stop()
        {
            DaqRunning = false;

            // Stops the selected lists. The packet handler stays attached.
            _xcp.StartStopSynch(DaqStartStopMode.StopSelected);
        }

        public void StartTrigger()
        {

        }

        public void StopTrigger()
        {
            
        }

        /// <summary>
        /// Unregisters from the signal manager before Deinit, so the manager no longer lists this
        /// source once the protocol is torn down.
        /// </summary>
        public void Disconnect()
        {
            Caliburn.Micro.IoC.Get<ISignalManager>().UnregisterSignalSource(this);
            Caliburn.Micro.IoC.Get<ISignalManager>().UnregisterTriggerSource(this);
            _xcp.Deinit();
        }

        /// <summary>
        /// A List allows duplicates: a sink subscribed twice is triggered twice per packet, and
        /// each Unsubscribe call removes one entry.
        /// </summary>
        public void Subscribe(ITriggerSink triggerSink)
        {
            lock (_triggerSinks) _triggerSinks.Add(triggerSink);
        }

        public void Unsubscribe(ITriggerSink triggerSink)
        {
            lock (_triggerSinks) _triggerSinks.Remove(triggerSink);
        }

        /// <summary>
        /// Built from Name on each read. When the key exchange failed, Name is null and this yields
        /// just ":DataReceived".
        /// </summary>
        public string TriggerSourceName
        {
            get { return Name + ":DataReceived"; }            
        }

        /// <summary>
        /// Writes the scan list back to address 0xD6, where UploadScanlist reads it. SetByteList
        /// builds the bytes, the MTA is set before ProgramClear, and Program runs after a
        /// one-second pause.
        /// </summary>
        public void DownloadScanlist()
        {
            _scanlist.SetByteList( );

            _xcp.SetMta(0xD6, 0xFF);

            _xcp.ProgramClear(0);
            System.Threading.Thread.Sleep(1000);

            _xcp.Program(_scanlist.ByteList, 4, 0);
        }

        /// <summary>
        /// Keeps only one byte per value. Each double is truncated toward zero to int and element
        /// [0] of BitConverter.GetBytes is taken, which is the low byte on a little-endian machine.
        /// So 300.7 becomes 300 (0x12C) and sends 0x2C, and -1 sends 0xFF. The bytes go to address
        /// 0xD7.
        /// </summary>
        public void DownloadLUT(double[] data)
        {
            List<byte> bytes = new List<byte>();

            foreach (var d in data)
            {
                byte[] conv = BitConverter.GetBytes((int)d);
                bytes.Add(conv[0]);
            }

            _xcp.SetMta(0xD7, 0xff);

            _xcp.ProgramClear(0);
            _xcp.DownloadBlockPageClear(bytes.ToArray());
        }

        /// <summary>
        /// Sends four bytes per float, in machine byte order, to address 0xD8. That is the area
        /// ReadLUTInfoBlock reads 24 bytes from.
        /// </summary>
        public void DownloadLUT(float[] data)
        {
            List<byte> bytes = new List<byte>();

            foreach (var d in data)
            {                    
                bytes.AddRange(BitConverter.GetBytes(d)); 
            }

            _xcp.SetMta(0xD8, 0xff);

            _xcp.ProgramClear(0);
            _xcp.DownloadBlockPageClear(bytes.ToArray());
        }

        /// <summary>
        /// Reads 648 bytes from 0xD6 and decodes them with the protocol's byte order. A 16-byte
        /// header holds Length at 0, Repetition at 2, Averaging at 8 and XCPScaler at 10. It is
        /// followed by 16-byte entries with DACValue at +0, MeasurementDuration at +2 and Electrode
        /// at +8.
        /// </summary>
        public void UploadScanlist()
        {
            _xcp.SetMta(0xD6, 0xFF);

            byte[] buffer = _xcp.UploadBlock(648);

            _scanlist = new ScanList();
            _scanlist.Length = _xcp.BitConverter.ToUInt16(buffer, 0);
            _scanlist.Repetition = _xcp.BitConverter.ToUInt16(buffer, 2);
            _scanlist.Averaging = _xcp.BitConverter.ToUInt16(buffer.Skip(8).Take(2).ToArray(), 0);
            _scanlist.XCPScaler = _xcp.BitConverter.ToUInt16(buffer.Skip(10).Take(2).ToArray(), 0);

            // 0xFFFF in the length field is read as no scan list and stored as length 0 with no
            // entries. Entry i starts at 16 + 16*i, so entry 2 reads DACValue from bytes 48-49 and
            // Electrode from 56-57. The buffer holds 39 whole entries.
            if (_scanlist.Length < ushort.MaxValue)
            {
                int nrEntries = _scanlist.Length;
                for (int i = 0; i < nrEntries; ++i)
                {
                    var seUploaded = new ScanListEntry
                    {
                        DACValue = _xcp.BitConverter.ToUInt16(buffer.Skip(16 + (16 * i)).Take(2).ToArray(), 0),
                        MeasurementDuration = _xcp.BitConverter.ToUInt16(buffer.Skip(16 + (16 * i) + 2).Take(2).ToArray(), 0),
                        Electrode = _xcp.BitConverter.ToUInt16(buffer.Skip(16 + (16 * i) + 8).Take(2).ToArray(), 0),
                    };
                    _scanlist.ScanListEntries.Add(seUploaded);
                }
            }
            else
            {
                _scanlist.Length = 0;
            }
        }

        /// <summary>
        /// Writes tab-separated text: three name/value header lines, a column header, then one line
        /// per entry. Length is not written, and LoadScanList recomputes it from the entry count.
        /// </summary>
        public void SaveScanList(string path)
        {
            List<string> lines = new List<string>();

            lines.Add($"Repetition\t{_scanlist.Repetition}");
            lines.Add($"Averaging\t{_scanlist.Averaging}");
            lines.Add($"XCPScaler\t{_scanlist.XCPScaler}");
            lines.Add($"DACValue\tMeasurementDuration\tElectrode");


            for (int i = 0; i < _scanlist.ScanListEntries.Count; ++i)
            {
                lines.Add($"{_scanlist.ScanListEntries[i].DACValue}\t{_scanlist.ScanListEntries[i].MeasurementDuration}\t{_scanlist.ScanListEntries[i].Electrode}");
            }

            System.IO.File.WriteAllLines(path, lines.ToArray());
        }

        /// <summary>
        /// Reads the format SaveScanList writes. Entries start at the fifth line, the header values
        /// come from the second column of the first three lines, and the fourth line is skipped.
        /// The old list is replaced before parsing, so a malformed line makes Convert.ToUInt16 or
        /// the column index throw and leaves a partly filled list in place.
        /// </summary>
        public void LoadScanList(string path)
        {
            var lines = System.IO.File.ReadAllLines(path);

            _scanlist = new ScanList();

            for (int i = 4; i < lines.Count(); ++i)
            {
                var values = lines[i].Split('\t');
                _scanlist.ScanListEntries.Add(new ScanListEntry { DACValue = Convert.ToUInt16(values[0]), MeasurementDuration = Convert.ToUInt16(values[1]), Electrode = Convert.ToUInt16(values[2]) });                                            
            }

            var valuesRep = lines[0].Split('\t');
            _scanlist.Repetition = Convert.ToUInt16(valuesRep[1]);

            var valuesAvrg = lines[1].Split('\t');
            _scanlist.Averaging = Convert.ToUInt16(valuesAvrg[1]);

            var valuesXCPSc = lines[2].Split('\t');
            _scanlist.XCPScaler = Convert.ToUInt16(valuesXCPSc[1]);

            _scanlist.Length = (ushort)(_scanlist.ScanListEntries.Count);
        }

        /// <summary>
        /// Programs the 152-byte block from GetConfiguration at address 0xFF, then calls
        /// ProgramReset. ReadConfiguration reads the same area back.
        /// </summary>
        public void DownloadUserConfiguration()
        {
            _xcp.SetMta(0xFF, 0xFF);
            _xcp.ProgramClear(0);

            _xcp.Program(new List<byte>(Configuration.GetConfiguration()), 4, 0);
            _xcp.ProgramReset();
        }

        /// <summary>
        /// GetDefaultConfiguration overwrites every serialised property of Configuration with the
        /// defaults before they are programmed.
        /// </summary>
        public void DownloadDefaultConfiguration()
        {
            _xcp.SetMta(0xFF, 0xFF);
            _xcp.ProgramClear(0);

            _xcp.Program(new List<byte>(Configuration.GetDefaultConfiguration()), 4, 0);
            _xcp.ProgramReset();
        }

        /// <summary>
        /// Reads 38 four-byte words (152 bytes) from 0xFF after a half-second pause. Configuration
        /// must already be set, and SetConfiguration ignores a shorter result.
        /// </summary>
        public void ReadConfiguration()
        {
            System.Threading.Thread.Sleep(500);
            _xcp.SetMta(0xFF, 0xFF);

            var data = _xcp.UploadBlock(38 * 4);

            Configuration.SetConfiguration(data);
        }

        /// <summary>
        /// Reads 24 bytes from 0xD8 after a half-second pause and keeps them raw in LUTInfo.
        /// </summary>
        public void ReadLUTInfoBlock()
        {
            System.Threading.Thread.Sleep(500);

            _xcp.SetMta(0xD8, 0xFF);
            
            var data = _xcp.UploadBlock(4 * (6));

            LUTInfo = new List<byte>(data);
        }

        /// <summary>
        /// Returns the loaded configuration without assigning it to Configuration. The cast throws
        /// if the manager returns another type.
        /// </summary>
        public FenririoConfiguration ReadConfigurationFromFile()
        {
            return (FenririoConfiguration)IoC.Get<ConfigurationManager>().LoadConfiguration(Properties.Settings.Default.ConfigurationDirectory + @"\FenririoConfiguration.xml");
        }

        public FenririoConfiguration ReadConfigurationFromFile(string path)
        {
            return (FenririoConfiguration)IoC.Get<ConfigurationManager>().LoadConfiguration(path);            
        }

        /// <summary>
        /// The file name joins the serial number, the production value and the current long time
        /// with colons removed. For example, serial 12, production value 5 and 14:05:09 give
        /// FenririoConfiguration_12-5-140509.xml. The time text depends on the current culture.
        /// </summary>
        public void SaveConfiguration()
        {            
                IoC.Get<ConfigurationManager>().SaveConfiguration($"FenririoConfiguration_{Configuration.SerialNumber}-{Configuration.ProductionDate}-{DateTime.Now.ToLongTimeString().Replace(":", "")}.xml", (object)Configuration);        
        }
    }

    /// <summary>
    /// Holds the calibration and device settings that travel as a 152-byte block. FreqCal1,
    /// FreqCal2 and FreqCal3 are not part of either byte layout below.
    /// </summary>
    public class FenririoConfiguration
    {
        public uint SerialNumber { get; set; }
        public uint ProductionDate { get; set; }
        public uint FreqCenter { get; set; } 
        public uint DAC_BIAS { get; set; }
        public float TK_Freq { get; set; }
        public int Tref_Freq { get; set; }
        public float TK_Amp { get; set; }
        public int Tref_Amp { get; set; }
        public uint PWMmin { get; set; } 
        public uint PWMmax { get; set; }
        public float V_Empty { get; set; }
        public float V_Full { get; set; }
        public float Center_M1 { get; set; } 
        public float Center_M2 { get; set; } 
        public float Scale_A { get; set; } 
        public float Scale_B { get; set; } 
        public float Map_C { get; set; } 
        public float Map_D { get; set; } 
        public float Map_E { get; set; }
        public float FreqCal1 { get; set; }
        public float FreqCal2 { get; set; }
        public float FreqCal3 { get; set; }

        public FenririoConfiguration()
        {
        }

        /// <summary>
        /// Writes each of the 19 values twice as consecutive 4-byte words: 19 × 2 × 4 = 152 bytes,
        /// the size ReadConfiguration uploads. SetConfiguration reads only the first word of each
        /// pair. The bytes use the machine's byte order.
        /// </summary>
        public byte[] GetConfiguration()
        {
            List<byte> data = new List<byte>();

            data.AddRange(BitConverter.GetBytes(SerialNumber)); 
            data.AddRange(BitConverter.GetBytes(SerialNumber));
            
            data.AddRange(BitConverter.GetBytes(ProductionDate));
            data.AddRange(BitConverter.GetBytes(ProductionDate));
            
            data.AddRange(BitConverter.GetBytes(FreqCenter));
            data.AddRange(BitConverter.GetBytes(FreqCenter));
            
            data.AddRange(BitConverter.GetBytes(DAC_BIAS));
            data.AddRange(BitConverter.GetBytes(DAC_BIAS));
            
            data.AddRange(BitConverter.GetBytes(TK_Freq));
            data.AddRange(BitConverter.GetBytes(TK_Freq));

            data.AddRange(BitConverter.GetBytes(Tref_Freq));
            data.AddRange(BitConverter.GetBytes(Tref_Freq));
            
            data.AddRange(BitConverter.GetBytes(TK_Amp));
            data.AddRange(BitConverter.GetBytes(TK_Amp));
            
            data.AddRange(BitConverter.GetBytes(Tref_Amp));
            data.AddRange(BitConverter.GetBytes(Tref_Amp));
            
            data.AddRange(BitConverter.GetBytes(PWMmin));
            data.AddRange(BitConverter.GetBytes(PWMmin));
            
            data.AddRange(BitConverter.GetBytes(PWMmax));
            data.AddRange(BitConverter.GetBytes(PWMmax));
            
            data.AddRange(BitConverter.GetBytes(V_Empty));
            data.AddRange(BitConverter.GetBytes(V_Empty));
            
            data.AddRange(BitConverter.GetBytes(V_Full));
            data.AddRange(BitConverter.GetBytes(V_Full));
            
            data.AddRange(BitConverter.GetBytes(Center_M1));
            data.AddRange(BitConverter.GetBytes(Center_M1));

            data.AddRange(BitConverter.GetBytes(Center_M2));
            data.AddRange(BitConverter.GetBytes(Center_M2));

            data.AddRange(BitConverter.GetBytes(Scale_A));
            data.AddRange(BitConverter.GetBytes(Scale_A));

            data.AddRange(BitConverter.GetBytes(Scale_B));
            data.AddRange(BitConverter.GetBytes(Scale_B));

            data.AddRange(BitConverter.GetBytes(Map_C));
            data.AddRange(BitConverter.GetBytes(Map_C));

            data.AddRange(BitConverter.GetBytes(Map_D));
            data.AddRange(BitConverter.GetBytes(Map_D));
            
            data.AddRange(BitConverter.GetBytes(Map_E));
            data.AddRange(BitConverter.GetBytes(Map_E));

            return data.ToArray();
        }

        public void SetConfiguration(byte[] data)
        {
            // Blocks under 152 bytes are ignored and leave every property unchanged. Each value is
            // read at word 2k, so SerialNumber comes from bytes 0-3, ProductionDate from 8-11 and
            // Map_E from 144-147.
            if (data.Length >= 4 * 38 )
            {
                SerialNumber = BitConverter.ToUInt32(data, 0);
                ProductionDate = BitConverter.ToUInt32(data, 4 * 2);
                FreqCenter = BitConverter.ToUInt32(data, 4 * 4);
                DAC_BIAS = BitConverter.ToUInt32(data, 4 * 6);
                TK_Freq = BitConverter.ToSingle(data, 4 * 8);
                Tref_Freq = BitConverter.ToInt32(data, 4 * 10);
                TK_Amp = BitConverter.ToSingle(data, 4 * 12);
                Tref_Amp = BitConverter.ToInt32(data, 4 * 14);
                PWMmin = BitConverter.ToUInt32(data, 4 * 16);
                PWMmax = BitConverter.ToUInt32(data, 4 * 18);
                V_Empty = BitConverter.ToSingle(data, 4 * 20);
                V_Full = BitConverter.ToSingle(data, 4 * 22);
                Center_M1 = BitConverter.ToSingle(data, 4 * 24);
                Center_M2 = BitConverter.ToSingle(data, 4 * 26);
                Scale_A = BitConverter.ToSingle(data, 4 * 28);
                Scale_B = BitConverter.ToSingle(data, 4 * 30);
                Map_C = BitConverter.ToSingle(data, 4 * 32);
                Map_D = BitConverter.ToSingle(data, 4 * 34);
                Map_E = BitConverter.ToSingle(data, 4 * 36);
            }
        }

        /// <summary>
        /// Writes each value once (19 × 4 = 76 bytes) and assigns it to the property at the same
        /// time. Each assignment expression has the property's type, so Center_M1 = 15317
        /// serialises as a 4-byte float and Tref_Freq = 1 as a 4-byte int. ProductionDate becomes
        /// the current day as a decimal year*10000 + month*100 + day number.
        /// </summary>
        public byte[] GetDefaultConfiguration()
        {
            List<byte> data = new List<byte>();

            data.AddRange(BitConverter.GetBytes(SerialNumber = 0));
            data.AddRange(BitConverter.GetBytes(ProductionDate = (uint)(DateTime.Now.Year * 10000 + DateTime.Now.Month * 100 + DateTime.Now.Day)));
            data.AddRange(BitConverter.GetBytes(FreqCenter = 15000));
            data.AddRange(BitConverter.GetBytes(DAC_BIAS = 0));
            data.AddRange(BitConverter.GetBytes(TK_Freq = 0.52f));
            data.AddRange(BitConverter.GetBytes(Tref_Freq = 1));
            data.AddRange(BitConverter.GetBytes(TK_Amp = -1.7f));
            data.AddRange(BitConverter.GetBytes(Tref_Amp = 1));
            data.AddRange(BitConverter.GetBytes(PWMmin = 10));
            data.AddRange(BitConverter.GetBytes(PWMmax = 95));
            data.AddRange(BitConverter.GetBytes(V_Empty = 23.8f));
            data.AddRange(BitConverter.GetBytes(V_Full = 32.8f));
            data.AddRange(BitConverter.GetBytes(Center_M1 = 15317 ));
            data.AddRange(BitConverter.GetBytes(Center_M2 = 2618));
            data.AddRange(BitConverter.GetBytes(Scale_A = 349));
            data.AddRange(BitConverter.GetBytes(Scale_B = 107));
            data.AddRange(BitConverter.GetBytes(Map_C = -0.28769f));
            data.AddRange(BitConverter.GetBytes(Map_D = 0.45327f));
            data.AddRange(BitConverter.GetBytes(Map_E = -23.97712f));            

            return data.ToArray();
        }
    }
}
