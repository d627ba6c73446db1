/*
 * Connects one device over an XCP link to the rest of the program. Init uploads the calibration
 * and configuration blocks into a SynoliaConfiguration. Poll uploads a 36-byte measurement record
 * and splits it across fourteen integer signals. The download methods program a block built by
 * that configuration back to the device. Until Init runs, UserConfiguration holds only the default
 * property values.
 */
using GALLANIX.DalleNix.Model.Trinity;
using Gallanix.Framework.Xcp.Common;
using Gallanix.Framework.Xcp.Protocol;
using SignalManagement;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace GALLANIX.DalleNix.Model.Applications.Synolia
{
    public class SynoliaApplication : ITrinityApplication, ISignalSource, ISeedAndKeyCalculator
    {
        /// <summary>
        /// Shared by every upload and programming sequence. Each such method sets its own MTA
        /// first, so none depends on where an earlier call left it.
        /// </summary>
        private readonly XcpProtocol _xcp;

        /// <summary>
        /// One signal per field of the measurement record. The three filter signals are published
        /// under names ending in _Cal, and _tankState_Signal under Tank.
        /// </summary>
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

        public SynoliaApplication(XcpProtocol xcp, string name, SoftwareVersion version)
        {
            _xcp = xcp;
            Name = name;
            Version = version;

            UserConfiguration = new SynoliaConfiguration();

            _C_N_Norm_Signal = new Signal<int>(name, "C_N_Norm");
            _C_N_LZVa21_Signal = new Signal<int>(name, "C_N_LZVa21");
            _C_F_LZVa21_Signal = new Signal<int>(name, "C_F_LZVa21");
            _C_N_Norm_Filter_Signal = new Signal<int>(name, "C_N_Norm_Cal");
            _C_N_LZVa21_Filter_Signal = new Signal<int>(name, "C_N_LZVa21_Cal");
            _C_F_LZVa21_Filter_Signal = new Signal<int>(name, "C_F_LZVa21_Cal");
            _Ca_Signal = new Signal<int>(name, "Ca");
            _Cb_Signal = new Signal<int>(name, "Cb");
            _distanceSquared_Signal = new Signal<int>(name, "distanceSquared");
            _gx_film_Signal = new Signal<int>(name, "gx_film");
            _delta_Dropvalue_Signal = new Signal<int>(name, "delta_Dropvalue");
            _level_Signal = new Signal<int>(name, "Level");
            _tankState_Signal = new Signal<int>(name, "Tank");
            _temperature_Signal = new Signal<int>(name, "Temperature");
        }

        /// <summary>
        /// Yields the signals lazily in a fixed order that differs from the record layout. Here
        /// gx_film comes before delta_Dropvalue, while in the record delta_Dropvalue is at byte 24
        /// and gx_film at byte 28.
        /// </summary>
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

        /// <summary>
        /// Reads the calibration region as 32 + 8 = 40 bytes, matching the 36 data bytes plus
        /// 4-byte CRC that GetCalibration builds. It then reads the configuration region as 32 + 32
        /// + 16 = 80 bytes, matching 76 data bytes plus CRC. The chunks are appended in upload
        /// order, and the Set methods ignore the trailing CRC.
        /// </summary>
        public void Init()
        {
            var cal = new List<byte>();
            _xcp.SetMta(0xFF, 0xFF);
            cal.AddRange(_xcp.Upload(32));
            cal.AddRange(_xcp.Upload(8));
            UserConfiguration.SetCalibration(cal.ToArray());

            var config = new List<byte>();
            _xcp.SetMta(0xF2, 0xFF);
            config.AddRange(_xcp.Upload(32));
            config.AddRange(_xcp.Upload(32));
            config.AddRange(_xcp.Upload(16));
            UserConfiguration.SetConfiguration(config.ToArray());
        }

        /// <summary>
        /// The DAQ pointer is set to list 0, ODT 0, entry 0 before WriteDaq, because WriteDaq fills
        /// whichever entry the pointer selects.
        /// </summary>
        public void SetupDaqMeasurement()
        {
            _xcp.SetDaqListMode(DaqListMode.DAQ, 0, 0xF1, 1, 0);
            _xcp.SetDaqPointer(0, 0, 0);
            _xcp.WriteDaq(0x00, 0x24, 0xFF, 0xF1);
        }

        public void ProcessDAQData(byte sys, byte scan, byte[] data)
        {
        }

        /// <summary>
        /// Decodes the record with the protocol's BitConverter, so byte order follows the XCP link
        /// rather than the host. Bytes 0–11 hold six 16-bit values, bytes 12–27 hold four 32-bit
        /// values (Ca, Cb, distanceSquared, delta_Dropvalue), and bytes 28–35 hold four 16-bit
        /// values. Each value is widened to int and appended to its signal; for example, bytes
        /// 30–31 give one Level sample.
        /// </summary>
        public void ProcessMeasurementData(byte[] data)
        {
            _C_N_Norm_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(0).Take(2).ToArray(), 0));
            _C_N_LZVa21_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(2).Take(2).ToArray(), 0));
            _C_F_LZVa21_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(4).Take(2).ToArray(), 0));
            _C_N_Norm_Filter_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(6).Take(2).ToArray(), 0));
            _C_N_LZVa21_Filter_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(8).Take(2).ToArray(), 0));
            _C_F_LZVa21_Filter_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(10).Take(2).ToArray(), 0));
            _Ca_Signal.AddValue((int)_xcp.BitConverter.ToInt32(data.Skip(12).Take(4).ToArray(), 0));
            _Cb_Signal.AddValue((int)_xcp.BitConverter.ToInt32(data.Skip(16).Take(4).ToArray(), 0));
            _distanceSquared_Signal.AddValue((int)_xcp.BitConverter.ToInt32(data.Skip(20).Take(4).ToArray(), 0));
            _delta_Dropvalue_Signal.AddValue((int)_xcp.BitConverter.ToInt32(data.Skip(24).Take(4).ToArray(), 0));
            _gx_film_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(28).Take(2).ToArray(), 0));
            _level_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(30).Take(2).ToArray(), 0));
            _tankState_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(32).Take(2).ToArray(), 0));
            _temperature_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(34).Take(2).ToArray(), 0));
        }

        /// <summary>
        /// Waits 120 ms before each read, so a loop calling Poll takes at most about 1000 / 120 ≈ 8
        /// samples per second. It then uploads exactly the 36 bytes that ProcessMeasurementData
        /// decodes.
        /// </summary>
        public void Poll()
        {
            Thread.Sleep(120);
            _xcp.SetMta(0xF1, 0xFF);
            byte[] data = _xcp.Upload(36);
            ProcessMeasurementData(data);
        }

        /// <summary>
        /// All three download methods use the same sequence: start programming, wait one second,
        /// set the MTA, clear, write the block, then reset. The MTA must be set before ProgramClear
        /// and Program, since both act at that address.
        /// </summary>
        public void DownloadUserConfiguration()
        {
            _xcp.ProgramStart();
            Thread.Sleep(1000);
            _xcp.SetMta(0xF2, 0xFF);
            _xcp.ProgramClear(0x00000000);
            _xcp.Program(new List<byte>(UserConfiguration.GetConfiguration()), 8, 0);
            _xcp.ProgramReset();
        }

        public void DownloadCalibration()
        {
            _xcp.ProgramStart();
            Thread.Sleep(1000);
            _xcp.SetMta(0xFF, 0xFF);
            _xcp.ProgramClear(0x00000000);
            _xcp.Program(new List<byte>(UserConfiguration.GetCalibration()), 8, 0);
            _xcp.ProgramReset();
        }

        /// <summary>
        /// GetDefaultConfiguration also stores the defaults in UserConfiguration, so the in-memory
        /// values match what is written here.
        /// </summary>
        public void DownloadDefaultConfiguration()
        {
            _xcp.ProgramStart();
            Thread.Sleep(1000);
            _xcp.SetMta(0xF2, 0xFF);
            _xcp.ProgramClear(0x00000000);
            _xcp.Program(new List<byte>(UserConfiguration.GetDefaultConfiguration()), 8, 0);
            _xcp.ProgramReset();
        }

        public ITrinityUserConfiguration UserConfiguration { get; }
        /// <summary>
        /// This application has no extended parameters; both this property and
        /// DownloadExtendedParameter throw NotSupportedException.
        /// </summary>
        public ITrinityUserConfiguration ExtendedParameter => throw new System.NotSupportedException();

        /// <summary>
        /// The key is the seed plus 321. In the default unchecked context the sum wraps modulo
        /// 2^32, so seed 4294967295 gives key 320.
        /// </summary>
        public uint Calculate(uint seed)
        {
            return seed + 321;
        }

        public void DownloadExtendedParameter()
        {
            throw new System.NotSupportedException();
        }
    }
}
