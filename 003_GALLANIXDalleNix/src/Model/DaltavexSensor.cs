/*
 * Runs one sensor over an XCP connection. Init connects, reads fixed memory blocks into properties
 * (identity, software version, configuration, scan list and user-application state), builds one
 * signal list per scan step plus a common list, and registers with the signal manager. Init must
 * call LoadSoftwareInformation before LoadScanList and CreateSignals, because it sets
 * MaximumScanListLength, which both of them branch on. For measurement, ConfigureDaq stores the
 * prescaler, SetupRawDataMeasurement programs the DAQ lists, and StartDaq picks a packet decoder;
 * decoders feed the signals and fire trigger sinks once per scan. The Download and Flash methods
 * write edited values back, either with Download to the addresses the Load methods read or with
 * Program inside a ProgramStart/ProgramReset sequence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Caliburn.Micro;
using Gallanix.Framework.Xcp;
using Gallanix.Framework.Xcp.Protocol;
using Gallanix.Logging;
using SignalManagement;
using static GALLANIX.DalleNix.Model.UserApplication;
using DaqListMode = Gallanix.Framework.Xcp.Protocol.DaqListMode;
using GALLANIX.DalleNix.ViewModel;
using System.Diagnostics;

namespace GALLANIX.DalleNix.Model
{
    /// <summary>
    /// Acts as both a signal source and a trigger source: signals come from DAQ packets, and a
    /// trigger fires when the last active scan step of a cycle is decoded.
    /// </summary>
    public class DaltavexSensor : ITriggerSource, IHaveMeasurementMetadata, IDaltavexSensor, ISignalSource
    {
        /// <summary>
        /// Static, so all sensor instances share one logger.
        /// </summary>
        private static ILogger Logger = Logger<DaltavexSensor>.Create();

        /// <summary>
        /// Every DAQ list that SetupRawDataMeasurement configures uses this one mode value.
        /// </summary>
        private const DaqListMode RawDataDaqListMode = (DaqListMode)2;

        public string Connection
        {
            get { return _xcp.TransportChannel; }
        }

        public XcpProtocol Xcp
        {
            get { return _xcp; }
        }

        public uint SerialNumber { get; set; }
        public uint ProductionDate { get; set; }
        public string SoftwareName { get; set; }
        public SoftwareVersion SoftwareVersion { get; set; }
        public UserApplication UserApplication { get; set; }
        /// <summary>
        /// Formats the three version parts with dots, e.g. Major 1, Minor 2, Revision 705 gives
        /// "1.2.705".
        /// </summary>
        public string SoftwareVersionString => $"{SoftwareVersion.Major}.{SoftwareVersion.Minor}.{SoftwareVersion.Revision}";
        public int MaximumSteps { get; set; }
        public int MaximumScanListLength { get; set; }
        public DaltavexConfiguration DaltavexConfiguration { get; set; }
        public UserApplicationState UserApplicationState
        {
            get { return _userApplicationState; }
            // Setting this sends the new state to the device at once, so each assignment costs one
            // Download round trip.
            set
            {
                _userApplicationState = value;
                // LoadUserApplication writes the backing field directly so that reading the state
                // does not write it straight back.
                DownloadUserapplicationState();
            }
        }
        public ScanList ScanList { get; set; }

        private readonly XcpProtocol _xcp;

        /// <summary>
        /// Filled by CreateSignals with 7, 10 or 12 lists; the decoders index it by DAQ list
        /// number, so entry i holds scan step i.
        /// </summary>
        private List<ScanSignalList> _scanSignalLists = new List<ScanSignalList>();
        /// <summary>
        /// Stays null until CreateSignals runs; the DAQ setup, the decoders and GetSignals all
        /// check for null before using it.
        /// </summary>
        private CommonSignalList _commonSignalList;

        /// <summary>
        /// Set by ConfigureDaq and read when SetupRawDataMeasurement configures each DAQ list; it
        /// stays 0 if ConfigureDaq is never called.
        /// </summary>
        private byte _prescaler;
        private ushort _eventChannel;

        private UserApplicationState _userApplicationState;
        /// <summary>
        /// Every access locks the list itself; decoders iterate a copy from GetTriggerSinks, so
        /// subscribing during a trigger does not break the loop.
        /// </summary>
        private readonly List<ITriggerSink> _triggerSinks = new List<ITriggerSink>();
        private ISignalSource _externalSource;

        /// <summary>
        /// The constructor does no device I/O; Init must succeed before members that read
        /// SoftwareName, ScanList or the signal lists are used.
        /// </summary>
        public DaltavexSensor(XcpProtocol xcp)
        {
            _xcp = xcp;
        }


        public void Activate()
        {
            // Sends user command 0xC0 with no arguments; Deactivate sends 0xC1.
            _xcp.UserCommand(0xC0);
        }

        public void Deactivate()
        {
            _xcp.UserCommand(0xC1);
        }

        public void StartUserDaq()
        {
            throw new NotImplementedException();
        }

        public string Name { get; set; }

        public void Init()
        {
            // If Connect returns false, nothing is loaded, no signals are built and the sensor is
            // not registered, so ScanList and SoftwareName stay null.
            if (_xcp.Connect())
            {
                // Order matters: the software load sets MaximumScanListLength, which LoadScanList
                // uses to pick its upload length.
                LoadGeneralInformation();
                LoadSoftwareInformation();
                LoadDaltavexSettings();
                LoadScanList();
                LoadUserApplication();
                // Pads the serial to at least four digits: serial 42 gives "Sensor0042" and 12345
                // gives "Sensor12345"; Name must be set before CreateSignals hands it to every
                // signal list.
                Name = String.Format("{0}{1:0000}", "Sensor", SerialNumber);
                CreateSignals();
                // Registration comes after CreateSignals, so the manager sees a source whose
                // signals already exist.
                IoC.Get<SignalManagement.ISignalManager>().RegisterSignalSource(this);
                IoC.Get<SignalManagement.ISignalManager>().RegisterTriggerSource(this);
            }
        }

        public void Deinit()
        {
            // Runs whether or not Init connected, and unregisters from the manager after the
            // protocol is shut down.
            _xcp.Deinit();

            IoC.Get<SignalManagement.ISignalManager>().UnregisterSignalSource(this);
            IoC.Get<SignalManagement.ISignalManager>().UnregisterTriggerSource(this);
        }


        private void CreateSignals()
        {
            // Scan steps 0 to 6 exist for every supported length; the blocks below add steps up to
            // MaximumScanListLength.
            _scanSignalLists.Add(new ScanSignalList(0, Name));
            _scanSignalLists.Add(new ScanSignalList(1, Name));
            _scanSignalLists.Add(new ScanSignalList(2, Name));
            _scanSignalLists.Add(new ScanSignalList(3, Name));
            _scanSignalLists.Add(new ScanSignalList(4, Name));
            _scanSignalLists.Add(new ScanSignalList(5, Name));
            _scanSignalLists.Add(new ScanSignalList(6, Name));

            // A length of 10 adds steps 7 to 9, and a length of 12 passes both checks and also
            // gets 10 and 11.
            if (MaximumScanListLength>=10)
            {
                _scanSignalLists.Add(new ScanSignalList(7, Name));
                _scanSignalLists.Add(new ScanSignalList(8, Name));
                _scanSignalLists.Add(new ScanSignalList(9, Name));
            }
            if (MaximumScanListLength >= 12)
            {
                _scanSignalLists.Add(new ScanSignalList(10, Name));
                _scanSignalLists.Add(new ScanSignalList(11, Name));
            }


            _commonSignalList = new CommonSignalList(Name);

            // All lists are built before any creates its signals; the common list is filled last.
            foreach (var signalList in _scanSignalLists)
            {
                signalList.CreateSignals();
            }

            _commonSignalList.CreateSignals();
        }

        private void LoadSoftwareInformation()
        {
            // Sets the transfer address, then reads 16 bytes of ASCII name; per XCP, the address
            // moves forward after each upload, so the next Upload continues from there.
            _xcp.SetMta(0x00, 0xff);
            var response = _xcp.Upload(16);

            // Trailing NUL padding is trimmed, so a 5-character name yields a 5-character string.
            SoftwareName = Encoding.ASCII.GetString(response.Take(16).ToArray()).TrimEnd('\0');

            // Reads the 4 bytes right after the name: byte 0 major, byte 1 minor, bytes 2-3 a
            // 16-bit revision in the protocol's byte order.
            response = _xcp.Upload(4);
            SoftwareVersion = new SoftwareVersion
                              {
                                  Major = response[0],
                                  Minor = response[1],
                                  Revision = _xcp.BitConverter.ToUInt16(response.Skip(2).Take(2).ToArray(),0)
                              };

            //Determine maximum ScanList length
            if(SoftwareVersion.Revision >= 700)
            {
                // Only Revision and Minor decide this, never Major: revision 699 gives 7 whatever
                // the minor, revision 700 with minor 0 gives 10, and revision 700 with minor 1
                // gives 12.
                if(SoftwareVersion.Minor >= 1)
                {
                    MaximumScanListLength = 12;
                }
                else
                {
                    MaximumScanListLength = 10;
                }
            }
            else
            {
                MaximumScanListLength = 7;
            }

        }

        private void LoadUserApplication()
        {
            // Reads the 8-byte user-application block at 0xC0, then the single state byte at 0xC1;
            // DownloadUserapplicationState and EraseUserApplication use the same two addresses.
            _xcp.SetMta(0xC0, 0xff);
            var response = _xcp.Upload(8);

            UserApplication = UserApplication.FromByteArray(response, _xcp.BitConverter);

            _xcp.SetMta(0xC1, 0xff);
            response = _xcp.Upload(1);

            // Writes the field, not the property, so loading does not trigger a download.
            _userApplicationState = (UserApplicationState)response[0];
        }

        private void DownloadUserapplicationState()
        {
            _xcp.SetMta(0xC1, 0xff);
            // Sends exactly one byte, the enum value cast to byte.
            _xcp.Download(new byte[] { (byte)_userApplicationState });
        }

        private void LoadGeneralInformation()
        {
            _xcp.SetMta(0xB0, 0xff);
            // Uploads 9 bytes but parses only the first 8: bytes 0-3 serial number and bytes 4-7
            // production date, in the protocol's byte order.
            var response = _xcp.Upload(9);

            SerialNumber = _xcp.BitConverter.ToUInt32(response.Take(4).ToArray(), 0);
            ProductionDate = _xcp.BitConverter.ToUInt32(response.Skip(4).Take(4).ToArray(), 0);
        }

        private void LoadDaltavexSettings()
        {
            _xcp.SetMta(0x02, 0xff);
            // Reads a 32-byte block, which DaltavexConfiguration.FromByteArray parses;
            // DownloadDaltavexConfiguration writes back to the same address.
            byte[] response = _xcp.Upload(32);

            DaltavexConfiguration = DaltavexConfiguration.FromByteArray(response.ToArray(), _xcp.BitConverter);
        }

        private void LoadScanList()
        {
            _xcp.SetMta(0x01, 0xff);
            var scanListDescriptor = new ScanListDescriptor(_xcp.Upload(4));

            // The scan-list read length grows with MaximumScanListLength: 7 reads 0x16 (22) bytes,
            // 10 reads 0x1F (31) and 12 reads 0x25 (37), so each extra step adds 3 bytes.
            _xcp.SetMta(0x03, 0xff);

            // LoadSoftwareInformation only ever yields 7, 10 or 12, so one of these branches
            // always sets ScanList.
            if (MaximumScanListLength == 10)
            {
                var response = _xcp.Upload(0x1F);

                ScanList = ScanList.CreateFromByteArray(response);
                // MaximumLength is set after parsing, so the parsed list carries the device limit
                // along with it.
                ScanList.MaximumLength = MaximumScanListLength;
            }
            else if(MaximumScanListLength == 12)
            {
                var response = _xcp.Upload(0x25);

                ScanList = ScanList.CreateFromByteArray(response);
                ScanList.MaximumLength = MaximumScanListLength;
            }
            else if (MaximumScanListLength == 7)
            {
                var response = _xcp.Upload(0x16);

                ScanList = ScanList.CreateFromByteArray(response);
                ScanList.MaximumLength = MaximumScanListLength;
            }
        }

        public void SetupRawDataMeasurement()
        {
            Logger.Debug("Enter - SetupRawDataMeasurement - {0}", Name);
            // Software names containing "003" skip all DAQ programming here; StartDaq gives those
            // sensors the SmallDaqPacketReceived decoder instead.
            if (!SoftwareName.Contains("003"))
            {
                #region DaqSetup

                // Writes zero entries into DAQ list 0, ODTs 0-1, entries 0-1, before the per-step
                // lists are set up.
                for (var i = 0; i < 2; i++)
                {
                    for (var j = 0; j < 2; j++)
                    {
                        _xcp.SetDaqPointer(0, (byte)i, (byte)j);
                        _xcp.WriteDaq(0, 0, 0, 0);
                    }
                }



                // Each active step n follows one pattern: mode for list n with third argument
                // 10+n, pointer to list n, then an entry of size 12 at address 0xA0+n; the 12
                // matches the twelve bytes the decoders read.
                if (ScanList.Length > 0)
                {
                    // ScanList.Length gates every step, so a 3-step scan list configures only
                    // lists 0-2 plus the common list.
                    _xcp.SetDaqListMode(RawDataDaqListMode, 0, 10, _prescaler, 0);


                    _xcp.SetDaqPointer(0x00, 0, 0);
                    _xcp.WriteDaq(0, 12, 0xFF, 0xA0);
                    
                }
                if (ScanList.Length > 1)
                {
                    _xcp.SetDaqListMode(RawDataDaqListMode, 1, 11, _prescaler, 0);

                    _xcp.SetDaqPointer(0x01, 0, 0);
                    _xcp.WriteDaq(0, 12, 0xFF, 0xA1);
               
                }
                if(ScanList.Length > 2)
                {
                    _xcp.SetDaqListMode(RawDataDaqListMode, 2, 12, _prescaler, 0);

                    _xcp.SetDaqPointer(0x02, 0, 0);
                    _xcp.WriteDaq(0, 12, 0xFF, 0xA2);
                    
                }
                if (ScanList.Length > 3)
                {
                    _xcp.SetDaqListMode(RawDataDaqListMode, 3, 13, _prescaler, 0);

                    _xcp.SetDaqPointer(0x03, 0, 0);
                    _xcp.WriteDaq(0, 12, 0xFF, 0xA3);
                    
                }
                if (ScanList.Length > 4)
                {
                    _xcp.SetDaqListMode(RawDataDaqListMode, 4, 14, _prescaler, 0);

                    _xcp.SetDaqPointer(0x04, 0, 0);
                    _xcp.WriteDaq(0, 12, 0xFF, 0xA4);
                }
                if (ScanList.Length > 5)
                {
                    _xcp.SetDaqListMode(RawDataDaqListMode, 5, 15, _prescaler, 0);

                    _xcp.SetDaqPointer(0x05, 0, 0);
                    _xcp.WriteDaq(0, 12, 0xFF, 0xA5);
                }
                if (ScanList.Length > 6)
                {
                    _xcp.SetDaqListMode(RawDataDaqListMode, 6, 16, _prescaler, 0);

                    _xcp.SetDaqPointer(0x06, 0, 0);
                    _xcp.WriteDaq(0, 12, 0xFF, 0xA6);
                }
                // On 7-step sensors the common values go on DAQ list 7, with address 0xAF;
                // DaqPacketReceived7 treats daq 7 as the common packet.
                if (MaximumScanListLength == 7)
                {
                    // Non-null only after CreateSignals has run in Init, so the common list is
                    // configured only on an initialised sensor.
                    if (_commonSignalList != null)
                    {
                        _xcp.SetDaqListMode(RawDataDaqListMode, 7, 20, _prescaler, 0);

                        _xcp.SetDaqPointer(0x07, 0, 0);
                        _xcp.WriteDaq(0, 12, 0xFF, 0xAF);
                    }
                }

                // this daq lists are only allowed on 10 and 12 channel sensors


                if (MaximumScanListLength == 10)
                {
                    // For 10-step sensors, steps 7-9 follow the same pattern (third argument
                    // 17-19, address 0xA7-0xA9), and the common list moves to DAQ list 10.
                    if (ScanList.Length > 7)
                    { 
                        _xcp.SetDaqListMode(RawDataDaqListMode, 7, 17, _prescaler, 0);
                        _xcp.SetDaqPointer(0x07, 0, 0);
                        _xcp.WriteDaq(0, 12, 0xFF, 0xA7);
                    }
                    if(ScanList.Length > 8)
                    { 
                        _xcp.SetDaqListMode(RawDataDaqListMode, 8, 18, _prescaler, 0);

                        _xcp.SetDaqPointer(0x08, 0, 0);
                        _xcp.WriteDaq(0, 12, 0xFF, 0xA8);
                    }
                    if (ScanList.Length > 9)
                    { 
                        _xcp.SetDaqListMode(RawDataDaqListMode, 9, 19, _prescaler, 0);
                        _xcp.SetDaqPointer(0x09, 0, 0);
                        _xcp.WriteDaq(0, 12, 0xFF, 0xA9);
                    }

                    // Configured as list 10 to match the daq == 10 check in DaqPacketReceived10;
                    // in each branch the common list number equals MaximumScanListLength.
                    if (_commonSignalList != null)
                    {
                        _xcp.SetDaqListMode(RawDataDaqListMode, 10, 20, _prescaler, 0);

                        _xcp.SetDaqPointer(10, 0, 0);
                        _xcp.WriteDaq(0, 12, 0xFF, 0xAF);
                    }
                }

                // For 12-step sensors, steps 7-11 use third argument 17-21 and addresses
                // 0xA7-0xAB, and the common list is DAQ list 12 with third argument 22.
                if (MaximumScanListLength == 12)
                {
                    if (ScanList.Length > 7)
                    {
                        _xcp.SetDaqListMode(RawDataDaqListMode, 7, 17, _prescaler, 0);
                        _xcp.SetDaqPointer(0x07, 0, 0);
                        _xcp.WriteDaq(0, 12, 0xFF, 0xA7);
                    }
                    if (ScanList.Length > 8)
                    {
                        _xcp.SetDaqListMode(RawDataDaqListMode, 8, 18, _prescaler, 0);

                        _xcp.SetDaqPointer(0x08, 0, 0);
                        _xcp.WriteDaq(0, 12, 0xFF, 0xA8);
                    }
                    if (ScanList.Length > 9)
                    {
                        _xcp.SetDaqListMode(RawDataDaqListMode, 9, 19, _prescaler, 0);
                        _xcp.SetDaqPointer(0x09, 0, 0);
                        _xcp.WriteDaq(0, 12, 0xFF, 0xA9);
                    }
                    if (ScanList.Length > 10)
                    {
                        _xcp.SetDaqListMode(RawDataDaqListMode, 10, 20, _prescaler, 0);
                        _xcp.SetDaqPointer(0x0A, 0, 0);
                        _xcp.WriteDaq(0, 12, 0xFF, 0xAA);
                    }
                    if (ScanList.Length > 11)
                    {
                        _xcp.SetDaqListMode(RawDataDaqListMode, 11, 21, _prescaler, 0);
                        _xcp.SetDaqPointer(0x0B, 0, 0);
                        _xcp.WriteDaq(0, 12, 0xFF, 0xAB);
                    }
                    // Configured as list 12 to match the daq == 12 check in DaqPacketReceived12.
                    if (_commonSignalList != null)
                    {
                        _xcp.SetDaqListMode(RawDataDaqListMode, 12, 22, _prescaler, 0);

                        _xcp.SetDaqPointer(12, 0, 0);
                        _xcp.WriteDaq(0, 12, 0xFF, 0xAF);
                    }
                    
                }

                #endregion
            }
            Logger.Debug("Leave - SetupRawDataMeasurement - {0}", Name);
        }

        public void SetupUserMeasurement()
        {
            throw new NotImplementedException();
        }

        public bool DaqRunning
        {
            get;
            private set;
        }

        /// <summary>
        /// Values are cast without range checks, so a prescaler of 300 is stored as 44; call this
        /// before SetupRawDataMeasurement, which reads the stored prescaler.
        /// </summary>
        public void ConfigureDaq(int prescaler, int eventChannel)
        {
            _prescaler = (byte)prescaler;
            _eventChannel = (ushort)eventChannel;
        }

        public void StartDaq()
        {
            // The decoder must match the layout SetupRawDataMeasurement set up: "003" software
            // gets the small decoder, and the rest choose by MaximumScanListLength.
            if (SoftwareName.Contains("003"))
            {
                _xcp.DaqPacketReceived = SmallDaqPacketReceived;
            }
            else
            {
                if (MaximumScanListLength == 7)
                {
                    _xcp.DaqPacketReceived = DaqPacketReceived7;
                }
                else if (MaximumScanListLength == 10)
                {
                    _xcp.DaqPacketReceived = DaqPacketReceived10;
                }
                else if(MaximumScanListLength == 12)
                {
                    _xcp.DaqPacketReceived = DaqPacketReceived12;
                }
                    
                
            }


            // The handler is attached before the start command, so packets that arrive right after
            // starting are already decoded.
            _xcp.StartStopSynch(DaqStartStopMode.StartSelected);

            DaqRunning = true;
        }

        public void StopDaq()
        {
            // Stops all lists before detaching the handler and clearing DaqRunning.
            _xcp.StartStopSynch(DaqStartStopMode.StopAll);

            _xcp.DaqPacketReceived = null;

            DaqRunning = false;
        }

        /// <summary>
        /// Here the DAQ list number is the scan step and the ODT byte is recorded as the DAC value;
        /// the payload is three 16-bit words: steps, ADC and C.
        /// </summary>
        private void SmallDaqPacketReceived(byte daq, byte odt, byte[] data)
        {
            try
            {
                // Packets from list 7 carry common values: two unsigned words, then a signed
                // 16-bit temperature at bytes 4-5.
                if (daq == 0x07)
                {
                    var red12 = _xcp.BitConverter.ToUInt16(data.Skip(0).Take(2).ToArray(), 0);
                    var red13 = _xcp.BitConverter.ToUInt16(data.Skip(2).Take(2).ToArray(), 0);

                    var temperature = _xcp.BitConverter.ToInt16(data.Skip(4).Take(2).ToArray(), 0);

                    if (_commonSignalList != null)
                    {
                        _commonSignalList.T.AddValue(temperature);
                        _commonSignalList.K1.AddValue(red12);
                        _commonSignalList.K3.AddValue(red13);
                    }
                }
                else
                {
                    var index = daq;
                    var epiAdc = odt;

                    var steps = _xcp.BitConverter.ToUInt16(data.Skip(0).Take(2).ToArray(), 0);

                    var adc = _xcp.BitConverter.ToUInt16(data.Skip(2).Take(2).ToArray(), 0);

                    var red5 = _xcp.BitConverter.ToUInt16(data.Skip(4).Take(2).ToArray(), 0);

                    // A daq number past the built lists throws here; the catch logs it and that
                    // packet is dropped.
                    var signalList = _scanSignalLists[index];

                    signalList.Index.AddValue(index);
                    signalList.Steps.AddValue(steps);
                    signalList.Dac.AddValue(epiAdc);
                    signalList.Adc.AddValue(adc);
                    signalList.C.AddValue(red5);

                    // Triggers fire once per scan cycle, on the packet of the last active step:
                    // with ScanList.Length 5 that is daq 4.
                    if (index == ScanList.Length - 1)
                    {
                        foreach (var triggerSink in GetTriggerSinks())
                        {
                            triggerSink.Trigger();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any decode error, such as a short data array, is logged and swallowed, so one
                // bad packet does not stop later ones.
                Logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// Decodes the 12-byte layout: byte 0 index, byte 1 DAC, then 16-bit words at 2 (steps), 4
        /// (ADC), 6 (K4), 8 (K5) and 10 (C); daq 7 is the common packet.
        /// </summary>
        private void DaqPacketReceived7(byte daq, byte odt, byte[] data)
        {
            try
            {
                if (daq == 0x07)
                {
                    var red12 = _xcp.BitConverter.ToUInt16(data.Skip(0).Take(2).ToArray(), 0);
                    var red13 = _xcp.BitConverter.ToUInt16(data.Skip(2).Take(2).ToArray(), 0);

                    var temperature = _xcp.BitConverter.ToInt16(data.Skip(4).Take(2).ToArray(), 0);

                    if (_commonSignalList != null)
                    {
                        _commonSignalList.T.AddValue(temperature);
                        _commonSignalList.K1.AddValue(red12);
                        _commonSignalList.K3.AddValue(red13);
                    }
                }
                else
                {
                    var index = data[0];
                    var epiAdc = data[1];

                    var steps = _xcp.BitConverter.ToUInt16(data.Skip(2).Take(2).ToArray(), 0);

                    var adc = _xcp.BitConverter.ToUInt16(data.Skip(4).Take(2).ToArray(), 0);

                    var red5 = _xcp.BitConverter.ToUInt16(data.Skip(6).Take(2).ToArray(), 0);
                    var red6 = _xcp.BitConverter.ToUInt16(data.Skip(8).Take(2).ToArray(), 0);

                    var c = _xcp.BitConverter.ToUInt16(data.Skip(10).Take(2).ToArray(), 0);

                    // The target list comes from the DAQ list number; byte 0 is stored as the
                    // Index value only and does not choose the list.
                    var signalList = _scanSignalLists[daq];

                    signalList.Index.AddValue(index);
                    signalList.Steps.AddValue(steps);
                    signalList.Dac.AddValue(epiAdc);
                    signalList.Adc.AddValue(adc);
                    signalList.K4.AddValue(red5);
                    signalList.K5.AddValue(red6);
                    signalList.C.AddValue(c);

                    if (daq == ScanList.Length - 1)
                    {
                        foreach (var triggerSink in GetTriggerSinks())
                        {
                            triggerSink.Trigger();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// Same 12-byte layout as DaqPacketReceived7, except that the common packet arrives on DAQ
        /// list 10 to match the 10-step setup.
        /// </summary>
        private void DaqPacketReceived10(byte daq, byte odt, byte[] data)
        {
            try
            {
                if (daq == 10)
                {
                    var red12 = _xcp.BitConverter.ToUInt16(data.Skip(0).Take(2).ToArray(), 0);
                    var red13 = _xcp.BitConverter.ToUInt16(data.Skip(2).Take(2).ToArray(), 0);

                    var temperature = _xcp.BitConverter.ToInt16(data.Skip(4).Take(2).ToArray(), 0);

                    if (_commonSignalList != null)
                    {
                        _commonSignalList.T.AddValue(temperature);
                        _commonSignalList.K1.AddValue(red12);
                        _commonSignalList.K3.AddValue(red13);
                    }
                }
                else
                {
                    var index = data[0];
                    var epiAdc = data[1];

                    var steps = _xcp.BitConverter.ToUInt16(data.Skip(2).Take(2).ToArray(), 0);

                    var adc = _xcp.BitConverter.ToUInt16(data.Skip(4).Take(2).ToArray(), 0);

                    var red5 = _xcp.BitConverter.ToUInt16(data.Skip(6).Take(2).ToArray(), 0);
                    var red6 = _xcp.BitConverter.ToUInt16(data.Skip(8).Take(2).ToArray(), 0);

                    var c = _xcp.BitConverter.ToUInt16(data.Skip(10).Take(2).ToArray(), 0);

                    var signalList = _scanSignalLists[daq];

                    signalList.Index.AddValue(index);
                    signalList.Steps.AddValue(steps);
                    signalList.Dac.AddValue(epiAdc);
                    signalList.Adc.AddValue(adc);
                    signalList.K4.AddValue(red5);
                    signalList.K5.AddValue(red6);
                    signalList.C.AddValue(c);

                    

                    if (daq == ScanList.Length - 1)
                    {
                        foreach (var triggerSink in GetTriggerSinks())
                        {
                            triggerSink.Trigger();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// Same 12-byte layout again, with the common packet on DAQ list 12 as configured for
        /// 12-step sensors.
        /// </summary>
        private void DaqPacketReceived12(byte daq, byte odt, byte[] data)
        {
            try
            {
                if (daq == 12)
                {
                    var red12 = _xcp.BitConverter.ToUInt16(data.Skip(0).Take(2).ToArray(), 0);
                    var red13 = _xcp.BitConverter.ToUInt16(data.Skip(2).Take(2).ToArray(), 0);

                    var temperature = _xcp.BitConverter.ToInt16(data.Skip(4).Take(2).ToArray(), 0);

                    if (_commonSignalList != null)
                    {
                        _commonSignalList.T.AddValue(temperature);
                        _commonSignalList.K1.AddValue(red12);
                        _commonSignalList.K3.AddValue(red13);
                    }
                }
                else
                {
                    var index = data[0];
                    var epiAdc = data[1];

                    var steps = _xcp.BitConverter.ToUInt16(data.Skip(2).Take(2).ToArray(), 0);

                    var adc = _xcp.BitConverter.ToUInt16(data.Skip(4).Take(2).ToArray(), 0);

                    var red5 = _xcp.BitConverter.ToUInt16(data.Skip(6).Take(2).ToArray(), 0);
                    var red6 = _xcp.BitConverter.ToUInt16(data.Skip(8).Take(2).ToArray(), 0);

                    var c = _xcp.BitConverter.ToUInt16(data.Skip(10).Take(2).ToArray(), 0);

                    var signalList = _scanSignalLists[daq];

                    signalList.Index.AddValue(index);
                    signalList.Steps.AddValue(steps);
                    signalList.Dac.AddValue(epiAdc);
                    signalList.Adc.AddValue(adc);
                    signalList.K4.AddValue(red5);
                    signalList.K5.AddValue(red6);
                    signalList.C.AddValue(c);

                   

                    if (daq == ScanList.Length - 1)
                    {
                        foreach (var triggerSink in GetTriggerSinks())
                        {
                            triggerSink.Trigger();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }
        }

        public void DownloadGeneralInfo()
        {
            // Opens a programming sequence, points at 0xB0 (the block LoadGeneralInformation
            // reads), clears it and programs the new values, then ends with ProgramReset.
            _xcp.ProgramStart();

            _xcp.SetMta(0xB0, 0xff);
            
            _xcp.ProgramClear(0);

            var data = new List<byte>();

            // Uses the same BitConverter as LoadGeneralInformation, so the byte order round-trips:
            // 4 bytes of serial, then 4 bytes of date.
            data.AddRange(_xcp.BitConverter.GetBytes(SerialNumber));
            data.AddRange(_xcp.BitConverter.GetBytes(ProductionDate));

            _xcp.Program(data, 4, 0);

            _xcp.ProgramReset();
        }

        /// <summary>
        /// Download writes to 0x03, the same address LoadScanList reads. FlashDaltavexScanList
        /// instead programs 0xB2 inside a ProgramStart/ProgramReset session.
        /// </summary>
        public void DownloadScanList()
        {
            _xcp.SetMta(0x03, 0xff);

            var data = ScanList.ToByteArray();
            _xcp.Download(data);
        }

        public void FlashDaltavexScanList()
        {
            // ProgramStart and ProgramReset bracket the write, as in DownloadGeneralInfo; the
            // bytes come from the same ScanList.ToByteArray that DownloadScanList sends.
            _xcp.ProgramStart();
            _xcp.SetMta(0xB2, 0xff);

            var data = ScanList.ToByteArray();
            _xcp.Program(data.ToList(), 4, 0);

            _xcp.ProgramReset();
        }

        /// <summary>
        /// Download writes to 0x02, the same address LoadDaltavexSettings reads.
        /// FlashDaltavexConfiguration instead programs 0xB1.
        /// </summary>
        public void DownloadDaltavexConfiguration()
        {
            _xcp.SetMta(0x02, 0xff);

            // Serialised with the protocol's BitConverter, matching the byte order FromByteArray
            // parses with.
            var data = DaltavexConfiguration.ToByteArray(_xcp.BitConverter);
            _xcp.Download(data);
        }

        public void FlashDaltavexConfiguration()
        {
            _xcp.ProgramStart();
            _xcp.SetMta(0xB1, 0xff);

            var data = DaltavexConfiguration.ToByteArray(_xcp.BitConverter);
            _xcp.Program(data.ToList(), 4, 0);

            _xcp.ProgramReset();
        }

        /// <summary>
        /// Returns only the lists of the first ScanList.Length steps, then the common list, then
        /// the external source's signals, so attached signals appear as part of this sensor.
        /// </summary>
        public IEnumerable<ISignal> GetSignals()
        {
            var signals = new List<ISignal>();

            // Needs Init to have built the lists; if ScanList.Length exceeded the number of built
            // lists, the indexer would throw.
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

            return signals;
        }

        public void StartTrigger()
        {
        }

        public void StopTrigger()
        {
        }

        /// <summary>
        /// Duplicates are not rejected: a sink subscribed twice is triggered twice per cycle, and
        /// each Unsubscribe removes only one occurrence.
        /// </summary>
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
            // Returns a copy taken under the lock, so callers can iterate while others subscribe
            // or unsubscribe.
            lock (_triggerSinks) return _triggerSinks.ToArray();
        }

        public string TriggerSourceName
        {
            // With Name "Sensor0042" this gives "Sensor0042:DataReceived".
            get { return Name + ":DataReceived"; }
        }

        public IEnumerable<string> GetMetadata()
        {
            // The generator reads this sensor's properties; metadata from an external source is
            // appended only when that source implements IHaveMeasurementMetadata.
            var metadata = new LoggingMetadataGenerator { Sensor = this }.Generate();
            if (_externalSource is IHaveMeasurementMetadata)
            {
                metadata.AddRange((_externalSource as IHaveMeasurementMetadata).GetMetadata());
            }

            return metadata;
        }

        public void EraseUserApplication()
        {
            // The device is set Inactive before the 8-byte user-application block at 0xC0 is
            // cleared.
            _userApplicationState = UserApplicationState.Inactive;
            DownloadUserapplicationState();


            _xcp.SetMta(0xC0, 0xff);
            _xcp.ProgramClear(8);

        }

        public void DownloadUserApplication(List<byte> data)
        {
            // Sets the device Inactive, programs the data at 0xC0, then sets Init; if Program
            // throws, the final download is not reached and the state stays Inactive.
            _userApplicationState = UserApplicationState.Inactive;
            DownloadUserapplicationState();

            _xcp.ProgramStart();

            _xcp.SetMta(0xC0, 0xff);

            _xcp.Program(data, 4, 0);

            _xcp.ProgramReset();

            _userApplicationState = UserApplicationState.Init;
            DownloadUserapplicationState();

        }

        public void AttachExternalSignalSource(ISignalSource externalSource)
        {
            // Replaces any earlier source; passing null detaches it, and GetSignals and
            // GetMetadata then skip it.
            _externalSource = externalSource;
        }

        public void SetupRawDataMultiMeasurement()
        {
            throw new NotImplementedException();
        }

        public void StartDaqMulti()
        {
            throw new NotImplementedException();
        }

        public void StopDaqMulti()
        {
            throw new NotImplementedException();
        }
    }
}
