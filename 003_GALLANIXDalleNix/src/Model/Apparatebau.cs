/*
 * Drives one device over an XCP link on a serial port and publishes its current, encoder and
 * temperature readings as signals and trigger events. The constructor opens the port and starts
 * the protocol. Init must then run before Name or the signals are used: it connects, unlocks with
 * a key derived from the seed, reads software information and configuration, names the device and
 * registers it. Readings come either from the polling loop started by Start or from DAQ packets
 * after StartMeasureAll, and both paths fill the same three signals. Door commands and
 * configuration writes halt polling, use the link alone, then restart polling.
 */
using Caliburn.Micro;
using Gallanix.Framework.Xcp.Common;
using Gallanix.Framework.Xcp.Protocol;
using Gallanix.Framework.Xcp.Transport;
using SignalManagement;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GALLANIX.DalleNix.Model
{
    public class Apparatebau : ISignalSource, ITriggerSource, IHaveMeasurementMetadata
    {
        private XcpProtocol _xcp;
        private ISignal _temperatureSignal;
        private ISignal _currentSignal;
        private ISignal _encoderSignal;
        /// <summary>
        /// Guarded by locking on the list itself; readers take a snapshot through GetTriggerSinks.
        /// </summary>
        private List<ITriggerSink> _triggerSinks = new List<ITriggerSink>();
        private Task _pollingTask;
        /// <summary>
        /// Written by the command methods and read by the polling loop on another thread; volatile
        /// lets the loop see false on its next check without further synchronization.
        /// </summary>
        private volatile bool _pollingActive;

        /// <summary>
        /// Yields the signals in the fixed order current, encoder, temperature; before Init runs,
        /// all three fields are still null and are yielded as null.
        /// </summary>
        public IEnumerable<ISignal> GetSignals()
        {
            yield return _currentSignal;
            yield return _encoderSignal;
            yield return _temperatureSignal;
        }

        public ApparatebauConfiguration Configuration { get; set; }
        public string Name { get; private set; }
        public string Connection { get; set; }
        public string SoftwareName { get; set; }
        public SoftwareVersion SoftwareVersion { get; set; }

        public Apparatebau(string com)
        {
            Configuration = new ApparatebauConfiguration();
            Connection = com;

            // create xcp over tristar object
            SerialPort serialPort = new SerialPort(com, 115200);
            // The port is opened before RTS is toggled: RTS is held high for 200 ms, then low, and
            // after a further 50 ms anything received so far is dropped, so the transport starts
            // with an empty input buffer.
            serialPort.Open();
            serialPort.RtsEnable = true;
            Thread.Sleep(200);
            serialPort.RtsEnable = false;
            Thread.Sleep(50);
            serialPort.DiscardInBuffer(); // clear RS232 to ignore bootloader print output
            var transport = new Rs232OneWireTransport(serialPort) { ConnectWithReset = true };

            _xcp = new XcpProtocol(transport);
            _xcp.Start();
        }

        public void Init()
        {
            // try to connect
            if (_xcp.Connect())
            {
                // try to unlock
                uint key = _xcp.GetSeed() + 201905;
                // The key is the seed from GetSeed plus a fixed offset in unsigned arithmetic, so
                // in the default unchecked context a seed near uint.MaxValue wraps around instead
                // of throwing. Software information and configuration are read only after SendKey
                // accepts the key.
                if (_xcp.SendKey(key))
                {
                    LoadSoftwareInformation();
                    // Configuration must be filled before the name line below reads SerialNumber;
                    // the format pads to at least four digits, so serial 42 gives "Apparatebau
                    // 0042" and serial 123456 stays "Apparatebau 123456".
                    UploadConfiguration();

                    // config successfully uploaded,build name based on serial number
                    Name = string.Format("{0}{1:0000}", "Apparatebau ", Configuration.SerialNumber);
                }
            }
            else
            {
                // On connect failure the device still gets a name and signals, and it is still
                // registered with the manager.
                Name = "Connect Failed";
            }

            // create signals, once Name is known, so they carry the device name; then register
            _temperatureSignal = new Signal<int>(Name, "Temperature"); ;
            _encoderSignal = new Signal<int>(Name, "Encoder");
            _currentSignal = new Signal<UInt16>(Name, "Current");
            // Registration comes after the signal fields are assigned, so the manager gets
            // non-null signals from GetSignals.
            IoC.Get<ISignalManager>().RegisterSignalSource(this);
            IoC.Get<ISignalManager>().RegisterTriggerSource(this);
        }

        private void LoadSoftwareInformation()
        {
            // Reads the software block from address 0 with extension 0xFF. The first upload takes
            // 16 name bytes and the second takes the following 4 version bytes, because XCP
            // advances the memory transfer address after each upload.
            _xcp.SetMta(0x0, 0xFF);
            var nameBuffer = _xcp.Upload(16);
            // Trailing NUL padding is trimmed, so a name stored as "ABC" followed by 13 zero bytes
            // becomes "ABC".
            SoftwareName = Encoding.ASCII.GetString(nameBuffer.Take(16).ToArray()).TrimEnd('\0');
            var versionBuffer = _xcp.Upload(4);
            // Major and minor are single bytes. Revision is the last two bytes, decoded with the
            // protocol's own converter, so it follows the link's byte order rather than the
            // host's.
            SoftwareVersion = new SoftwareVersion()
            {
                Major = versionBuffer[0],
                Minor = versionBuffer[1],
                Revision = _xcp.BitConverter.ToUInt16(versionBuffer.Skip(2).Take(2).ToArray(), 0)
            };
        }

        public void Start()
        {
            _pollingActive = true;
            // Each call starts a new loop task and overwrites _pollingTask; callers that restart
            // polling first clear the flag and wait for the previous task.
            _pollingTask = Task.Factory.StartNew(PollingTask);
        }

        private void PollingTask()
        {
            while (_pollingActive)
            {
                // Every pass points the transfer address back at 160 (extension 0xFF) because the
                // upload advances it. The two 5 ms sleeps hold each pass to at least 10 ms plus
                // link time.
                _xcp.SetMta(160, 0xFF);
                Thread.Sleep(5);
                byte[] result = _xcp.Upload(6);
                Thread.Sleep(5);

                // The 6 bytes split into current (unsigned, bytes 0–1), encoder (signed, 2–3) and
                // temperature (signed, 4–5) in host byte order; on a little-endian host, bytes
                // 0xFE,0xFF at offset 2 give encoder −2.
                _currentSignal.AddValue(BitConverter.ToUInt16(result, 0));
                _encoderSignal.AddValue((int)BitConverter.ToInt16(result, 2));
                _temperatureSignal.AddValue((int)BitConverter.ToInt16(result, 4));

                // Sinks fire only after all three signals hold the new sample; the snapshot lets a
                // sink unsubscribe while it is being triggered.
                foreach (var sink in GetTriggerSinks())
                {
                    sink.Trigger();
                }
            }
        }

        public void StartMeasureAll()
        {
            // Sets up DAQ list 0 on address 160 with extension 0xFF, the block the polling loop
            // reads. It then routes packets to DataPacketReceived and starts the selected list, so
            // readings arrive on the protocol's callback instead of a polling task.
            _xcp.SetDaqListMode(DaqListMode.Alternating, 0, 160, 1, 0);
            _xcp.SetDaqPointer(0, 0, 0);
            _xcp.WriteDaq(0x00, 8, 0xFF, 160);
            _xcp.SetDaqPointer(0, 0, 1);
            _xcp.DaqPacketReceived = DataPacketReceived;
            _xcp.Start();
            _xcp.StartStopSynch(DaqStartStopMode.StartSelected);
        }

        public void OpenDoor()
        {
            // Polling shares the link with the door command. The polling task is awaited so the
            // loop has left its current pass before the command is sent.
            _pollingActive = false;
            // The 100 ms pause comes before the join; WaitForPollingToEnd then blocks until the
            // loop's current pass finishes. Afterwards Start resumes polling, whether or not
            // polling was running before this call.
            Thread.Sleep(100);
            WaitForPollingToEnd();

            _xcp.UserCommand(0xB0);
            Thread.Sleep(10);

            Start();
        }

        public void CloseDoor()
        {
            // Same halt, command and restart sequence as OpenDoor, with a different user command
            // code.
            _pollingActive = false;
            Thread.Sleep(100);
            WaitForPollingToEnd();

            _xcp.UserCommand(0xB1);
            Thread.Sleep(10);

            Start();
        }

        public void InterruptDoor()
        {
            _pollingActive = false;
            Thread.Sleep(100);
            WaitForPollingToEnd();

            _xcp.UserCommand(0xB2);
            Thread.Sleep(10);

            Start();
        }

        private void WaitForPollingToEnd()
        {
            if (_pollingTask == null)
            {
                return;
            }
            try
            {
                // Waits without a time limit. An exception thrown inside the loop surfaces here as
                // AggregateException and is discarded, so the caller's command still runs.
                _pollingTask.Wait();
            }
            catch (AggregateException)
            {
            }
        }

        public void Stop()
        {
            _pollingActive = false;
            // A null task means no polling loop is tracked, as after StartMeasureAll alone or
            // after an earlier Stop; in that case all DAQ lists are stopped instead.
            if (_pollingTask == null)
            {
                // "measure all" streams through the DAQ list, not the polling task
                _xcp.StartStopSynch(DaqStartStopMode.StopAll);
                return;
            }
            // Waits at most 2 seconds for the loop to see the flag, then drops the task either
            // way.
            _pollingTask.Wait(2000);
            _pollingTask = null;
        }

        public void DownloadConfiguration()
        {
            _pollingActive = false;
            Thread.Sleep(100);
            WaitForPollingToEnd();

            // A production date of 0 or all ones is replaced before serialization with today's
            // date packed as decimal digits, Year*10000 + Month*100 + Day.
            if (Configuration.ProductionDate == 0x0 || Configuration.ProductionDate == 0xFFFFFFFF)
            {
                DateTime now = DateTime.Now;
                Configuration.ProductionDate = (uint)(now.Year*10000 + now.Month*100 + now.Day);
            }

            // Begins programming, points at 0x10 and clears, points at 0x10 again and writes the
            // serialized record, then resets. 0x10 is the address UploadConfiguration reads from,
            // and polling restarts only after the reset.
            _xcp.ProgramStart();
            _xcp.SetMta(0x10, 0xFF);
            _xcp.ProgramClear(0);
            _xcp.SetMta(0x10, 0xFF);
            var data = Configuration.ToByteArray(_xcp.BitConverter);
            _xcp.Program(data.ToList(),4,0);
            Thread.Sleep(100);
            _xcp.ProgramReset();

            Start();
        }

        public void UploadConfiguration()
        {
            var result = new List<byte>();
            // Reads 40 bytes from 0x10, exactly the size ToByteArray produces: four 4-byte fields
            // plus twelve 2-byte fields.
            _xcp.SetMta(0x10, 0xFF);
            result.AddRange(_xcp.Upload(40));
            Configuration.FromByteArray(result.ToArray());
        }

        private void RawDataPacketReceived(byte daq, byte odt, byte[] data)
        {
            if(daq == 0)
            {
                _currentSignal.AddValue((int)BitConverter.ToUInt16(data, 0));
                _encoderSignal.AddValue((int)BitConverter.ToInt16(data, 2));
                _temperatureSignal.AddValue((int)BitConverter.ToInt16(data, 4));

                foreach (var sink in GetTriggerSinks())
                {
                    sink.Trigger();
                }
            }
        }

        private void DataPacketReceived(byte daq, byte odt, byte[] data)
        {
            // Only DAQ list 0 carries readings, in the same 6-byte layout the polling loop
            // decodes; the odt number is ignored.
            if (daq == 0)
            {
                _currentSignal.AddValue(BitConverter.ToUInt16(data, 0));
                _encoderSignal.AddValue((int)BitConverter.ToInt16(data, 2));
                _temperatureSignal.AddValue((int)BitConverter.ToInt16(data, 4));

                foreach (var sink in GetTriggerSinks())
                {
                    sink.Trigger();
                }
            }
        }

        public void Disconnect()
        {
            _xcp.Deinit();
            IoC.Get<ISignalManager>().UnregisterSignalSource(this);
            IoC.Get<ISignalManager>().UnregisterTriggerSource(this);
        }

        public void StartTrigger()
        {
        }

        public void StopTrigger()
        {
        }

        public void Subscribe(ITriggerSink triggerSink)
        {
            // Locking on the list serializes Subscribe, Unsubscribe and snapshot reads from the
            // polling thread or the DAQ callback. A sink added twice is triggered twice, and
            // Remove drops one occurrence.
            lock (_triggerSinks) _triggerSinks.Add(triggerSink);
        }

        public void Unsubscribe(ITriggerSink triggerSink)
        {
            lock (_triggerSinks) _triggerSinks.Remove(triggerSink);
        }

        private ITriggerSink[] GetTriggerSinks()
        {
            // Returns a copy, so sinks are triggered outside the lock.
            lock (_triggerSinks) return _triggerSinks.ToArray();
        }

        public string TriggerSourceName
        {
            get { return Name + ":DataReceived"; }
        }

        public int Current
        {
            get { return (ushort)_currentSignal.GetValue(); }
        }

        public int Encoder
        {
            get { return (int)_encoderSignal.GetValue(); }
        }

        public int Temperature
        {
            get { return (int)_temperatureSignal.GetValue(); }
        }

        public IEnumerable<string> GetMetadata()
        {
            // The serial number is padded to five digits here (42 gives "00042"), unlike the
            // four-digit padding in Name; each entry is a tab-separated key and value.
            return new List<string>()
            {
                string.Format("SerialNumber:\t{0:00000}",Configuration.SerialNumber),
                "SoftwareName:\t" + SoftwareName,
                string.Format("SoftwareVersion:\t{0}.{1}.{2}",SoftwareVersion.Major,SoftwareVersion.Minor,SoftwareVersion.Revision)
            };
        }
    }
}
