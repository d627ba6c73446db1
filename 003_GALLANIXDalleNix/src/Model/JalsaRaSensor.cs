/*
 * Drives one sensor over a serial XCP link and turns its data-acquisition packets into signals and
 * trigger events. Construction opens the port and starts the protocol. Init must then unlock the
 * device, read its software identity and parameter block, name it, create the signals and register
 * with the signal manager. Start or StartMeasureAll configures DAQ list 0 and picks the packet
 * handler, and each handler stores a list 0 packet's values and fires every subscribed trigger
 * sink. Upload/DownloadConfiguration move the parameter block between device and Configuration,
 * and Disconnect ends the session and unregisters.
 */
using Gallanix.Framework.Xcp.Protocol;
using Gallanix.Framework.Xcp.Transport;
using SignalManagement;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;

namespace GALLANIX.DalleNix.Model
{
    public class JalsaRaSensor : ISignalSource, ITriggerSource, IHaveMeasurementMetadata
    {
        /// <summary>
        /// Set once in the constructor, and every other member talks to the device through it.
        /// </summary>
        private XcpProtocol _xcp;

        private ISignal _temperatureSignal;
        private ISignal _callavikSignal0;
        private ISignal _callavikSignal1;
        private ISignal _differenceSignal;
        private ISignal _algorithmStateSignal;
        private ISignal _algorithmOpenSignal;
        private ISignal _algorithmDifferenceD1Signal;
        private ISignal _algorithmDifferenceD2Signal;
        private ISignal _pullAlgorithmStateSignal;
        private ISignal _pullAlgorithmOpenSignal;
        private ISignal _pullAlgorithmDifferenceD1Signal;
        private ISignal _pullAlgorithmSumD1Signal;

        /// <summary>
        /// Yields the signal fields as they are at enumeration time, so before Init creates them
        /// every yielded value is null.
        /// </summary>
        public IEnumerable<ISignal> GetSignals()
        {
            yield return this._callavikSignal0;
            yield return this._callavikSignal1;
            yield return this._temperatureSignal;
            yield return this._differenceSignal;
            yield return this._algorithmStateSignal;
            yield return this._algorithmOpenSignal;
            yield return this._algorithmDifferenceD1Signal;
            yield return this._algorithmDifferenceD2Signal;
            yield return this._pullAlgorithmStateSignal;
            yield return this._pullAlgorithmOpenSignal;
            yield return this._pullAlgorithmDifferenceD1Signal;
            yield return this._pullAlgorithmSumD1Signal;
        }

        /// <summary>
        /// Every access locks the list itself, and GetTriggerSinks hands out a copy so triggers
        /// fire outside the lock.
        /// </summary>
        private readonly List<ITriggerSink> _triggerSinks = new List<ITriggerSink>();

        public JalsaRaConfiguration Configuration { get; set; }

        public string Name { get; private set; }
        public string Connection { get; set; }
        public string SoftwareName { get; set; }
        public SoftwareVersion SoftwareVersion { get; set; }

        public JalsaRaSensor(string com)
        {
            this.Connection = com;
            // Opens the port at 230400 baud and discards buffered input, so bytes received before
            // the protocol starts are not read as its first reply.
            var port = new SerialPort(com, 230400);
            port.Open();
            port.DiscardInBuffer();

            // The protocol's Start runs here and again in Start and StartMeasureAll, after the
            // packet handler is assigned.
            var xcp = new XcpProtocol(new Rs232XTransport(port));
            xcp.Start();
            this._xcp = xcp;


            // An empty configuration exists from construction, so UploadConfiguration has an
            // object to fill and GetMetadata can read SerialNumber before any upload.
            this.Configuration = new JalsaRaConfiguration();
        }

