/*
 * Drives a level-switch device over an XCP connection: it reads the device's configuration blocks,
 * samples a 24-byte measurement record and writes configuration images back into flash. Init fills
 * the two configuration objects from the blocks at addresses 255 and 254. Poll or the DAQ setup
 * reads the record at address 241, and ProcessMeasurementData splits it into twelve signals. The
 * download methods each run the same program sequence, so they must not overlap on one connection.
 * Calculate supplies the key for the seed-and-key unlock.
 */
namespace GALLANIX.DalleNix.Model.Applications.GARVEDEXLevelSwitchRedesign
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;


    using GALLANIX.DalleNix.Model.Trinity;


    using SignalManagement;

    using Gallanix.Framework.Xcp.Protocol;

    public class GARVEDEXLevelSwitchRedesignApplication : ITrinityApplication, ISignalSource, ISeedAndKeyCalculator
    {
        /// <summary>
        /// The only route to the device. Every read, DAQ setup and flash write goes through it, so
        /// calls from different methods share its MTA state.
        /// </summary>
        private readonly XcpProtocol _xcp;

        public string Name { get; set; }

        public SoftwareVersion Version { get; set; }

        public GARVEDEXLevelSwitchRedesignApplication(XcpProtocol xcp, string name, SoftwareVersion version)
        {
            this._xcp = xcp;

            this.Name = name;
            this.Version = version;

            this.UserConfiguration = new GARVEDEXLevelSwitchRedesignConfiguration();
            this.ExtendedParameter = new GARVEDEXLevelSwitchRedesignExtendedParameter();

            this.C2_norm_Signal      = new Signal<int>(name, "C2_norm");
            this.C2_lzv_Signal       = new Signal<int>(name, "C2_lzv");
            this.C2_norm_cal_Signal  = new Signal<int>(name, "C2_norm_cal");
            this.C2_lzv_cal_Signal   = new Signal<int>(name, "C2_lzv_cal");
            this.callavikRaw_Signal   = new Signal<int>(name, "callavikRaw");
            this.callavikCal_Signal   = new Signal<int>(name, "callavik_cal");
            this.daltavexTh_Signal    = new Signal<int>(name, "daltavexTh");
            this.daltavexHyst_Signal  = new Signal<int>(name, "daltavexHyst");
            this.CTEval_Signal       = new Signal<int>(name, "CTEval");
            this.garvedexState_Signal     = new Signal<int>(name, "garvedexState");
            this.temperature_Signal  = new Signal<int>(name, "Temperature");
            this.selectedParameter_Signal  = new Signal<int>(name, "selectedParameter");
        }

        /// <summary>
        /// Each signal is assigned exactly once in the constructor. The null initializer only
        /// matters if construction fails partway.
        /// </summary>
        private readonly ISignal C2_norm_Signal               = null;
        private readonly ISignal C2_lzv_Signal                = null;
        private readonly ISignal C2_norm_cal_Signal           = null;
        private readonly ISignal C2_lzv_cal_Signal            = null;
        private readonly ISignal callavikRaw_Signal            = null;
        private readonly ISignal callavikCal_Signal            = null;
        private readonly ISignal daltavexTh_Signal             = null;
        private readonly ISignal daltavexHyst_Signal           = null;
        private readonly ISignal CTEval_Signal                = null;
        private readonly ISignal garvedexState_Signal              = null;
        private readonly ISignal temperature_Signal           = null;
        private readonly ISignal selectedParameter_Signal           = null;

        /// <summary>
        /// The yield order matches the byte order of the measurement record: the first signal comes
        /// from bytes 0–1 and the last from bytes 22–23.
        /// </summary>
        public IEnumerable<ISignal> GetSignals()
        {
            yield return this.C2_norm_Signal;
            yield return this.C2_lzv_Signal;

            yield return this.C2_norm_cal_Signal;
            yield return this.C2_lzv_cal_Signal;
            yield return this.callavikRaw_Signal;
            yield return this.callavikCal_Signal;
            yield return this.daltavexTh_Signal;
            yield return this.daltavexHyst_Signal;
            yield return this.CTEval_Signal;
            yield return this.garvedexState_Signal;
            yield return this.temperature_Signal;
            yield return this.selectedParameter_Signal;
        }


        public void Init()
        {
            List<byte> userConfigurationByteList = new List<byte>();

            // XCP uploads continue from the MTA, which each upload advances. Setting it once means
            // the six 32-byte reads below return 192 contiguous bytes.
            this._xcp.SetMta(255, 0xff);
            userConfigurationByteList.AddRange(this._xcp.Upload(32));
            userConfigurationByteList.AddRange(this._xcp.Upload(32));
            userConfigurationByteList.AddRange(this._xcp.Upload(32));
            userConfigurationByteList.AddRange(this._xcp.Upload(32));
            userConfigurationByteList.AddRange(this._xcp.Upload(32));
            userConfigurationByteList.AddRange(this._xcp.Upload(32));
            this.UserConfiguration.SetConfiguration(userConfigurationByteList.ToArray());

            // The MTA must be reset here; otherwise this upload would continue after the 192 bytes
            // just read.
            this._xcp.SetMta(254, 0xff);
            // A new list is needed so the extended parameter sees only its own 4 bytes, not the
            // user configuration bytes appended to them.
            userConfigurationByteList = new List<byte>();
            userConfigurationByteList.AddRange(this._xcp.Upload(4));
            this.ExtendedParameter.SetConfiguration(userConfigurationByteList.ToArray());
        }


        public void SetupDaqMeasurement()
        {
            // Configures DAQ list 0 for timestamped transfer. This is the asynchronous alternative
            // to the Upload in Poll.
            this._xcp.SetDaqListMode(DaqListMode.Timestamp, 0, 241, 1, 0);
            this._xcp.SetDaqPointer(0, 0, 0);
            byte addressExtension = 0xff;
            // Points the single DAQ entry at the same 24-byte record at address 241, extension
            // 0xff, that Poll reads.
            this._xcp.WriteDaq(0, 24, addressExtension, 241);
        }

        public void ProcessDAQData(byte sys, byte scan, byte[] data)
        {
        }

        /// <summary>
        /// Expects at least 24 bytes and decodes twelve consecutive 16-bit signed values through
        /// the connection's own BitConverter. A shorter array makes Take return fewer than 2 bytes,
        /// and ToInt16 then throws.
        /// </summary>
        public void ProcessMeasurementData(byte[] data)
        {
            this.C2_norm_Signal.AddValue((int)this._xcp.BitConverter.ToInt16(data.Skip(0).Take(2).ToArray(), 0));
            this.C2_lzv_Signal.AddValue((int)this._xcp.BitConverter.ToInt16(data.Skip(2).Take(2).ToArray(), 0));
            this.C2_norm_cal_Signal.AddValue((int)this._xcp.BitConverter.ToInt16(data.Skip(4).Take(2).ToArray(), 0));
            this.C2_lzv_cal_Signal.AddValue((int)this._xcp.BitConverter.ToInt16(data.Skip(6).Take(2).ToArray(), 0));
            this.callavikRaw_Signal.AddValue((int)this._xcp.BitConverter.ToInt16(data.Skip(8).Take(2).ToArray(), 0));
            this.callavikCal_Signal.AddValue((int)this._xcp.BitConverter.ToInt16(data.Skip(10).Take(2).ToArray(), 0));
            this.daltavexTh_Signal.AddValue((int)this._xcp.BitConverter.ToInt16(data.Skip(12).Take(2).ToArray(), 0));
            this.daltavexHyst_Signal.AddValue((int)this._xcp.BitConverter.ToInt16(data.Skip(14).Take(2).ToArray(), 0));
            this.CTEval_Signal.AddValue((int)this._xcp.BitConverter.ToInt16(data.Skip(16).Take(2).ToArray(), 0));
            this.garvedexState_Signal.AddValue((int)this._xcp.BitConverter.ToInt16(data.Skip(18).Take(2).ToArray(), 0));
            this.temperature_Signal.AddValue((int)this._xcp.BitConverter.ToInt16(data.Skip(20).Take(2).ToArray(), 0));
            this.selectedParameter_Signal.AddValue((int)this._xcp.BitConverter.ToInt16(data.Skip(22).Take(2).ToArray(), 0));
        }

        /// <summary>
        /// Reads one sample per call. The 120 ms sleep blocks the caller, which limits polling to
        /// roughly eight samples a second.
        /// </summary>
        public void Poll()
        {
            System.Threading.Thread.Sleep(120);
            this._xcp.SetMta(241, 0xff);
            byte[] data = this._xcp.Upload(24);
            this.ProcessMeasurementData(data);
        }


        public void DownloadUserConfiguration()
        {
            // ProgramStart must come before ProgramClear and Program. The one-second sleep gives
            // the device time to enter programming mode before the MTA is set.
            this._xcp.ProgramStart();
            System.Threading.Thread.Sleep(1000);
            this._xcp.SetMta(255, 0xff);
            this._xcp.ProgramClear(0x00000000);
            this._xcp.Program(new List<byte>(this.UserConfiguration.GetConfiguration()), 4, 0);
            // Ends the programming session. The device's contents only match the new image after
            // this reset.
            this._xcp.ProgramReset();
        }


        public void DownloadCalibration()
        {
            throw new NotImplementedException();
        }

        public void DownloadExtendedParameter()
        {
            
                // Same sequence as the user configuration download, but aimed at the block at
                // address 254 that Init reads 4 bytes from.
                this._xcp.ProgramStart();
                System.Threading.Thread.Sleep(1000);
                this._xcp.SetMta(254, 0xff);
                this._xcp.ProgramClear(0x00000000);
                this._xcp.Program(new List<byte>(this.ExtendedParameter.GetConfiguration()), 4, 0);
                this._xcp.ProgramReset();

            
        }

        /// <summary>
        /// Writes the default image instead of the current values. GetDefaultConfiguration may also
        /// change the in-memory UserConfiguration.
        /// </summary>
        public void DownloadDefaultConfiguration()
        {
            this._xcp.ProgramStart();
            System.Threading.Thread.Sleep(1000);
            this._xcp.SetMta(255, 0xff);
            this._xcp.ProgramClear(0x00000000);
            this._xcp.Program(new List<byte>(this.UserConfiguration.GetDefaultConfiguration()), 4, 0);
            this._xcp.ProgramReset();
        }

        public ITrinityUserConfiguration UserConfiguration { get; }

        public ITrinityUserConfiguration ExtendedParameter { get; }

        /// <summary>
        /// Adds a fixed offset to the seed, so seed 100 gives key 421.
        /// </summary>
        public uint Calculate(uint seed)
        {
            return seed + 321;
        }
    }
}
