/*
 * Talks to a device over XCP, exposes fourteen integer signals and notifies trigger sinks when a
 * DAQ record arrives. The constructor creates the signals, registers the object as signal and
 * trigger source, and routes the protocol's DAQ packets to ProcessDAQData. Init loads the stored
 * configuration into a SynoliaConfiguration. The two download methods reprogram the device from
 * that object's current or default values. Samples reach the signals either pushed by DAQ after
 * SetupDaqMeasurement or pulled by Poll; both paths decode the same 36-byte record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using Gallanix.Logging;
using Gallanix.Framework.Xcp.Common;
using Gallanix.Framework.Xcp.Protocol;
using GALLANIX.DalleNix.Model.Trinity;
using SignalManagement;

namespace GALLANIX.DalleNix.Model.Applications.SynoliaDebug
{
    public partial class SynoliaDebugApplication : ITrinityApplication, ISignalSource,ITriggerSource, ISeedAndKeyCalculator
    {
        private readonly XcpProtocol _xcp;
        private readonly ISignal _C_N_Norm_Signal;
        private readonly ISignal _C_N_LZVa21_Signal;
        private readonly ISignal _C_F_LZVa21_Signal;
        private readonly ISignal _C_N_Norm_Filter_Signal;
        private readonly ISignal _C_N_LZVa21_Filter_Signal;
        private readonly ISignal _C_F_LZVa21_Filter_Signal;
        private readonly ISignal _Ca_Signal;
        private readonly ISignal _Cb_Signal;
        private readonly ISignal _distanceSquared_Signal;
        private readonly ISignal _gx_film_Signal;
        private readonly ISignal _delta_Dropvalue_Signal;
        private readonly ISignal _level_Signal;
        private readonly ISignal _tankState_Signal;
        private readonly ISignal _temperature_Signal;

        /// <summary>
        /// Sinks are notified after every DAQ record. Subscribe, Unsubscribe and ProcessDAQData all
        /// lock on this list itself.
        /// </summary>
        private readonly List<ITriggerSink> _triggerSinks = new List<ITriggerSink>();

        public SynoliaDebugApplication(XcpProtocol xcp)
        {
            _xcp = xcp;
            // Name must be set before the signals below are created, because each signal takes it
            // as its owner. The signals keep this value even if Name changes later, while
            // TriggerSourceName is recomputed on every read.
            Name = "Synolia_Debug";
            Version = new SoftwareVersion { Revision = 0, Major = 0, Minor = 0 };

            UserConfiguration = new SynoliaConfiguration();

            _C_N_Norm_Signal = new Signal<int>(Name, "C_N_Norm");
            _C_N_LZVa21_Signal = new Signal<int>(Name, "C_N_LZVa21");
            _C_F_LZVa21_Signal = new Signal<int>(Name, "C_F_LZVa21");
            _C_N_Norm_Filter_Signal = new Signal<int>(Name, "C_N_Norm_Cal");
            _C_N_LZVa21_Filter_Signal = new Signal<int>(Name, "C_N_LZVa21_Cal");
            _C_F_LZVa21_Filter_Signal = new Signal<int>(Name, "C_F_LZVa21_Cal");
            _Ca_Signal = new Signal<int>(Name, "Ca");
            _Cb_Signal = new Signal<int>(Name, "Cb");
            _distanceSquared_Signal = new Signal<int>(Name, "distanceSquared");
            _gx_film_Signal = new Signal<int>(Name, "gx_film");
            _delta_Dropvalue_Signal = new Signal<int>(Name, "delta_Dropvalue");
            _level_Signal = new Signal<int>(Name, "Level");
            _tankState_Signal = new Signal<int>(Name, "Tank");
            _temperature_Signal = new Signal<int>(Name, "Temperature");

            IoC.Get<ISignalManager>().RegisterSignalSource(this);
            IoC.Get<ISignalManager>().RegisterTriggerSource(this);

            // The assignment replaces any handler the protocol object held before, so DAQ packets
            // go only to this instance.
            xcp.DaqPacketReceived = ProcessDAQData;
        }

        public IEnumerable<ISignal> GetSignals()
        {
            yield return _C_N_Norm_Signal;
            yield return _C_N_LZVa21_Signal;
            yield return _C_F_LZVa21_Signal;
            yield return _C_N_Norm_Filter_Signal;
            yield return _C_N_LZVa21_Filter_Signal;
            yield return _C_F_LZVa21_Filter_Signal;
            yield return _Ca_Signal;
            yield return _Cb_Signal;
            yield return _distanceSquared_Signal;
            yield return _gx_film_Signal;
            yield return _delta_Dropvalue_Signal;
            yield return _level_Signal;
            yield return _tankState_Signal;
            yield return _temperature_Signal;
        }

        public string Name { get; set; }
        public SoftwareVersion Version { get; set; }

        public void Init()
        {
            var firmware = new List<byte>();

            // An XCP upload advances the MTA, so the three calls read consecutive blocks. 3 × 0x20
            // = 96 bytes, exactly the payload length SynoliaConfiguration.SetConfiguration
            // requires. If fewer bytes arrive, it keeps its previous values, and the stored
            // checksum is not fetched.
            _xcp.SetMta(0xFF, 0xFF);
            firmware.AddRange(_xcp.Upload(0x20));
            firmware.AddRange(_xcp.Upload(0x20));
            firmware.AddRange(_xcp.Upload(0x20));

            UserConfiguration.SetConfiguration(firmware.ToArray());
        }

        public void SetupDaqMeasurement()
        {
            // The mode is set before the pointer, and the pointer before WriteDaq, because XCP
            // writes each DAQ entry at the position the pointer selects.
            _xcp.SetDaqListMode(DaqListMode.RunningIndicatorStimulation, 0x00, 0xF1, 0x01, 0x00);
            //Set-DAQ-Pointer
            _xcp.SetDaqPointer(0x00, 0x00, 0x00);
            //Write-DAQ
            _xcp.WriteDaq(0x00, 0x24, 0xFF, 0xF1);
        }

        //Callback von XCP
        // The 16-bit readings are cast to int: the signals are Signal<int>, which takes no boxed short.
        public void ProcessDAQData(byte sys, byte scan, byte[] data)
        {
            // The record holds six Int16 at offsets 0 to 10, four Int32 at 12 to 24, then four
            // Int16 at 28 to 34, 36 bytes in all. Byte order follows the protocol's own converter
            // rather than System.BitConverter. delta_Dropvalue comes before gx_film in the record,
            // although GetSignals lists them the other way round.
            _C_N_Norm_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(0).Take(2).ToArray(), 0));
            _C_N_LZVa21_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(2).Take(2).ToArray(), 0));
            _C_F_LZVa21_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(4).Take(2).ToArray(), 0));

            _C_N_Norm_Filter_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(6).Take(2).ToArray(), 0));
            _C_N_LZVa21_Filter_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(8).Take(2).ToArray(), 0));
            _C_F_LZVa21_Filter_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(10).Take(2).ToArray(), 0));

            _Ca_Signal.AddValue(_xcp.BitConverter.ToInt32(data.Skip(12).Take(4).ToArray(), 0));
            _Cb_Signal.AddValue(_xcp.BitConverter.ToInt32(data.Skip(16).Take(4).ToArray(), 0));
            _distanceSquared_Signal.AddValue(_xcp.BitConverter.ToInt32(data.Skip(20).Take(4).ToArray(), 0));
            _delta_Dropvalue_Signal.AddValue(_xcp.BitConverter.ToInt32(data.Skip(24).Take(4).ToArray(), 0));
            
            _gx_film_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(28).Take(2).ToArray(), 0));

            _level_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(30).Take(2).ToArray(), 0));
            _tankState_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(32).Take(2).ToArray(), 0));
            _temperature_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(34).Take(2).ToArray(), 0));

            ITriggerSink[] sinks;
            // The sinks are copied under the lock and triggered outside it. This lets a sink
            // subscribe or unsubscribe from within Trigger without changing the array being
            // iterated, and other threads are not held on the lock while sinks run.
            lock (_triggerSinks) sinks = _triggerSinks.ToArray();
            foreach (var trigger in sinks)
                trigger.Trigger();

        }
        
        /// <summary>
        /// Decodes the same 36-byte layout as ProcessDAQData but fires no trigger, so polled
        /// samples reach the signals without notifying trigger sinks.
        /// </summary>
        public void ProcessMeasurementData(byte[] data)
        {

            _C_N_Norm_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(0).Take(2).ToArray(), 0));
            _C_N_LZVa21_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(2).Take(2).ToArray(), 0));
            _C_F_LZVa21_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(4).Take(2).ToArray(), 0));

            _C_N_Norm_Filter_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(6).Take(2).ToArray(), 0));
            _C_N_LZVa21_Filter_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(8).Take(2).ToArray(), 0));
            _C_F_LZVa21_Filter_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(10).Take(2).ToArray(), 0));

            _Ca_Signal.AddValue(_xcp.BitConverter.ToInt32(data.Skip(12).Take(4).ToArray(), 0));
            _Cb_Signal.AddValue(_xcp.BitConverter.ToInt32(data.Skip(16).Take(4).ToArray(), 0));
            _distanceSquared_Signal.AddValue(_xcp.BitConverter.ToInt32(data.Skip(20).Take(4).ToArray(), 0));
            _delta_Dropvalue_Signal.AddValue(_xcp.BitConverter.ToInt32(data.Skip(24).Take(4).ToArray(), 0));

            _gx_film_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(28).Take(2).ToArray(), 0));

            _level_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(30).Take(2).ToArray(), 0));
            _tankState_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(32).Take(2).ToArray(), 0));
            _temperature_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(34).Take(2).ToArray(), 0));
        }

        public void Poll()
        {
            // The 120 ms wait before each read sets the minimum spacing between polled samples.
            System.Threading.Thread.Sleep(120);
            _xcp.SetMta(0xF1, 0xFF);
            // 0x24 is 36 bytes, the full record that ProcessMeasurementData decodes.
            var data = _xcp.Upload(0x24);
            ProcessMeasurementData(data);
        }

        public void DownloadUserConfiguration()
        {
            // Writes GetConfiguration's output, the 96-byte payload followed by its checksum,
            // after clearing. ProgramReset then ends the programming sequence.
            _xcp.ProgramStart();
            //wait 1s
            System.Threading.Thread.Sleep(1000);
            //SetMta(...)
            _xcp.SetMta(0xFF, 0xFF);
            //Clear(..)
            _xcp.ProgramClear(0x00000000);

            //PROGRAM(Daten, MaxLength, AbsoluteAddress)
            //Prog-max-length = 4
            //AbsoluteAddress = 0?
            _xcp.Program(new List<byte>(UserConfiguration.GetConfiguration()), 0x04, 0x00);
            //run(0x00)
            _xcp.ProgramReset();
        }

        public void DownloadDefaultConfiguration()
        {
            // Uses the same sequence as DownloadUserConfiguration. GetDefaultConfiguration also
            // overwrites the in-memory properties, so afterwards UserConfiguration matches what
            // was written.
            _xcp.ProgramStart();
            //wait 1s
            System.Threading.Thread.Sleep(1000);
            //SetMta(...)
            _xcp.SetMta(0xFF, 0xFF);
            //Clear(..)
            _xcp.ProgramClear(0x00000000);

            //PROGRAM(Daten, MaxLength, AbsoluteAddress)
            //Prog-max-length = 4
            //AbsoluteAddress = 0?
            _xcp.Program(new List<byte>(UserConfiguration.GetDefaultConfiguration()), 0x04, 0x00);
            //run(0x00)
            _xcp.ProgramReset();
        }

        public ITrinityUserConfiguration UserConfiguration { get; }

        public uint Calculate(uint seed)
        {
            // The key is the seed plus 321, so seed 1000 gives 1321. In an unchecked context the
            // sum wraps past uint.MaxValue, so 0xFFFFFFFF gives 320.
            return seed += 321;
        }

        public void Disconnect()
        {
            _xcp.Disconnect();
        }

        public void StartTrigger()
        {

        }

        public void StopTrigger()
        {

        }

        public void Subscribe(ITriggerSink triggerSink)
        {
            // Adding the same sink twice makes it fire twice per record. List.Remove then drops
            // only its first entry.
            lock (_triggerSinks) _triggerSinks.Add(triggerSink);
        }

        public void Unsubscribe(ITriggerSink triggerSink)
        {
            lock (_triggerSinks) _triggerSinks.Remove(triggerSink);
        }

        /// <summary>
        /// Built from the current Name each time, unlike the signal owners fixed in the
        /// constructor.
        /// </summary>
        public string TriggerSourceName => Name + ":DataReceived";
    }
}