        public void Init()
        {
            // If Connect returns false, neither branch runs and Name keeps its earlier value, yet
            // the signals below are still created and the sensor registered.
            if (_xcp.Connect())
            {
                // The key is the seed plus a fixed offset. Software information and configuration
                // are read only when the device accepts that key.
                var key = _xcp.GetSeed() + 5;
                if (_xcp.SendKey(key))
                {
                    LoadSoftwareInformation();
                    this.UploadConfiguration();
                    // The serial is padded to at least four digits, so 42 gives "JalsaRa 0042".
                    // Longer serials are kept whole, so 123456 gives "JalsaRa 123456".
                    this.Name = String.Format("{0}{1:0000}", "JalsaRa ", Configuration.SerialNumber);
                }
                else
                {
                    // On a rejected key, the name itself reports the failure, and the signals
                    // below are created under that name.
                    this.Name = "Connect Failed";
                }
            }

            // The signals are created once Name is known, so they carry the device name, and only
            // then is the sensor registered.
            this._temperatureSignal = new Signal<int>(this.Name, "Temperature");
            this._callavikSignal0 = new Signal<int>(this.Name, "Callavik0");
            this._callavikSignal1 = new Signal<int>(this.Name, "Callavik1");
            this._differenceSignal = new Signal<int>(this.Name, "Difference");
            this._algorithmStateSignal = new Signal<int>(this.Name, "AlgorithmState");
            this._algorithmOpenSignal = new Signal<int>(this.Name, "AlgorithmOpen");
            this._algorithmDifferenceD1Signal = new Signal<int>(this.Name, "AlgorithmDifferenceD1");
            this._algorithmDifferenceD2Signal = new Signal<int>(this.Name, "AlgorithmDifferenceD2");
            this._pullAlgorithmStateSignal = new Signal<int>(this.Name, "PullAlgorithmState");
            this._pullAlgorithmOpenSignal = new Signal<int>(this.Name, "PullAlgorithmOpen");
            this._pullAlgorithmDifferenceD1Signal = new Signal<int>(this.Name, "PullAlgorithmDifferenceD1");
            this._pullAlgorithmSumD1Signal = new Signal<int>(this.Name, "PullAlgorithmSumD1");
            // The manager receives this object both as a signal source and as a trigger source.
            Caliburn.Micro.IoC.Get<ISignalManager>().RegisterSignalSource(this);
            Caliburn.Micro.IoC.Get<ISignalManager>().RegisterTriggerSource(this);
        }

        /// <summary>
        /// Reads a 16-byte ASCII name and a 4-byte version after a single SetMta. The second Upload
        /// relies on continuing where the first one ended.
        /// </summary>
        private void LoadSoftwareInformation()
        {
            this._xcp.SetMta(0, 0xFF);
            var data = this._xcp.Upload(16);
            // Trailing NUL padding is trimmed, so a name shorter than 16 characters comes back
            // without filler.
            this.SoftwareName = Encoding.ASCII.GetString(data.Take(16).ToArray()).TrimEnd('\0');

            data = this._xcp.Upload(4);
            // Byte 0 is the major number and byte 1 the minor. Bytes 2–3 form the revision,
            // decoded with the protocol's converter rather than System.BitConverter.
            this.SoftwareVersion = new SoftwareVersion()
            {
                Major = data[0],
                Minor = data[1],
                Revision = this._xcp.BitConverter.ToUInt16(data.Skip(2).Take(2).ToArray(), 0),
            };
        }

        public void Start()
        {
            // Configures DAQ list 0 with a single entry, and that entry's 8 matches the 8 bytes
            // (offsets 0–7) that RawDataPacketReceived decodes.
            this._xcp.SetDaqListMode(DaqListMode.Stimulation, 0, 0xa0, 1, 0);
            this._xcp.SetDaqPointer(0, 0, 0);
            this._xcp.WriteDaq(0, 8, 0xff, 160);

            // The handler is assigned before the protocol and DAQ start, so the first packet
            // already reaches it.
            this._xcp.DaqPacketReceived = RawDataPacketReceived;
            this._xcp.Start();
            this._xcp.StartStopSynch(DaqStartStopMode.StartSelected);
        }

        public void StartMeasureAll()
        {
            this._xcp.SetDaqListMode(DaqListMode.Stimulation, 0, 0xa0, 1, 0);
            this._xcp.SetDaqPointer(0, 0, 0);
            this._xcp.WriteDaq(0, 8, 0xff, 160);
            // Adds a second entry after the same base entry that Start writes, and which entry is
            // written depends on the SoftwareName prefix.
            this._xcp.SetDaqPointer(0, 0, 1);

            // SoftwareName must have been loaded by Init, otherwise StartsWith is called on null.
            // If the name starts with neither "Touch" nor "Pull", no second entry is written and
            // DaqPacketReceived keeps whatever handler it held.
            if (this.SoftwareName.StartsWith("Touch"))
            {
                // This entry's 6 plus the first entry's 8 gives the 14 bytes (offsets 0–13) that
                // TouchDataPacketReceived decodes.
                this._xcp.WriteDaq(0, 6, 0xff, 163);
                this._xcp.DaqPacketReceived = this.TouchDataPacketReceived;
            }
            else if (this.SoftwareName.StartsWith("Pull"))
            {
                this._xcp.WriteDaq(0, 6, 0xff, 164);
                this._xcp.DaqPacketReceived = this.PullDataPacketReceived;
            }

            this._xcp.Start();
            this._xcp.StartStopSynch(DaqStartStopMode.StartSelected);
        }

