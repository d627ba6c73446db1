/*
 * Connects one device application to the rest of the tool over an XCP link, exposing thirteen
 * 16-bit measurement values as signals and reading and writing two parameter blocks. Init must run
 * first: it fills UserConfiguration from 192 bytes read after SetMta(255, 255) and
 * ExtendedParameter from 4 bytes read after SetMta(254, 255). Poll then reads a 26-byte
 * measurement block after SetMta(241, 255) and feeds it to ProcessMeasurementData. The Download
 * methods write a parameter block back through the XCP programming commands. All methods share the
 * single _xcp channel.
 */
using Gallanix.Framework.Xcp.Protocol;
using GALLANIX.DalleNix.Model.Trinity;
using SignalManagement;
using System.Collections.Generic;
using System.Linq;

namespace GALLANIX.DalleNix.Model.Applications.Melnolor
{
    /// <summary>
    /// Serves as the device application, the signal provider and the seed-to-key calculator at
    /// once.
    /// </summary>
    public class MelnolorApplication : ITrinityApplication, ISignalSource, ISeedAndKeyCalculator
    {
        /// <summary>
        /// The one protocol channel used by every method, so each method leaves the MTA wherever
        /// its last command put it.
        /// </summary>
        private readonly XcpProtocol _xcp;

        #region Signals
        /// <summary>
        /// Each signal holds one 2-byte slot of the measurement block, in the order that GetSignals
        /// and ProcessMeasurementData both follow.
        /// </summary>
        private readonly ISignal C2_norm_Signal;
        private readonly ISignal C2_lzv_Signal;
        private readonly ISignal C2_norm_cal_Signal;
        private readonly ISignal C2_lzv_cal_Signal;
        private readonly ISignal callavikRaw_Signal;
        private readonly ISignal callavikCal_Signal;
        private readonly ISignal daltavexTh_Signal;
        private readonly ISignal daltavexHyst_Signal;
        private readonly ISignal CTEval_Signal;
        private readonly ISignal garvedexState_Signal;
        private readonly ISignal pwm_Signal;
        private readonly ISignal temperature_Signal;
        private readonly ISignal selectedParameter_Signal;
        #endregion

        public MelnolorApplication(XcpProtocol xcp, string name, SoftwareVersion version)
        {
            _xcp = xcp;
            Name = name;
            Version = version;
            UserConfiguration = new MelnolorConfiguration();
            ExtendedParameter = new MelnolorExtendedParameter();

            #region SignalInit
            C2_norm_Signal = new Signal<int>(name, "C2_norm");
            C2_lzv_Signal = new Signal<int>(name, "C2_lzv");
            C2_norm_cal_Signal = new Signal<int>(name, "C2_norm_cal");
            C2_lzv_cal_Signal = new Signal<int>(name, "C2_lzv_cal");
            callavikRaw_Signal = new Signal<int>(name, "callavikRaw");
            callavikCal_Signal = new Signal<int>(name, "callavik_cal");
            daltavexTh_Signal = new Signal<int>(name, "daltavexTh");
            daltavexHyst_Signal = new Signal<int>(name, "daltavexHyst");
            CTEval_Signal = new Signal<int>(name, "CTEval");
            garvedexState_Signal = new Signal<int>(name, "garvedexState");
            pwm_Signal = new Signal<int>(name, "pwm");
            temperature_Signal = new Signal<int>(name, "Temperature");
            selectedParameter_Signal = new Signal<int>(name, "selectedParameter");
            #endregion
        }

        /// <summary>
        /// Yields the signals lazily in block order, so the Nth signal decodes bytes 2N and 2N+1.
        /// </summary>
        public IEnumerable<ISignal> GetSignals()
        {
            yield return C2_norm_Signal;
            yield return C2_lzv_Signal;
            yield return C2_norm_cal_Signal;
            yield return C2_lzv_cal_Signal;
            yield return callavikRaw_Signal;
            yield return callavikCal_Signal;
            yield return daltavexTh_Signal;
            yield return daltavexHyst_Signal;
            yield return CTEval_Signal;
            yield return garvedexState_Signal;
            yield return pwm_Signal;
            yield return temperature_Signal;
            yield return selectedParameter_Signal;
        }

        public string Name { get; set; }

        public SoftwareVersion Version { get; set; }

        /// <summary>
        /// XCP UPLOAD advances the MTA after each read, so the six uploads of 32 bytes read one
        /// continuous 192-byte range. MelnolorConfiguration.SetConfiguration needs at least 184 of
        /// those bytes.
        /// </summary>
        public void Init()
        {
            List<byte> data = new List<byte>();
            _xcp.SetMta(255, 255);
            data.AddRange(_xcp.Upload(32));
            data.AddRange(_xcp.Upload(32));
            data.AddRange(_xcp.Upload(32));
            data.AddRange(_xcp.Upload(32));
            data.AddRange(_xcp.Upload(32));
            data.AddRange(_xcp.Upload(32));
            UserConfiguration.SetConfiguration(data.ToArray());

            // A new list is needed because data still holds the 192 bytes from the first read.
            _xcp.SetMta(254, 255);
            data = new List<byte>();
            data.AddRange(_xcp.Upload(4));
            ExtendedParameter.SetConfiguration(data.ToArray());
        }

