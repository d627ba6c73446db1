/*
 * Drives one device over XCP: it reads and writes the device's 64-byte user configuration, and it
 * turns 34-byte measurement blocks into seventeen integer signals. Init uploads the configuration
 * into a DorravelZaldedexConfiguration. The two Download methods program that object's serialized
 * image, or its defaults, back through one XCP programming sequence. Poll and SetupDaqMeasurement
 * use the address byte 0xF1 and the length 0x22, which must match the layout that
 * ProcessMeasurementData decodes. The signal fields are created in the constructor, and GetSignals
 * returns them in the same order as their byte offsets in a measurement block.
 */
using Gallanix.Framework.Xcp.Common;
using Gallanix.Framework.Xcp.Protocol;
using GALLANIX.DalleNix.Model.Trinity;
using SignalManagement;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;

namespace GALLANIX.DalleNix.Model.Applications.DorravelZaldedex
{
    public class DorravelZaldedexApplication : ITrinityApplication, ISignalSource, ISeedAndKeyCalculator
    {
        /// <summary>
        /// The one connection used by every method. Each SetMta sets the address that the Upload or
        /// Program call right after it works on, so those pairs must stay together and in order.
        /// </summary>
        private readonly XcpProtocol _xcp;

        public string Name { get; set; }

        public SoftwareVersion Version { get; set; }

        public ITrinityUserConfiguration UserConfiguration { get; }

        public ITrinityUserConfiguration ExtendedParameter => throw new NotImplementedException();

        public DorravelZaldedexApplication(XcpProtocol xcp, string name, SoftwareVersion version)
        {
            _xcp = xcp;
            Name = name;
            Version = version;


            UserConfiguration = new DorravelZaldedexConfiguration();


            // Each signal is tagged with the application name and a channel label. All seventeen
            // must be created here, because GetSignals and ProcessMeasurementData use every field
            // without a null check.
            _CDiff_IV_Signal = new Signal<int>(name, "CDiff_IV");
            _CDiff_IV_filter_Signal = new Signal<int>(name, "CDiff_IV_filter");
            _CDiff_IV_cal_Signal = new Signal<int>(name, "CDiff_IV_cal");
            _CDiff_IV_steps_Signal = new Signal<int>(name, "CDiff_IV_steps");
            _CDiff_II_LZV_63_Signal = new Signal<int>(name, "CDiff_II_LZV_63");
            _CDiff_II_LZV_63_filter_Signal = new Signal<int>(name, "CDiff_II_LZV_63_filter");
            _CDiff_II_cal_Signal = new Signal<int>(name, "CDiff_II_cal");
            _CDiff_II_steps_Signal = new Signal<int>(name, "CDiff_II_steps");
            _CDiff_II_fern_filter_Signal = new Signal<int>(name, "CDiff_II_fern_filter");
            _CDiff_II_fern_cal_Signal = new Signal<int>(name, "CDiff_II_fern_cal");
            _distanceCIIFern_Signal = new Signal<int>(name, "distanceCIIFern");
            _distanceCIV_Signal = new Signal<int>(name, "distanceCIV");
            _distanceToOriginSq_Signal = new Signal<int>(name, "distanceToOriginSq");
            _level_Signal = new Signal<int>(name, "Level");
            _tankState_Signal = new Signal<int>(name, "Tank");
            _pwmOutput_Signal = new Signal<int>(name, "Pwm");
            _temperature_Signal = new Signal<int>(name, "Temperature");

        }

        /// <summary>
        /// Yields the signals lazily, in the same order as their 2-byte slots in the measurement
        /// block decoded by ProcessMeasurementData.
        /// </summary>
        public IEnumerable<ISignal> GetSignals()
        {
            yield return _CDiff_IV_Signal;
            yield return _CDiff_IV_filter_Signal;
            yield return _CDiff_IV_cal_Signal;
            yield return _CDiff_IV_steps_Signal;
            yield return _CDiff_II_LZV_63_Signal;
            yield return _CDiff_II_LZV_63_filter_Signal;
            yield return _CDiff_II_cal_Signal;
            yield return _CDiff_II_steps_Signal;
            yield return _CDiff_II_fern_filter_Signal;
            yield return _CDiff_II_fern_cal_Signal;
            yield return _distanceCIIFern_Signal;
            yield return _distanceCIV_Signal;
            yield return _distanceToOriginSq_Signal;
            yield return _level_Signal;
            yield return _tankState_Signal;
            yield return _pwmOutput_Signal;
            yield return _temperature_Signal;
        }

        public void Init()
        {
            var configuration = new List<byte>();

            // Points the MTA at the configuration area, using the same address pair as both
            // Download methods.
            _xcp.SetMta(0xFF, 0xFF);

            // Two 32-byte uploads give 64 bytes, because XCP UPLOAD advances the MTA and the
            // second call reads the next 32. SetConfiguration ignores anything shorter than 64
            // bytes, so both calls are needed.
            configuration.AddRange(_xcp.Upload(32));
            configuration.AddRange(_xcp.Upload(32));

            UserConfiguration.SetConfiguration(configuration.ToArray());
        }