        public void Stop()
        {
            // Stops all DAQ lists but leaves the session open, and Disconnect is what ends it.
            this._xcp.StartStopSynch(DaqStartStopMode.StopAll);
        }

        public void DownloadConfiguration()
        {
            // Both 0 and 0xFFFFFFFF count as unset. Either one is replaced by today's date packed
            // as year*10000 + month*100 + day, an eight-digit YYYYMMDD number.
            if (Configuration.ProductionDate == 0 || Configuration.ProductionDate == 0xFFFFFFFF)
            {
                Configuration.ProductionDate = (uint) (DateTime.Now.Year * 10000 + DateTime.Now.Month * 100 + DateTime.Now.Day);
            }
            // The sequence runs programming start, clear, program, then reset. SetMta is issued
            // again before Program so the data goes to the same address the clear used.
            this._xcp.ProgramStart();
            this._xcp.SetMta(0x10, 0xff);
            this._xcp.ProgramClear(0);

            this._xcp.SetMta(0x10, 0xff);
            var data = Configuration.ToByteArray(this._xcp.BitConverter);
            // Only the bytes ToByteArray produces are written, so fields after Reserved31 never
            // reach the device.
            this._xcp.Program(data.ToList(), 4, 0);
            this._xcp.ProgramReset();
        }

        public void UploadConfiguration()
        {
            // Four uploads of 32, 32, 32 and 24 bytes from one SetMta give the 120 bytes
            // FromByteArray expects. They must run back to back, since each continues where the
            // previous one ended.
            var data = new List<byte>();
            this._xcp.SetMta(0x10, 0xff);
            data.AddRange(this._xcp.Upload(32));
            data.AddRange(this._xcp.Upload(32));
            data.AddRange(this._xcp.Upload(32));
            data.AddRange(this._xcp.Upload(24));
            this.Configuration.FromByteArray(data.ToArray());
        }

        /// <summary>
        /// Only DAQ list 0 is decoded and the ODT number is ignored, so packets from other lists
        /// are dropped without firing triggers.
        /// </summary>
        private void RawDataPacketReceived(byte daq, byte odt, byte[] data)
        {
            if (daq == 0)
            {
                // Temperature and both Callavik channels are read unsigned and Difference signed,
                // all in the machine's byte order. For example, two 0xFF bytes give 65535 for the
                // unsigned reads but -1 for Difference.
                this._temperatureSignal.AddValue((int)BitConverter.ToUInt16(data, 0));
                this._callavikSignal0.AddValue((int)BitConverter.ToUInt16(data, 2));
                this._callavikSignal1.AddValue((int)BitConverter.ToUInt16(data, 4));
                this._differenceSignal.AddValue((int)BitConverter.ToInt16(data, 6));

                // Sinks fire only after every value of the packet is stored, and the copied array
                // keeps the lock out of the callbacks.
                foreach (var triggerSink in GetTriggerSinks())
                {
                    triggerSink.Trigger();
                }
            }
        }

        private void PullDataPacketReceived(byte daq, byte odt, byte[] data)
        {
            if (daq == 0)
            {
                this._temperatureSignal.AddValue((int)BitConverter.ToUInt16(data, 0));
                this._callavikSignal0.AddValue((int)BitConverter.ToUInt16(data, 2));
                this._callavikSignal1.AddValue((int)BitConverter.ToUInt16(data, 4));
                this._differenceSignal.AddValue((int)BitConverter.ToInt16(data, 6));

                this._pullAlgorithmDifferenceD1Signal.AddValue((int)BitConverter.ToInt16(data, 8));
                this._pullAlgorithmSumD1Signal.AddValue((int)BitConverter.ToInt16(data, 10));
                // Bytes 12 and 13 are single bytes widened to int without sign, so 0xFF gives 255.
                this._pullAlgorithmStateSignal.AddValue((int)data[12]);
                this._pullAlgorithmOpenSignal.AddValue((int)data[13]);

                foreach (var triggerSink in GetTriggerSinks())
                {
                    triggerSink.Trigger();
                }
            }
        }

