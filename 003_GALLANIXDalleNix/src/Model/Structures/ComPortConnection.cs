/*
 * Finds USB serial converters through WMI, maps each to its COM port through the registry, and
 * probes the port with several XCP connection variants to read a device name. ReadComPorts drives
 * the flow: for each matching USB hub entry it calls Search, which calls ComPortName and then
 * GetConnectedSensorName, which tries ReadSensorName with variations 0 to 4 until one returns a
 * non-empty name. Devices that answer are added to Devices and republished to the shell view model
 * as the scan goes. The serial port, transport and XCP protocol fields are shared by all probe
 * attempts, and each attempt replaces them.
 */
using System.Collections.Generic;
using Caliburn.Micro;
using Gallanix.Framework.Xcp.Protocol;
using System;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using GALLANIX.DalleNix.ViewModel;
using System.IO.Ports;
using Gallanix.Framework.Xcp.Transport;
using System.Text;

namespace GALLANIX.DalleNix.Model.Structures
{
    /// <summary>
    /// Holds the detected devices and the serial/XCP objects of the most recent probe; built with
    /// the shell view model so progress and results can be pushed to the UI.
    /// </summary>
    public class ComPortConnection : PropertyChangedBase
    {
        private readonly ShellViewModel _shellViewModel;
        private Rs232OneWireTransport _transportOneWire;
        private Rs232XTransport _transportTwoWire;
        private XcpProtocol _xcp;
        /// <summary>
        /// Replaced by every ReadSensorName call, so after a scan it refers to the port of the last
        /// variation that was tried; Search reads its BaudRate from here.
        /// </summary>
        private SerialPort _serialPort;
        /// <summary>
        /// Setter raises change notification, but ReadComPorts adds to the existing list in place,
        /// so additions alone do not notify; the shell's USBDevices copy is what gets refreshed.
        /// </summary>
        public List<ComPortData> Devices
        {
            get { return _devices; }
            set
            {
                _devices = value;
                NotifyOfPropertyChange(() => Devices);
            }
        }
        private List<ComPortData> _devices = new List<ComPortData>();
        public ComPortConnection(ShellViewModel shellViewModel)
        {
            _shellViewModel = shellViewModel;
        }
        /// <summary>
        /// The WMI query runs synchronously on the calling thread, while probing and all shell
        /// updates run on the returned thread-pool task; callers that need the final list must
        /// await it.
        /// </summary>
        public Task ReadComPorts()
        {
            using (ManagementObjectSearcher mosUsb = new ManagementObjectSearcher("Select * From Win32_USBHub"))
            {
                // Cleared on the calling thread before probing starts, but Devices itself is not
                // cleared, so entries added by earlier calls are copied into the new collection
                // again.
                _shellViewModel.USBDevices = new BindableCollection<ComPortData>();

                // Get executes the query here, before the using block disposes the searcher; the
                // task only enumerates the already-fetched collection.
                var collectionUsb = mosUsb.Get();
                return Task.Run(() =>
                {
                    // IsDetecting brackets the whole scan, and Refresh is called after each change
                    // so bound views update.
                    _shellViewModel.IsDetecting = true;
                    _shellViewModel.Refresh();

                    foreach (ManagementBaseObject device in collectionUsb)
                    {
                        // Only hub entries whose description contains this text are probed; all
                        // other USB devices are skipped.
                        if (device.GetPropertyValue("Description").ToString().Contains("USB Serial Converter"))
                        {
                            ComPortData datum = Search(device);
                            // An empty name means none of the five probe variants got an answer,
                            // so the device is left out of the list.
                            if (datum.ConnectedDeviceName != "")
                            {
                                Devices.Add(datum);
                                // A new BindableCollection is built from Devices after each hit,
                                // so the UI shows devices one by one as they are found rather than
                                // at the end.
                                _shellViewModel.USBDevices = new BindableCollection<ComPortData>(Devices);
                                _shellViewModel.Refresh();
                            }
                        }
                    }

                    _shellViewModel.IsDetecting = false;
                    _shellViewModel.Refresh();
                });
            }
        }

        /// <summary>
        /// Resolves the COM port for one WMI device and probes it; BaudRate is taken from whichever
        /// serial port the last probe variant created, or 0 if none was created.
        /// </summary>
        public ComPortData Search(ManagementBaseObject device)
        {
            string comPort = ComPortName(device.GetPropertyValue("DeviceID").ToString());
            var name = GetConnectedSensorName(comPort);

            ComPortData datum = new ComPortData
            {
                DeviceID = device.GetPropertyValue("DeviceID").ToString(),
                ConnectedDeviceName = name,
                Description = device.GetPropertyValue("Description").ToString(),
                ComPort = comPort,
                BaudRate = _serialPort?.BaudRate ?? 0,
                CanConnect = false
            };
            return datum;
        }