        public void SetupDaqMeasurement()
        {
            // Configures DAQ list 0 and writes one entry to it. The entry's 0x22 and 0xF1
            // arguments are the same block length and address byte that Poll uploads from.
            _xcp.SetDaqListMode(DaqListMode.DaqListModeTimestamp, 0, 0xF1, 0x01, 0x00);
            _xcp.SetDaqPointer(0, 0x00, 0x00);
            _xcp.WriteDaq(0x00, 0x22, 0xFF, 0xF1);
        }

        public void ProcessDAQData(byte sys, byte scan, byte[] data)
        {
        }

        public void ProcessMeasurementData(byte[] data)
        {

            // Block layout: seventeen 16-bit values at offsets 0, 2, 4 … 32, each widened to int.
            // They are decoded with the protocol's own BitConverter, so byte order follows the XCP
            // connection and not the host. Example: offset 6 holds the CDiff_IV_steps value.
            _CDiff_IV_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(0).Take(2).ToArray(), 0));
            _CDiff_IV_filter_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(2).Take(2).ToArray(), 0));
            _CDiff_IV_cal_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(4).Take(2).ToArray(), 0));
            _CDiff_IV_steps_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(6).Take(2).ToArray(), 0));
            _CDiff_II_LZV_63_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(8).Take(2).ToArray(), 0));
            _CDiff_II_LZV_63_filter_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(10).Take(2).ToArray(), 0));
            _CDiff_II_cal_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(12).Take(2).ToArray(), 0));
            _CDiff_II_steps_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(14).Take(2).ToArray(), 0));
            _CDiff_II_fern_filter_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(16).Take(2).ToArray(), 0));
            _CDiff_II_fern_cal_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(18).Take(2).ToArray(), 0));
            _distanceCIIFern_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(20).Take(2).ToArray(), 0));
            _distanceCIV_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(22).Take(2).ToArray(), 0));
            // Only this channel is read as unsigned. Bytes decoding to 0xFFFF give 65535 here,
            // while the same bytes give -1 on every other channel.
            _distanceToOriginSq_Signal.AddValue((int)_xcp.BitConverter.ToUInt16(data.Skip(24).Take(2).ToArray(), 0));
            _level_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(26).Take(2).ToArray(), 0));
            _tankState_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(28).Take(2).ToArray(), 0));
            _pwmOutput_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(30).Take(2).ToArray(), 0));
            _temperature_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(32).Take(2).ToArray(), 0));


        }

        public void Poll()
        {
            // Blocks the calling thread for 120 ms on each call, which sets the pace of the
            // polling loop.
            Thread.Sleep(120);
            _xcp.SetMta(0xF1, 0xFF);

            // 0x22 is 34 bytes, exactly the 17 × 2 bytes that ProcessMeasurementData reads.
            var data = _xcp.Upload(0x22);

            ProcessMeasurementData(data);
        }

        public void DownloadUserConfiguration()
        {
            // Steps run in this order: enter programming mode, wait one second, point the MTA at
            // the configuration area, clear it, write the image, then reset the device.
            _xcp.ProgramStart();
            Thread.Sleep(1000);
            _xcp.SetMta(0xFF, 0xFF);
            _xcp.ProgramClear(0x00);
            // GetConfiguration rebuilds the image and its CRC from the current property values, so
            // edits made to UserConfiguration are written with a matching checksum.
            _xcp.Program(new(UserConfiguration.GetConfiguration()), 4, 0);
            _xcp.ProgramReset();
        }

        public void DownloadCalibration()
        {
            throw new NotImplementedException();
        }

        public void DownloadDefaultConfiguration()
        {
            // Same sequence as DownloadUserConfiguration. GetDefaultConfiguration also overwrites
            // every UserConfiguration property with the defaults it writes.
            _xcp.ProgramStart();
            Thread.Sleep(1000);
            _xcp.SetMta(0xFF, 0xFF);
            _xcp.ProgramClear(0x00);
            _xcp.Program(new(UserConfiguration.GetDefaultConfiguration()), 4, 0);
            _xcp.ProgramReset();
        }



        /// <summary>
        /// Key for the seed-and-key exchange: the seed plus a fixed offset.
        /// </summary>
        public uint Calculate(uint seed)
        {
            return seed + 0x141;
        }

        public void DownloadExtendedParameter()
        {
            throw new NotImplementedException();
        }

        private readonly ISignal _CDiff_IV_Signal;
        private readonly ISignal _CDiff_IV_filter_Signal;
        private readonly ISignal _CDiff_IV_cal_Signal;
        private readonly ISignal _CDiff_IV_steps_Signal;
        private readonly ISignal _CDiff_II_LZV_63_Signal;
        private readonly ISignal _CDiff_II_LZV_63_filter_Signal;
        private readonly ISignal _CDiff_II_cal_Signal;
        private readonly ISignal _CDiff_II_steps_Signal;
        private readonly ISignal _CDiff_II_fern_filter_Signal;
        private readonly ISignal _CDiff_II_fern_cal_Signal;
        private readonly ISignal _distanceCIIFern_Signal;
        private readonly ISignal _distanceCIV_Signal;
        private readonly ISignal _distanceToOriginSq_Signal;
        private readonly ISignal _level_Signal;
        private readonly ISignal _tankState_Signal;
        private readonly ISignal _pwmOutput_Signal;
        private readonly ISignal _temperature_Signal;
    }
}
