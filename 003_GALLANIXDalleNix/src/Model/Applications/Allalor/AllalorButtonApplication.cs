/*
 * Talks to a device through an XCP protocol object. Init uploads 64 bytes from one memory address
 * into an AllalorButtonConfiguration. Poll uploads a measurement block and splits it into sixteen
 * integer signals. The Download methods clear and reprogram the configuration area. The
 * configuration class converts between its properties and a 64-byte image: fifteen 4-byte values
 * followed by a CRC computed over them. Unless Init or a caller has filled those properties first,
 * DownloadUserConfiguration programs all-zero values together with their CRC.
 */
using Gallanix.Framework.Xcp.Common;
using Gallanix.Framework.Xcp.Protocol;
using GALLANIX.DalleNix.Model.Trinity;
using SignalManagement;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace GALLANIX.DalleNix.Model.Applications.Allalor
{
    /// <summary>
    /// Application for the tool 'Allalor Button 1000N'.
    /// </summary>
    public class AllalorButtonApplication : ITrinityApplication, ISignalSource, ISeedAndKeyCalculator
    {
        // xcp protocol
        private XcpProtocol _xcp;
      
        /// <summary>
        /// One signal per 2-byte slot of the polled measurement block, declared in the same order
        /// that ProcessMeasurementData decodes the slots and GetSignals yields them.
        /// </summary>
        private ISignal _d0_Signal;
        private ISignal _d0_t_Signal;
        private ISignal _d1_Signal;
        private ISignal _openingWishDuration_Signal;
        private ISignal _turnOn_Signal;
        private ISignal _dirtState_Signal;
        private ISignal _evalState_Signal;
        private ISignal _ADC_5_Signal;
        private ISignal _ADC_7_Signal;
        private ISignal _ADC_9_Signal;
        private ISignal _ADC_11_Signal;
        private ISignal _emergencyState_Signal;
        private ISignal _emergencyTapCounter_Signal;
        private ISignal _ledState_Signal;
        private ISignal _d0MaxValue_Signal;
        private ISignal _temperature_Signal;

        /// <summary>
        /// Each signal is created with the application name as its first argument, so two instances
        /// built with the same name produce signals with matching names. The configuration object
        /// starts with every property at its default of zero until Init reads the device.
        /// </summary>
        public AllalorButtonApplication(XcpProtocol xcp, string name, SoftwareVersion version)
        {
            _xcp = xcp;
            Name = name;
            Version = version;
            UserConfiguration = new AllalorButtonConfiguration();

            _d0_Signal = new Signal<int>(name, "d0");
            _d0_t_Signal = new Signal<int>(name, "d0_t");
            _d1_Signal = new Signal<int>(name, "d1");
            _openingWishDuration_Signal = new Signal<int>(name, "openingWishDuration");
            _turnOn_Signal = new Signal<int>(name, "turnOn");
            _dirtState_Signal = new Signal<int>(name, "dirtState");
            _evalState_Signal = new Signal<int>(name, "evalState");
            _ADC_5_Signal = new Signal<int>(name, "ADC_5");
            _ADC_7_Signal = new Signal<int>(name, "ADC_7");
            _ADC_9_Signal = new Signal<int>(name, "ADC_9");
            _ADC_11_Signal = new Signal<int>(name, "ADC_11");
            _emergencyState_Signal = new Signal<int>(name, "emergencyState");
            _emergencyTapCounter_Signal = new Signal<int>(name, "emergencyTapCounter");
            _ledState_Signal = new Signal<int>(name, "ledState");
            _d0MaxValue_Signal = new Signal<int>(name, "d0MaxValue");
            _temperature_Signal = new Signal<int>(name, "Temperature");
        }

        /// <summary>
        /// Yields the fields lazily in declaration order, which matches the byte order of the
        /// measurement block. A consumer that enumerates twice gets the same signal instances
        /// again, not copies.
        /// </summary>
        public IEnumerable<ISignal> GetSignals()
        {
            yield return _d0_Signal;
            yield return _d0_t_Signal;
            yield return _d1_Signal;
            yield return _openingWishDuration_Signal;
            yield return _turnOn_Signal;
            yield return _dirtState_Signal;
            yield return _evalState_Signal;
            yield return _ADC_5_Signal;
            yield return _ADC_7_Signal;
            yield return _ADC_9_Signal;
            yield return _ADC_11_Signal;
            yield return _emergencyState_Signal;
            yield return _emergencyTapCounter_Signal;
            yield return _ledState_Signal;
            yield return _d0MaxValue_Signal;
            yield return _temperature_Signal;
        }

        public string Name { get; set; }

        public SoftwareVersion Version { get; set; }

        public void Init()
        {
            // The two uploads are appended in call order, so the first 32 bytes become offsets 0
            // to 31 of the configuration image and the second 32 bytes become offsets 32 to 63.
            List<byte> allDataList = new List<byte>();

            // Upload reads from the memory transfer address, so the address has to be set before
            // the first read. The second Upload is issued without another SetMta, so it relies on
            // the first read having moved the address forward.
            this._xcp.SetMta(0xFFu, (byte)0xFF);
            allDataList.AddRange(_xcp.Upload((byte)32));

            allDataList.AddRange(_xcp.Upload((byte)32));

            // The two 32-byte reads give exactly 64 bytes, which meets SetConfiguration's minimum
            // length. If either upload returned fewer bytes, SetConfiguration would leave every
            // property unchanged without reporting it.
            UserConfiguration.SetConfiguration(allDataList.ToArray());
        }

        public void SetupDaqMeasurement()
        {
            // Configures DAQ list 0 and then selects entry 0 with the DAQ pointer. In XCP,
            // WRITE_DAQ fills the entry chosen by SET_DAQ_PTR, so these two calls must stay in
            // this order before WriteDaq.
            _xcp.SetDaqListMode(DaqListMode.Timestamp, 0, (ushort)0xF1, 1, 0);
            _xcp.SetDaqPointer(0, 0, 0);

            // STIM for CONFIG
            _xcp.WriteDaq(0x00, 0x20, 0xFF, 0xF1u);
        }

        public void ProcessDAQData(byte sys, byte scan, byte[] data)
        {
        }

        /// <summary>
        /// Decodes 16 consecutive 2-byte fields starting at offset 0, reading bytes 0 to 31 with
        /// the protocol's own byte converter. Most fields are read as unsigned, but d1 and the
        /// temperature are read as signed. For example, a raw field of all one bits becomes 65535
        /// for d0 but -1 for d1 or the temperature. Each call appends one value to every signal.
        /// </summary>
        public void ProcessMeasurementData(byte[] data)
        {
            _d0_Signal.AddValue((int)_xcp.BitConverter.ToUInt16(data.Skip(0).Take(2).ToArray(), 0));
            _d0_t_Signal.AddValue((int)_xcp.BitConverter.ToUInt16(data.Skip(2).Take(2).ToArray(), 0));
            _d1_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(4).Take(2).ToArray(), 0));
            _openingWishDuration_Signal.AddValue((int)_xcp.BitConverter.ToUInt16(data.Skip(6).Take(2).ToArray(), 0));
            _turnOn_Signal.AddValue((int)_xcp.BitConverter.ToUInt16(data.Skip(8).Take(2).ToArray(), 0));
            _dirtState_Signal.AddValue((int)_xcp.BitConverter.ToUInt16(data.Skip(10).Take(2).ToArray(), 0));
            _evalState_Signal.AddValue((int)_xcp.BitConverter.ToUInt16(data.Skip(12).Take(2).ToArray(), 0));
            _ADC_5_Signal.AddValue((int)_xcp.BitConverter.ToUInt16(data.Skip(14).Take(2).ToArray(), 0));
            _ADC_7_Signal.AddValue((int)_xcp.BitConverter.ToUInt16(data.Skip(16).Take(2).ToArray(), 0));
            _ADC_9_Signal.AddValue((int)_xcp.BitConverter.ToUInt16(data.Skip(18).Take(2).ToArray(), 0));
            _ADC_11_Signal.AddValue((int)_xcp.BitConverter.ToUInt16(data.Skip(20).Take(2).ToArray(), 0));
            _emergencyState_Signal.AddValue((int)_xcp.BitConverter.ToUInt16(data.Skip(22).Take(2).ToArray(), 0));
            _emergencyTapCounter_Signal.AddValue((int)_xcp.BitConverter.ToUInt16(data.Skip(24).Take(2).ToArray(), 0));
            _ledState_Signal.AddValue((int)_xcp.BitConverter.ToUInt16(data.Skip(26).Take(2).ToArray(), 0));
            _d0MaxValue_Signal.AddValue((int)_xcp.BitConverter.ToUInt16(data.Skip(28).Take(2).ToArray(), 0));
            _temperature_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(30).Take(2).ToArray(), 0));
        }

        public void Poll()
        {
            // The fixed 120 ms pause sets the polling rate, so a caller looping on Poll gets at
            // most about eight samples per second.
            Thread.Sleep(120);

            _xcp.SetMta(0xF1u, (byte)0xFF);
            // Requests 34 bytes even though ProcessMeasurementData reads only the first 32, so the
            // last two bytes of each upload are never decoded.
            byte[] data = _xcp.Upload((byte)34);

            ProcessMeasurementData(data);
        }

        public void DownloadUserConfiguration()
        {
            // Runs the full sequence: start programming, wait one second, point the address at the
            // same location Init reads from, clear, write the serialized configuration, then
            // reset. In XCP, PROGRAM writes at the current memory transfer address, so SetMta must
            // come before ProgramClear and Program.
            _xcp.ProgramStart();
            System.Threading.Thread.Sleep(1000);
            _xcp.SetMta(0xFFu, (byte)0xFF);
            _xcp.ProgramClear(0u);
            // GetConfiguration builds the image from the current property values and appends a new
            // CRC, so any property edits made after Init are included here.
            _xcp.Program(new List<byte>(UserConfiguration.GetConfiguration()), 4, 0);
            _xcp.ProgramReset();
        }

        public void DownloadCalibration()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Follows the same sequence as DownloadUserConfiguration, but GetDefaultConfiguration also
        /// overwrites every property of UserConfiguration. After this call, the in-memory
        /// configuration matches what was programmed, including today's production date.
        /// </summary>
        public void DownloadDefaultConfiguration()
        {
            _xcp.ProgramStart();
            System.Threading.Thread.Sleep(1000);
            _xcp.SetMta(0xFFu, (byte)0xFF);
            _xcp.ProgramClear(0u);
            _xcp.Program(new List<byte>(UserConfiguration.GetDefaultConfiguration()), 4, 0);
            _xcp.ProgramReset();
        }

        public ITrinityUserConfiguration UserConfiguration { get; }

        public ITrinityUserConfiguration ExtendedParameter => throw new NotSupportedException();

        /// <summary>
        /// Computes the key by adding a constant to the seed; for example, a seed of 1000 gives
        /// 1321. Under C#'s default unchecked arithmetic, a seed within 321 of uint.MaxValue wraps
        /// around to a small key.
        /// </summary>
        public uint Calculate(uint seed)
        {
            return seed + 321;
        }

        public void DownloadExtendedParameter()
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Allalor button configuration.
    /// </summary>
    public class AllalorButtonConfiguration : ITrinityUserConfiguration
    {
        /// <summary>
        /// Serial number.
        /// </summary>
        public uint SerialNumber { get; set; }
        /// <summary>
        /// Production date.
        /// </summary>
        public uint ProductionDate { get; set; }
        /// <summary>
        /// No load voltage offset.
        /// </summary>
        public int calOffsetNorm { get; set; }
        /// <summary>
        /// No load voltage offset.
        /// </summary>
        public int calOffsetLZV { get; set; }
        /// <summary>
        /// No load voltage factor
        /// </summary>
        public float factorNorm { get; set; }
        /// <summary>
        /// No load voltage factor
        /// </summary>
        public float factorLZV { get; set; }
        /// <summary>
        /// Temperature compensation
        /// </summary>
        public float tkNorm { get; set; }
        /// <summary>
        /// Temperature compensation
        /// </summary>
        public float tkLZV { get; set; }
        /// <summary>
        /// Force conversion s.
        /// </summary>
        public float sLZV { get; set; }
        /// <summary>
        /// Force conversion l.
        /// </summary>
        public uint lLZV { get; set; }
        /// <summary>
        /// Force conversion s.
        /// </summary>
        public float sNorm { get; set; }
        /// <summary>
        /// Force conversion l.
        /// </summary>
        public uint lNorm { get; set; }
        /// <summary>
        /// Distance conversion factor.
        /// </summary>
        public float factorFern { get; set; }
        /// <summary>
        /// Distance conversion offset.
        /// </summary>
        public int offsetFern { get; set; }
        /// <summary>
        /// Distance temperature compensation.
        /// </summary>
        public float tkFern { get; set; }

        /// <summary>
        /// Get user calibration.
        /// </summary>
        /// <returns>Calibration in bytes.</returns>
        public byte[] GetCalibration()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Set user calibration.
        /// </summary>
        /// <param name="data">Calibration in bytes.</param>
        public void SetCalibration(byte[] data)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Get user configuration.
        /// </summary>
        /// <returns>Configuration in bytes.</returns>
        public byte[] GetConfiguration()
        {
            // Serializes the fifteen properties as 4-byte values with System.BitConverter, which
            // uses the host's byte order. That gives 60 bytes at offsets 0 to 56 in the order
            // SetConfiguration reads them, so the two methods must change together.
            List<byte> config = new List<byte>();
            config.AddRange(BitConverter.GetBytes(SerialNumber));                   // Configuration 0
            config.AddRange(BitConverter.GetBytes(ProductionDate));                 // Configuration 1
            config.AddRange(BitConverter.GetBytes(calOffsetNorm));                         // Configuration 2
            config.AddRange(BitConverter.GetBytes(calOffsetLZV));                          // Configuration 3
            config.AddRange(BitConverter.GetBytes(factorNorm));                     // Configuration 4
            config.AddRange(BitConverter.GetBytes(factorLZV));                      // Configuration 5
            config.AddRange(BitConverter.GetBytes(tkNorm));                         // Configuration 6
            config.AddRange(BitConverter.GetBytes(tkLZV));                          // Configuration 7
            config.AddRange(BitConverter.GetBytes(sLZV));                           // Configuration 8
            config.AddRange(BitConverter.GetBytes(lLZV));                           // Configuration 9
            config.AddRange(BitConverter.GetBytes(sNorm));                          // Configuration 10
            config.AddRange(BitConverter.GetBytes(lNorm));                          // Configuration 11
            config.AddRange(BitConverter.GetBytes(factorFern));                     // Configuration 12
            config.AddRange(BitConverter.GetBytes(offsetFern));                     // Configuration 13
            config.AddRange(BitConverter.GetBytes(tkFern));                         // Configuration 14

            // The CRC covers only the 60 data bytes and is appended as bytes 60 to 63, giving the
            // 64-byte image that Init reads back.
            Stm32CrcCalculator stm32crc = new Stm32CrcCalculator();
            uint myCRC = stm32crc.Calculate(config.ToArray());
            config.AddRange(BitConverter.GetBytes(myCRC));
            return config.ToArray();
        }

        /// <summary>
        /// Set user configuration.
        /// </summary>
        /// <param name="data">Configuration in bytes.</param>
        public void SetConfiguration(byte[] data)
        {
            // Images shorter than 64 bytes are ignored completely rather than partly applied.
            // Bytes 60 to 63, the CRC position in GetConfiguration, are never read, so the CRC is
            // not checked here.
            if (data.Length >= 64)
            {
                SerialNumber = BitConverter.ToUInt32(data, 0);
                ProductionDate = BitConverter.ToUInt32(data, 4);
                calOffsetNorm = BitConverter.ToInt32(data, 8);
                calOffsetLZV = BitConverter.ToInt32(data, 12);
                factorNorm = BitConverter.ToSingle(data, 16);
                factorLZV = BitConverter.ToSingle(data, 20);
                tkNorm = BitConverter.ToSingle(data, 24);
                tkLZV = BitConverter.ToSingle(data, 28);
                sLZV = BitConverter.ToSingle(data, 32);
                lLZV = BitConverter.ToUInt32(data, 36);
                sNorm = BitConverter.ToSingle(data, 40);
                lNorm = BitConverter.ToUInt32(data, 44);
                factorFern = BitConverter.ToSingle(data, 48);
                offsetFern = BitConverter.ToInt32(data, 52);
                tkFern = BitConverter.ToSingle(data, 56);   
            }
        }

        /// <summary>
        /// Get default user configuration.
        /// </summary>
        /// <returns></returns>
        public byte[] GetDefaultConfiguration()
        {
            // Unlike GetConfiguration, each assignment inside GetBytes also stores the default
            // value in the property, so calling this method resets the object as a side effect.
            List<byte> config = new List<byte>();
            config.AddRange(BitConverter.GetBytes(SerialNumber = 0));       // Configuration 0
            // Packs the local date as a decimal number year*10000 + month*100 + day. For example,
            // month 3 and day 7 add 307 to the year times 10000. DateTime.Now is read three times,
            // so a call that spans midnight could mix parts of two dates.
            config.AddRange(BitConverter.GetBytes(ProductionDate = (uint)(DateTime.Now.Year * 10000 + DateTime.Now.Month * 100 + DateTime.Now.Day)));  // Configuration 1, Production Date
            config.AddRange(BitConverter.GetBytes(calOffsetNorm = 0));             // Configuration 2
            config.AddRange(BitConverter.GetBytes(calOffsetLZV = 4));              // Configuration 3
            config.AddRange(BitConverter.GetBytes(factorNorm = 1));         // Configuration 4
            config.AddRange(BitConverter.GetBytes(factorLZV = 1));          // Configuration 5
            config.AddRange(BitConverter.GetBytes(tkNorm = -0.01557f));            // Configuration 6
            config.AddRange(BitConverter.GetBytes(tkLZV = 0.00963f));             // Configuration 7
            config.AddRange(BitConverter.GetBytes(sLZV = -6.859f));               // Configuration 8
            config.AddRange(BitConverter.GetBytes(lLZV = 1992));                // Configuration 9
            config.AddRange(BitConverter.GetBytes(sNorm = -7.707f));              // Configuration 10
            config.AddRange(BitConverter.GetBytes(lNorm = 2023));               // Configuration 11
            config.AddRange(BitConverter.GetBytes(factorFern = 1));         // Configuration 12
            config.AddRange(BitConverter.GetBytes(offsetFern = 0));            // Configuration 13
            config.AddRange(BitConverter.GetBytes(tkFern = 0f));          // Configuration 14

            // Uses the same CRC step and 64-byte layout as GetConfiguration, so a default image
            // can be read back by SetConfiguration.
            Stm32CrcCalculator stm32crc = new Stm32CrcCalculator();
            uint myCRC = stm32crc.Calculate(config.ToArray());
            config.AddRange(BitConverter.GetBytes(myCRC));

            return config.ToArray();
        }
    }
}