        private void TouchDataPacketReceived(byte daq, byte odt, byte[] data)
        {
            if (daq == 0)
            {
                this._temperatureSignal.AddValue((int)BitConverter.ToUInt16(data, 0));
                this._callavikSignal0.AddValue((int)BitConverter.ToUInt16(data, 2));
                this._callavikSignal1.AddValue((int)BitConverter.ToUInt16(data, 4));
                this._differenceSignal.AddValue((int)BitConverter.ToInt16(data, 6));

                // This layout differs from the pull layout only in which signals receive bytes
                // 8–13, and the first eight bytes are decoded identically.
                this._algorithmDifferenceD1Signal.AddValue((int)BitConverter.ToInt16(data, 8));
                this._algorithmDifferenceD2Signal.AddValue((int)BitConverter.ToInt16(data, 10));
                this._algorithmStateSignal.AddValue((int)data[12]);
                this._algorithmOpenSignal.AddValue((int)data[13]);

                foreach (var triggerSink in GetTriggerSinks())
                {
                    triggerSink.Trigger();
                }
            }
        }

        public void Disconnect()
        {
            // The session is ended before unregistering, and the signal fields are left as they
            // are.
            this._xcp.Deinit();

            Caliburn.Micro.IoC.Get<ISignalManager>().UnregisterSignalSource(this);
            Caliburn.Micro.IoC.Get<ISignalManager>().UnregisterTriggerSource(this);
        }

        public void StartTrigger()
        {
        }

        public void StopTrigger()
        {
        }

        public void Subscribe(ITriggerSink triggerSink)
        {
            // Duplicates are allowed. A sink added twice fires twice per packet, and Unsubscribe
            // removes only one occurrence.
            lock (this._triggerSinks) this._triggerSinks.Add(triggerSink);
        }

        public void Unsubscribe(ITriggerSink triggerSink)
        {
            lock (this._triggerSinks) this._triggerSinks.Remove(triggerSink);
        }

        /// <summary>
        /// Returns a snapshot, so the handlers can iterate while sinks are added or removed.
        /// </summary>
        private ITriggerSink[] GetTriggerSinks()
        {
            lock (this._triggerSinks) return this._triggerSinks.ToArray();
        }

        /// <summary>
        /// Built from Name on each read, so it reflects the name set by Init.
        /// </summary>
        public string TriggerSourceName { get { return this.Name + ":DataReceived"; } }

        /// <summary>
        /// Each property reads the signal's current value and casts it to int. It needs Init to
        /// have created the signal first.
        /// </summary>
        public int Callavik0 { get { return (int)_callavikSignal0.GetValue(); } }
        public int Callavik1 { get { return (int)_callavikSignal1.GetValue(); } }
        public int Temperature { get { return (int)_temperatureSignal.GetValue(); } }
        public int Difference { get { return (int)_differenceSignal.GetValue(); } }
        public int AlgorithmDifferenceD1 { get { return (int)_algorithmDifferenceD1Signal.GetValue(); } }
        public int AlgorithmDifferenceD2 { get { return (int)_algorithmDifferenceD2Signal.GetValue(); } }
        public int AlgorithmState { get { return (int)_algorithmStateSignal.GetValue(); } }
        public int AlgorithmOpen { get { return (int)_algorithmOpenSignal.GetValue(); } }
        public int PullAlgorithmDifferenceD1 { get { return (int)_pullAlgorithmDifferenceD1Signal.GetValue(); } }
        public int PullAlgorithmSumD1 { get { return (int)_pullAlgorithmSumD1Signal.GetValue(); } }
        public int PullAlgorithmState { get { return (int)_pullAlgorithmStateSignal.GetValue(); } }
        public int PullAlgorithmOpen { get { return (int)_pullAlgorithmOpenSignal.GetValue(); } }

        /// <summary>
        /// SerialNumber is padded to five digits here, unlike the four-digit Name, so 42 gives
        /// "00042". The version line reads the SoftwareVersion set by LoadSoftwareInformation.
        /// </summary>
        public IEnumerable<string> GetMetadata()
        {
            return new List<string>()
            {
                $"SerialNumber:\t{this.Configuration.SerialNumber:00000}",
                $"SoftwareName:\t{this.SoftwareName}",
                $"SoftwareVersion:\t{this.SoftwareVersion.Major}.{this.SoftwareVersion.Minor}.{this.SoftwareVersion.Revision}",
            };
        }
    }
}
