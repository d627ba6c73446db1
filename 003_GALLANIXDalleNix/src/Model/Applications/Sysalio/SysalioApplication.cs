/*
 * Reads and writes two memory blocks of a device over an XCP connection and turns its measurement
 * frames into 23 integer signals. Init uploads a 128-byte calibration block and a 64-byte
 * configuration block into UserConfiguration. The Download methods then program blocks from
 * UserConfiguration back at the same MTA settings, so reads and writes must keep matching
 * addresses. ProcessMeasurementData routes each frame by its first 16-bit word to the Master,
 * System1 or System2 signal group, and records the subsystem and temperature values for every
 * frame. All device access goes through the single XcpProtocol instance given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gallanix.Framework.Xcp.Protocol;
using GALLANIX.DalleNix.Model.Trinity;
using SignalManagement;

namespace GALLANIX.DalleNix.Model.Applications.Sysalio
{
    public class SysalioApplication : ITrinityApplication, ISignalSource, ISeedAndKeyCalculator
    {
        /// <summary>
        /// Connection used by every method. Each memory operation below sets the MTA itself first
        /// rather than relying on a position left by an earlier call.
        /// </summary>
        private readonly XcpProtocol _xcp;

        #region Signals

        /// <summary>
        /// Holds the raw first word of each frame. That word is the selector that decides which of
        /// the groups below receives the frame's remaining words.
        /// </summary>
        private readonly ISignal _subSystem_Signal;
        private readonly ISignal _Master_C_N_Norm_Signal;
        private readonly ISignal _Master_C_N_LZVa21_Signal;
        private readonly ISignal _Master_C_F_LZVa21_Signal;
        private readonly ISignal _Master_C_N_Norm_Cal_Signal;
        private readonly ISignal _Master_C_N_LZVa21_Cal_Signal;
        private readonly ISignal _Master_C_F_LZVa21_Cal_Signal;
        private readonly ISignal _Master_level_Signal;


        private readonly ISignal _System1_C_N_Norm_Signal;
        private readonly ISignal _System1_C_N_LZVa21_Signal;
        private readonly ISignal _System1_C_F_LZVa21_Signal;
        private readonly ISignal _System1_C_N_Norm_Cal_Signal;
        private readonly ISignal _System1_C_N_LZVa21_Cal_Signal;
        private readonly ISignal _System1_C_F_LZVa21_Cal_Signal;
        private readonly ISignal _System1_level_Signal;

        private readonly ISignal _System2_C_N_Norm_Signal;
        private readonly ISignal _System2_C_N_LZVa21_Signal;
        private readonly ISignal _System2_C_F_LZVa21_Signal;
        private readonly ISignal _System2_C_N_Norm_Cal_Signal;
        private readonly ISignal _System2_C_N_LZVa21_Cal_Signal;
        private readonly ISignal _System2_C_F_LZVa21_Cal_Signal;
        private readonly ISignal _System2_level_Signal;

        /// <summary>
        /// Receives a value from every frame, whatever subsystem the frame carries.
        /// </summary>
        private readonly ISignal _temperature_Signal;

        #endregion

        /// <summary>
        /// Each signal is created with the application name as its source and a fixed signal name.
        /// UserConfiguration starts as a fresh SysalioConfiguration, whose block contents come from
        /// Init or from the caller before any download.
        /// </summary>
        public SysalioApplication(XcpProtocol xcp, string name, SoftwareVersion version)
        {
            _xcp = xcp;
            Name = name;
            Version = version;
            UserConfiguration = new SysalioConfiguration();

            _subSystem_Signal = new Signal<int>(name, "subSystem");

            _Master_C_N_Norm_Signal = new Signal<int>(name, "Master_C_N_Norm");
            _Master_C_N_LZVa21_Signal = new Signal<int>(name, "Master_C_N_LZVa21");
            _Master_C_F_LZVa21_Signal = new Signal<int>(name, "Master_C_F_LZVa21");
            _Master_C_N_Norm_Cal_Signal = new Signal<int>(name, "Master_C_N_Norm_Cal");
            _Master_C_N_LZVa21_Cal_Signal = new Signal<int>(name, "Master_C_N_LZVa21_Cal");
            _Master_C_F_LZVa21_Cal_Signal = new Signal<int>(name, "Master_C_F_LZVa21_Cal");
            _Master_level_Signal = new Signal<int>(name, "Master_Level");

            _System1_C_N_Norm_Signal = new Signal<int>(name, "System1_C_N_Norm");
            _System1_C_N_LZVa21_Signal = new Signal<int>(name, "System1_C_N_LZVa21");
            _System1_C_F_LZVa21_Signal = new Signal<int>(name, "System1_C_F_LZVa21");
            _System1_C_N_Norm_Cal_Signal = new Signal<int>(name, "System1_C_N_Norm_Cal");
            _System1_C_N_LZVa21_Cal_Signal = new Signal<int>(name, "System1_C_N_LZVa21_Cal");
            _System1_C_F_LZVa21_Cal_Signal = new Signal<int>(name, "System1_C_F_LZVa21_Cal");
            _System1_level_Signal = new Signal<int>(name, "System1_Level");

            _System2_C_N_Norm_Signal = new Signal<int>(name, "System2_C_N_Norm");
            _System2_C_N_LZVa21_Signal = new Signal<int>(name, "System2_C_N_LZVa21");
            _System2_C_F_LZVa21_Signal = new Signal<int>(name, "System2_C_F_LZVa21");
            _System2_C_N_Norm_Cal_Signal = new Signal<int>(name, "System2_C_N_Norm_Cal");
            _System2_C_N_LZVa21_Cal_Signal = new Signal<int>(name, "System2_C_N_LZVa21_Cal");
            _System2_C_F_LZVa21_Cal_Signal = new Signal<int>(name, "System2_C_F_LZVa21_Cal");
            _System2_level_Signal = new Signal<int>(name, "System2_Level");
            _temperature_Signal = new Signal<int>(name, "Temperature");
        }

        /// <summary>
        /// Lazily yields the same 23 signal instances on every enumeration. Subsystem and
        /// temperature come first, then the three groups of seven in Master, System1, System2
        /// order, which differs from the field declaration order.
        /// </summary>
        public IEnumerable<ISignal> GetSignals()
        {
            yield return _subSystem_Signal;
            yield return _temperature_Signal;

            // Master
            yield return _Master_C_N_Norm_Signal;
            yield return _Master_C_N_LZVa21_Signal;
            yield return _Master_C_F_LZVa21_Signal;
            yield return _Master_C_N_Norm_Cal_Signal;
            yield return _Master_C_N_LZVa21_Cal_Signal;
            yield return _Master_C_F_LZVa21_Cal_Signal;
            yield return _Master_level_Signal;

            // System 1
            yield return _System1_C_N_Norm_Signal;
            yield return _System1_C_N_LZVa21_Signal;
            yield return _System1_C_F_LZVa21_Signal;
            yield return _System1_C_N_Norm_Cal_Signal;
            yield return _System1_C_N_LZVa21_Cal_Signal;
            yield return _System1_C_F_LZVa21_Cal_Signal;
            yield return _System1_level_Signal;

            // System 2
            yield return _System2_C_N_Norm_Signal;
            yield return _System2_C_N_LZVa21_Signal;
            yield return _System2_C_F_LZVa21_Signal;
            yield return _System2_C_N_Norm_Cal_Signal;
            yield return _System2_C_N_LZVa21_Cal_Signal;
            yield return _System2_C_F_LZVa21_Cal_Signal;
            yield return _System2_level_Signal;
        }

        public string Name { get; set; }
        public SoftwareVersion Version { get; set; }

        public void Init()
        {
            // Init Calibration
            List<byte> data = new List<byte>();

            // The calibration block is read from the address selected here. Per XCP, each Upload
            // continues where the previous one ended, so four 32-byte uploads read one contiguous
            // 128-byte block. DownloadCalibration writes back at this same MTA setting.
            _xcp.SetMta(255, 0xff);

            data.AddRange(_xcp.Upload(32));
            data.AddRange(_xcp.Upload(32));
            data.AddRange(_xcp.Upload(32));
            data.AddRange(_xcp.Upload(32));

            UserConfiguration.SetCalibration(data.ToArray());

            // Init Configuration
            data = new List<byte>();

            // A new list keeps the 64 configuration bytes from being appended to the calibration
            // bytes. This address matches the one used by DownloadUserConfiguration and
            // DownloadDefaultConfiguration.
            _xcp.SetMta(242, 0xff);

            data.AddRange(_xcp.Upload(32));
            data.AddRange(_xcp.Upload(32));

            UserConfiguration.SetConfiguration(data.ToArray());
        }

        public void SetupDaqMeasurement()
        {
            // Configures DAQ list 0 for cyclic transfer, points at its first ODT entry with
            // SetDaqPointer(0, 0, 0) and writes one entry. The values are passed unchanged.
            // ProcessMeasurementData reads 18 bytes from each frame.
            _xcp.SetDaqListMode(DaqListMode.Cyclic, 0, 241, 1, 0);
            _xcp.SetDaqPointer(0, 0, 0);
            _xcp.WriteDaq(0x00, 0x12, 255, 241);
        }

        public void ProcessDAQData(byte sys, byte scan, byte[] data)
    {
     
    }

        /// <summary>
        /// Frame layout: bytes 0-1 hold the subsystem selector, bytes 2-15 hold seven 16-bit values
        /// for the selected group in the order of the fields, and bytes 16-17 hold the temperature.
        /// All are decoded with _xcp.BitConverter, so byte order follows the protocol object.
        /// Example: a frame whose selector is 1 puts bytes 2-3 into System1_C_N_Norm and bytes
        /// 14-15 into System1_Level.
        /// </summary>
        public void ProcessMeasurementData(byte[] data)
        {
            _subSystem_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(0).Take(2).ToArray(), 0));

            // The selector is decoded again for each comparison. Any value other than 0, 1 or 2
            // matches no branch, so only the subsystem and temperature values are recorded for
            // that frame.
            if (_xcp.BitConverter.ToInt16(data.Skip(0).Take(2).ToArray(), 0) == 0)
            {
                // Master Signals
                _Master_C_N_Norm_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(2).Take(2).ToArray(), 0));
                _Master_C_N_LZVa21_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(4).Take(2).ToArray(), 0));
                _Master_C_F_LZVa21_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(6).Take(2).ToArray(), 0));
                _Master_C_N_Norm_Cal_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(8).Take(2).ToArray(), 0));
                _Master_C_N_LZVa21_Cal_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(10).Take(2).ToArray(), 0));
                _Master_C_F_LZVa21_Cal_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(12).Take(2).ToArray(), 0));
                _Master_level_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(14).Take(2).ToArray(), 0));
            }
            else if (_xcp.BitConverter.ToInt16(data.Skip(0).Take(2).ToArray(), 0) == 1)
            {
                // System1 Signals
                _System1_C_N_Norm_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(2).Take(2).ToArray(), 0));
                _System1_C_N_LZVa21_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(4).Take(2).ToArray(), 0));
                _System1_C_F_LZVa21_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(6).Take(2).ToArray(), 0));
                _System1_C_N_Norm_Cal_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(8).Take(2).ToArray(), 0));
                _System1_C_N_LZVa21_Cal_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(10).Take(2).ToArray(), 0));
                _System1_C_F_LZVa21_Cal_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(12).Take(2).ToArray(), 0));
                _System1_level_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(14).Take(2).ToArray(), 0));
            }
            else if (_xcp.BitConverter.ToInt16(data.Skip(0).Take(2).ToArray(), 0) == 2)
            {
                // System2 Signals
                _System2_C_N_Norm_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(2).Take(2).ToArray(), 0));
                _System2_C_N_LZVa21_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(4).Take(2).ToArray(), 0));
                _System2_C_F_LZVa21_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(6).Take(2).ToArray(), 0));
                _System2_C_N_Norm_Cal_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(8).Take(2).ToArray(), 0));
                _System2_C_N_LZVa21_Cal_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(10).Take(2).ToArray(), 0));
                _System2_C_F_LZVa21_Cal_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(12).Take(2).ToArray(), 0));
                _System2_level_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(14).Take(2).ToArray(), 0));
            }

            // Add Temperature Signal value
            _temperature_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(16).Take(2).ToArray(), 0));
        }

        public void Poll()
        {
            throw new NotImplementedException();
        }

        public void DownloadUserConfiguration()
        {
            // Programming sequence: start, wait one second, select the target address, clear,
            // write the bytes, reset. The MTA must be set before ProgramClear and Program, because
            // XCP applies both at the current MTA.
            _xcp.ProgramStart();
            System.Threading.Thread.Sleep(1000);

            _xcp.SetMta(242, 0xff);
            _xcp.ProgramClear(0);
            // Sends whatever UserConfiguration holds at call time. After Init, that is the
            // uploaded block unless the caller has changed it since. The 8 and 0 are passed
            // through unchanged.
            _xcp.Program(new List<byte>(UserConfiguration.GetConfiguration()), 8, 0);
            _xcp.ProgramReset();
        }

        public void DownloadCalibration()
        {
            _xcp.ProgramStart();
            System.Threading.Thread.Sleep(1000);

            // Same sequence as DownloadUserConfiguration, but at the calibration address that Init
            // reads from, and with the calibration bytes.
            _xcp.SetMta(255, 0xff);
            _xcp.ProgramClear(0);
            _xcp.Program(new List<byte>(UserConfiguration.GetCalibration()), 8, 0);
            _xcp.ProgramReset();
        }

        public void DownloadDefaultConfiguration()
        {
            _xcp.ProgramStart();
            System.Threading.Thread.Sleep(1000);

            // Writes the default configuration to the configuration address, replacing whatever
            // DownloadUserConfiguration placed there.
            _xcp.SetMta(242, 0xff);
            _xcp.ProgramClear(0);
            _xcp.Program(new List<byte>(UserConfiguration.GetDefaultConfiguration()), 8, 0);
            _xcp.ProgramReset();
        }

        /// <summary>
        /// Set once in the constructor. Init fills it, and the Download methods read from it, so it
        /// is the shared store for the block bytes.
        /// </summary>
        public ITrinityUserConfiguration UserConfiguration { get; }

        public ITrinityUserConfiguration ExtendedParameter => throw new NotImplementedException();

        public uint Calculate(uint seed)
        {
            // The key is the seed plus 321. In an unchecked context, uint addition wraps, so a
            // seed of 0xFFFFFFFF gives 320.
            return seed + 321;
        }

        public void DownloadExtendedParameter()
        {
            throw new NotImplementedException();
        }
    }
}