        /// <summary>
        /// The 26 and 241 used here match the block length and MTA that Poll reads.
        /// </summary>
        public void SetupDaqMeasurement()
        {
            _xcp.SetDaqListMode(DaqListMode.DAQ | DaqListMode.TIMESTAMP, 0, 241, 1, 0);
            _xcp.SetDaqPointer(0, 0, 0);
            // Daltavex 2.0
            _xcp.WriteDaq(0, 26, 255, 241);
        }

        public void ProcessDAQData(byte sys, byte scan, byte[] data)
        {
        }

        /// <summary>
        /// Decodes 13 signed 16-bit values at offsets 0, 2, … 24, using 26 bytes in all. Widening
        /// to int keeps the sign, so a raw value of -5 is stored as -5.
        /// </summary>
        public void ProcessMeasurementData(byte[] data)
        {
            C2_norm_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(0).Take(2).ToArray(), 0));
            C2_lzv_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(2).Take(2).ToArray(), 0));
            C2_norm_cal_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(4).Take(2).ToArray(), 0));
            C2_lzv_cal_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(6).Take(2).ToArray(), 0));
            callavikRaw_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(8).Take(2).ToArray(), 0));
            callavikCal_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(10).Take(2).ToArray(), 0));
            daltavexTh_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(12).Take(2).ToArray(), 0));
            daltavexHyst_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(14).Take(2).ToArray(), 0));
            CTEval_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(16).Take(2).ToArray(), 0));
            garvedexState_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(18).Take(2).ToArray(), 0));
            pwm_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(20).Take(2).ToArray(), 0));
            temperature_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(22).Take(2).ToArray(), 0));
            selectedParameter_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(24).Take(2).ToArray(), 0));
        }

        /// <summary>
        /// Blocks the caller for 120 ms before each read.
        /// </summary>
        public void Poll()
        {
            System.Threading.Thread.Sleep(120);
            _xcp.SetMta(241, 255);
            var data = _xcp.Upload(26);
            ProcessMeasurementData(data);
        }


        /// <summary>
        /// Reads back the properties of UserConfiguration, serializes them with a trailing CRC and
        /// programs them into the region that Init reads.
        /// </summary>
        public void DownloadUserConfiguration()
        {
            _xcp.ProgramStart();
            System.Threading.Thread.Sleep(1000);
            // XCP PROGRAM_CLEAR and PROGRAM act at the current MTA, so the MTA has to be set
            // before those two commands run.
            _xcp.SetMta(255, 255);
            _xcp.ProgramClear((uint)0x00000000);
            _xcp.Program(new List<byte>(UserConfiguration.GetConfiguration()), 8, 0);
            _xcp.ProgramReset();
        }

        public void DownloadCalibration()
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Runs the same sequence as DownloadUserConfiguration, but targets the region that Init
        /// fills ExtendedParameter from.
        /// </summary>
        public void DownloadExtendedParameter()
        {
            _xcp.ProgramStart();
            System.Threading.Thread.Sleep(1000);
            _xcp.SetMta(254, 255);
            _xcp.ProgramClear((uint)0x00000000);
            _xcp.Program(new List<byte>(ExtendedParameter.GetConfiguration()), 8, 0);
            _xcp.ProgramReset();
        }

        /// <summary>
        /// GetDefaultConfiguration assigns its default values to UserConfiguration's properties as
        /// it serializes. After this call the in-memory configuration therefore matches what was
        /// programmed.
        /// </summary>
        public void DownloadDefaultConfiguration()
        {
            _xcp.ProgramStart();
            System.Threading.Thread.Sleep(1000);
            _xcp.SetMta(255, 255);
            _xcp.ProgramClear((uint)0x00000000);
            _xcp.Program(new List<byte>(UserConfiguration.GetDefaultConfiguration()), 8, 0);
            _xcp.ProgramReset();
        }

        public ITrinityUserConfiguration UserConfiguration { get; }

        public ITrinityUserConfiguration ExtendedParameter { get; }

        /// <summary>
        /// The key is the seed plus a fixed offset, so seed 100 gives 421. Under C#'s default
        /// unchecked arithmetic, a seed near uint.MaxValue wraps around to a small value.
        /// </summary>
        public uint Calculate(uint seed)
        {
            return seed + 321;
        }

    }
}