        /// <summary>
        /// Converts a USB DeviceID into the port name stored under the FTDIBUS registry key. For a
        /// DeviceID such as USB\VID_AAAA&amp;PID_BBBB\SER1 the match text becomes
        /// VID_AAAA+PID_BBBB+SER1, and the first subkey whose name contains it supplies PortName
        /// from its 0000\Device Parameters key.
        /// </summary>
        public string ComPortName(string deviceID)
        {
            // Expects at least one '&' and a backslash on each side of it; an ID without them
            // throws from the indexing below.
            var deviceIdParts = deviceID.Split('&');
            string usbClass = deviceIdParts[0].Split('\\')[1];
            string subClass = deviceIdParts[1].Split('\\')[0];

            var regPath = $"^{usbClass}.{subClass}";
            var regex = new System.Text.RegularExpressions.Regex(regPath, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            var names = new List<string>();

            Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\FTDIBUS");

            foreach (var subKeyName in rk.GetSubKeyNames())
            {
                // Containment rather than equality is used, so the registry subkey name may carry
                // extra text around the converted ID.
                if (subKeyName.Contains(deviceID.Replace("USB\\", "").Replace("\\", "+").Replace("&", "+")))
                {
                    return rk.OpenSubKey(subKeyName + "\\0000\\Device Parameters").GetValue("PortName").ToString();
                }
            }
            // Empty string when no FTDIBUS subkey matches; the probes then run against an empty
            // port name.
            return "";
        }
        /// <summary>
        /// Tries the five probe variants in order 0 to 4 and returns the first non-empty name, or
        /// empty if all fail. A 100 ms pause precedes each attempt, so a port that never answers
        /// costs at least 500 ms plus each variant's own timeouts.
        /// </summary>
        public string GetConnectedSensorName(string comPort)
        {
            string connectedDevice = "";

            for (int i = 0; i < 5; ++i)
            {
                Thread.Sleep(100);
                connectedDevice = ReadSensorName(i, comPort);
                if (connectedDevice != "")
                {
                    break;
                }
            }

            return connectedDevice;
        }

        /// <summary>
        /// Runs one probe variant on the port and returns an optional prefix plus the name read, or
        /// empty on any exception. Each variant builds a new SerialPort, transport and XcpProtocol,
        /// connects, optionally unlocks with a seed/key exchange, sets the memory transfer address
        /// and uploads 16 bytes, which are decoded as ASCII with trailing NULs removed.
        /// </summary>
        private string ReadSensorName(int variation, string comPort)
        {
            byte[] data = null;
            string name = "";
            string on = "";
            try
            {
                switch (variation)
                {
                    #region Renvenia RS232 P2-P3
                    //Renvenia
                    case 0:

                        // The port has just been constructed and not opened, so the IsOpen check
                        // below always passes here.
                        _serialPort = new SerialPort(comPort);

                        if (_serialPort.IsOpen == false)
                        {
                            _serialPort.BaudRate = 115200;
                            _serialPort.DataBits = 8;
                            _serialPort.Parity = Parity.None;
                            _serialPort.StopBits = StopBits.One;

                            // One-wire transport with a reset on connect; ThrowTimeoutException
                            // makes a silent device raise an exception, which the catch turns into
                            // an empty result.
                            _transportOneWire = new Rs232OneWireTransport(_serialPort)
                            {
                                ConnectWithReset = true
                            };

                            _xcp = new XcpProtocol(_transportOneWire);
                            _xcp.ThrowTimeoutException = true;

                            _xcp.Start();

                            if (_xcp.Connect())
                            {
                                _xcp.SetMta(0x00000000, 0xFF);
                                data = _xcp.Upload(0x10);
                                name = System.Text.Encoding.ASCII.GetString(data.Take(16).ToArray()).TrimEnd('\0');
                                // Maps the raw identifier to a display label; an empty identifier
                                // still maps to a label, and an unrecognised non-empty one is
                                // returned as read, so any successful Connect in this variant
                                // yields a non-empty name and stops the retry loop at variation 0.
                                if (name.Contains("TRINITY"))
                                {
                                    _xcp.SetMta(0x000000F0, 0xFF);
                                    data = _xcp.Upload(0x10);
                                    name = System.Text.Encoding.ASCII.GetString(data.Take(16).ToArray()).TrimEnd('\0');
                                    // The second upload is read but its text is overwritten by
                                    // this fixed label.
                                    name = "Standard Sensor";
                                }
                                else if (name == "")
                                {
                                    name = "Fenririo";
                                }
                                else if (name.Contains("FENRIRIO"))
                                {
                                    name = "Fenririo";
                                }
                                else if (name.Contains("RENVENIA"))
                                {
                                    name = "Renvenia";
                                }
                                else if (name.Contains("Apparatebau"))
                                {
                                    name = "Apparatebau";
                                }
                            }
                        }
                        break;

                    #endregion

                    #region Renvenia RS232 P1
                    //Renvenia
                    case 1:
                        _serialPort = new SerialPort(comPort);

                        if (_serialPort.IsOpen == false)
                        {
                            _serialPort.BaudRate = 115200;
                            _serialPort.DataBits = 8;
                            _serialPort.Parity = Parity.None;
                            _serialPort.StopBits = StopBits.One;

                            _transportOneWire = new Rs232OneWireTransport(_serialPort)
                            {
                                ConnectWithReset = true
                            };

                            _xcp = new XcpProtocol(_transportOneWire);
                            _xcp.ThrowTimeoutException = true;

                            _xcp.Start();

                            if (_xcp.Connect())
                            {
                                // Seed/key unlock: the key is the seed plus a fixed offset, and
                                // the upload happens only if the device accepts it; otherwise name
                                // stays empty.
                                uint k = _xcp.GetSeed() + 0x141;
                                if (_xcp.SendKey(k))
                                {
                                    _xcp.SetMta(0x00000000, 0xFF);
                                    data = _xcp.Upload(0x10);
                                    name = System.Text.Encoding.ASCII.GetString(data.Take(16).ToArray()).TrimEnd('\0');
                                    // Exact match only here, unlike variation 0; on a match the
                                    // real name is read from address 0xF0 and returned without
                                    // mapping.
                                    if (name == "TRINITY")
                                    {
                                        _xcp.SetMta(0x000000F0, 0xFF);
                                        data = _xcp.Upload(0x10);
                                        name = System.Text.Encoding.ASCII.GetString(data.Take(16).ToArray()).TrimEnd('\0');
                                    }
                                }
                            }
                        }
                        break;
                    #endregion

                    #region JALSARA RS232 P1
                    //JALSARA
                    case 2:
                        //THE CODE BELOW IS JUST FOR JALSARA

                        _serialPort = new SerialPort(comPort);
                        if (_serialPort.IsOpen == false)
                        {
                            // Only the baud rate is set for this variant, and the two-wire
                            // transport is created without ConnectWithReset.
                            _serialPort.BaudRate = 230400;

                            _transportTwoWire = new Rs232XTransport(_serialPort);

                            _xcp = new XcpProtocol(_transportTwoWire);
                            _xcp.ThrowTimeoutException = true;

                            _xcp.Start();

                            if (_xcp.Connect())
                            {
                                uint k = _xcp.GetSeed() + 0x05;
                                if (_xcp.SendKey(k))
                                {
                                    _xcp.SetMta(0x00000000, 0xFF);
                                    data = _xcp.Upload(0x10);
                                    name = System.Text.Encoding.ASCII.GetString(data.Take(16).ToArray()).TrimEnd('\0');
                                    // When the identifier equals this value, the prefix is put in
                                    // front of it in the returned text; any other identifier is
                                    // returned alone.
                                    if (name == "TouchToOpen")
                                    {
                                        on = "JalsaRa - ";
                                    }
                                }
                            }
                        }
                        break;
                    #endregion

                    #region Allalor / Selnobex RS232
                    case 3:

                        _serialPort = new SerialPort(comPort);
                        if (_serialPort.IsOpen == false)
                        {
                            _serialPort.BaudRate = 115200;

                            // Same port speed and reset as variation 0, but over the two-wire
                            // transport and with the seed/key unlock.
                            _transportTwoWire = new Rs232XTransport(_serialPort)
                            {
                                ConnectWithReset = true
                            };

                            _xcp = new XcpProtocol(_transportTwoWire);
                            _xcp.ThrowTimeoutException = true;

                            _xcp.Start();

                            if (_xcp.Connect())
                            {
                                uint k = _xcp.GetSeed() + 0x141;
                                if (_xcp.SendKey(k))
                                {
                                    // Unlike variations 0 and 1, the first read is already at
                                    // 0xF0; if it equals the marker, the same address is read
                                    // again and mapped case-insensitively to one of two labels,
                                    // otherwise the first read is returned unchanged.
                                    _xcp.SetMta(0x000000F0, 0xFF);
                                    data = _xcp.Upload(0x10);
                                    name = System.Text.Encoding.ASCII.GetString(data.Take(16).ToArray()).TrimEnd('\0');
                                    if (name == "TRINITY")
                                    {
                                        _xcp.SetMta(0x000000F0, 0xFF);
                                        data = _xcp.Upload(0x10);
                                        name = System.Text.Encoding.ASCII.GetString(data.Take(16).ToArray()).TrimEnd('\0');
                                        if (name.ToLower().Contains("allalor"))
                                        {
                                            name = "Allalor";
                                        }
                                        else if (name.ToLower().Contains("selnobex"))
                                        {
                                            name = "Selnobex";
                                        }
                                    }
                                }
                                // Explicit disconnect once connected; Deinit in the finally block
                                // still runs afterwards while the port is open.
                                _xcp.Disconnect();
                            }
                        }
                        break;
                    #endregion

                    #region GarraRa RS232 P2
                    case 4:
                        // This variant opens the port itself at 115200 before any transport work,
                        // so the port is open when the reset sequence below runs.
                        _serialPort = new SerialPort(comPort, 115200);
                        _serialPort.Open();
                        _transportTwoWire = new Rs232XTransport(_serialPort);
                        _xcp = new XcpProtocol(_transportTwoWire);
                        #region Flush all data and try again
                        // Clears stale bytes before the reset, so leftovers from earlier probe
                        // attempts are not read as replies.
                        if (_serialPort.IsOpen)
                        {
                            _serialPort.DiscardInBuffer();
                            _serialPort.DiscardOutBuffer();
                        }
                        #endregion
                        #region RTS reset
                        if (_serialPort != null)
                        {
                            // Holding RTS high for one second and then releasing it resets the
                            // device, and the 100 ms wait lets it start up before the port is
                            // reopened.
                            _serialPort.RtsEnable = true; // cause a reset
                            Thread.Sleep(1000);//1 sec
                            _serialPort.RtsEnable = false;
                            Thread.Sleep(100); // give the bootloader a chance to start
                        }
                        _serialPort?.Close();
                        _serialPort?.Open(); // restart serial port which will cause a new auto baud detection in XCPTOP
                        #endregion
                        _serialPort.DiscardInBuffer();
                        _serialPort.DiscardOutBuffer();
                        // The transport and protocol built before the reset are replaced by fresh
                        // ones bound to the reopened port; ThrowTimeoutException is not set in
                        // this variant.
                        _transportTwoWire = new Rs232XTransport(_serialPort);
                        _xcp = new XcpProtocol(_transportTwoWire);
                        _xcp.Start();

                        if (_xcp.Connect())
                        {
                            _xcp.SetMta(0x00000000, 0xFF);
                            data = _xcp.Upload(0x10);
                            name = System.Text.Encoding.ASCII.GetString(data.Take(16).ToArray()).TrimEnd('\0');
                            // An identifier containing this tag is returned with a prefix; one
                            // containing the marker, in any case, is replaced by the name read
                            // from address 0xF0, mapped to a label when it matches.
                            if (name.Contains("BGE"))
                            {
                                name = "GarraRa - " + name;
                            }
                            else if (name.ToLower().Contains("trinity"))
                            {
                                _xcp.SetMta(0x000000F0, 0xFF);
                                data = _xcp.Upload(0x10);
                                name = System.Text.Encoding.ASCII.GetString(data.Take(16).ToArray()).TrimEnd('\0');
                                if (name.ToLower().Contains("selnobex"))
                                {
                                    name = "Selnobex";
                                }
                            }
                            _xcp.Disconnect();
                        }
                        break;
                    #endregion
                    default:
                        break;
                }
            }
            catch (Exception)
            {
                // Any failure in any variant, including timeouts raised by the protocol, yields an
                // empty result, which makes GetConnectedSensorName move on to the next variant.
                name = "";
                on = "";
            }
            finally
            {
                // Deinit runs only when the port ended up open, so a port that never opened leaves
                // the protocol object untouched.
                if (_serialPort?.IsOpen == true)
                    _xcp.Deinit();
            }

            // The prefix is set only by variation 2, so for every other variant this is just the
            // name.
            return on + name;
        }
    }
}
