/*
 * Two device applications read a fixed block of measurement values over XCP and publish them as
 * named integer signals. Each constructor creates one Signal<int> per value, tagged with the
 * application name, and GetSignals hands out those same instances on every enumeration. Poll waits
 * 120 ms, sets the memory transfer address, reads the block and passes it to
 * ProcessMeasurementData. That method cuts the block at hard-coded offsets and appends one value
 * to each signal. The two classes differ in block length (40 versus 38 bytes), in the read call
 * they use and in the field layout, so each class's offsets, length and signal list must be
 * changed together.
 */
using System;
using System.Collections.Generic;

using System.Linq;
using Gallanix.Equipment;
using SignalManagement;
using GALLANIX.DalleNix.Model.Trinity;
using System.Threading;
using Gallanix.Framework.Xcp.Protocol;

namespace GALLANIX.DalleNix.Model.Applications.Ralvania
{
    /// <summary>
    /// Application whose block holds twenty consecutive two-byte fields, 40 bytes in all, read with
    /// UploadBlock.
    /// </summary>
    public class RalvaniaWwCtApplication : ITrinityApplication, ISignalSource
    {
        public string Name { get; set; }

        public SoftwareVersion Version { get; set; }

        /// <summary>
        /// Protocol connection shared by DAQ setup and polling; it also supplies the BitConverter
        /// used for decoding, so byte order follows that object and not System.BitConverter.
        /// </summary>
        private readonly XcpProtocol _xcp;

        /// <summary>
        /// One signal per field of the measurement block, declared in the same order as their
        /// offsets in ProcessMeasurementData.
        /// </summary>
        private readonly ISignal
            _CortecRefComp_Signal,
            _CortecSensorComp_Signal,
            _CortecCorrection_Signal,
            _Threshold_0_Signal,
            _Threshold_1_Signal,
            _Threshold_2_Signal,
            _Threshold_3_Signal,
            _level_Signal,
            _tankState_Signal,
            _temperature_Signal,
            _transmission0_Signal,
            _CDiff4_Signal,
            _CDiff4_filter_Signal,
            _CDiff4_TComp_Signal,
            _CDiff2_fern_Signal,
            _CDiff2_fern_filter_Signal,
            _CDiff2_fern_TComp_Signal,
            _distanceCIIFern_Signal,
            _distanceCIV_Signal,
            _distanceToOriginSq_Signal;

        /// <summary>
        /// Signals are created once here and never replaced, so consumers holding references from
        /// GetSignals keep receiving the values that Poll appends later.
        /// </summary>
        public RalvaniaWwCtApplication(XcpProtocol xcp, string name, SoftwareVersion version)
        {
            _xcp = xcp;
            Name = name;
            Version = version;

            // The second argument is the signal's display name and can differ from the field name,
            // for example "Tank" for the tank state and "Transmission0Avg" for transmission0.
            _CortecRefComp_Signal = new Signal<int>(name, "CortecRefComp");
            _CortecSensorComp_Signal = new Signal<int>(name, "CortecSensorComp");
            _CortecCorrection_Signal = new Signal<int>(name, "CortecCorrection");
            _Threshold_0_Signal = new Signal<int>( name, "Threshold_0");
            _Threshold_1_Signal = new Signal<int>( name, "Threshold_1");
            _Threshold_2_Signal = new Signal<int>( name, "Threshold_2");
            _Threshold_3_Signal = new Signal<int>( name, "Threshold_3");
            _level_Signal = new Signal<int>( name, "Level");
            _tankState_Signal = new Signal<int>( name, "Tank");
            _temperature_Signal = new Signal<int>( name, "Temperature");
            _transmission0_Signal = new Signal<int>( name, "Transmission0Avg");
            _CDiff4_Signal = new Signal<int>( name, "CDiff4");
            _CDiff4_filter_Signal = new Signal<int>( name, "CDiff4_filter");
            _CDiff4_TComp_Signal = new Signal<int>( name, "CDiff4_TComp");
            _CDiff2_fern_Signal = new Signal<int>( name, "CDiff2_fern");
            _CDiff2_fern_filter_Signal = new Signal<int>( name, "CDiff2_fern_filter");
            _CDiff2_fern_TComp_Signal = new Signal<int>( name, "CDiff2_fern_TComp");
            _distanceCIIFern_Signal = new Signal<int>( name, "distanceCIIFern");
            _distanceCIV_Signal = new Signal<int>( name, "distanceCIV");
            _distanceToOriginSq_Signal = new Signal<int>( name, "distanceToOriginSq");
        }

        /// <summary>
        /// Yields the instances created in the constructor, in block order; enumerating twice gives
        /// the same objects, not copies.
        /// </summary>
        public IEnumerable<ISignal> GetSignals()
        {
            yield return _CortecRefComp_Signal;
            yield return _CortecSensorComp_Signal;
            yield return _CortecCorrection_Signal;
            yield return _Threshold_0_Signal;
            yield return _Threshold_1_Signal;
            yield return _Threshold_2_Signal;
            yield return _Threshold_3_Signal;
            yield return _level_Signal;
            yield return _tankState_Signal;
            yield return _temperature_Signal;
            yield return _transmission0_Signal;
            yield return _CDiff4_Signal;
            yield return _CDiff4_filter_Signal;
            yield return _CDiff4_TComp_Signal;
            yield return _CDiff2_fern_Signal;
            yield return _CDiff2_fern_filter_Signal;
            yield return _CDiff2_fern_TComp_Signal;
            yield return _distanceCIIFern_Signal;
            yield return _distanceCIV_Signal;
            yield return _distanceToOriginSq_Signal;
        }

        public void DownloadUserConfiguration()
        {
            throw new NotImplementedException();
        }

        public void DownloadCalibration()
        {
            throw new NotImplementedException();
        }

        public void DownloadDefaultConfiguration()
        {
            throw new NotImplementedException();
        }

        public void Init()
        {

        }

        /// <summary>
        /// Sets up DAQ list 0 in DAQ mode with a single entry, using the same 241 and 0xFF values
        /// that Poll passes to SetMta, so the DAQ entry and the polled read cover the same memory.
        /// </summary>
        public void SetupDaqMeasurement()
        {
            _xcp.SetDaqListMode(DaqListMode.DAQ, 0, 241, 1, 0);
            _xcp.SetDaqPointer(0, 0, 0);
            // The 40 here equals the block length that Poll reads and that ProcessMeasurementData
            // decodes.
            _xcp.WriteDaq(0, 40, 0xFF, 241);
        }

        public void ProcessDAQData(byte sys, byte scan, byte[] data)
        {
        }

        /// <summary>
        /// Expects at least 40 bytes. Each field is two bytes at offset 2 × its position:
        /// Threshold_0 is the fourth field, so it is read from bytes 6 and 7. The result is widened
        /// to int before being appended.
        /// </summary>
        public void ProcessMeasurementData(byte[] data)
        {
            // Skip/Take copies the two bytes into a new array, so the converter is always called
            // with index 0.
            _CortecRefComp_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(0).Take(2).ToArray(), 0));
            _CortecSensorComp_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(2).Take(2).ToArray(), 0));
            _CortecCorrection_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(4).Take(2).ToArray(), 0));
            _Threshold_0_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(6).Take(2).ToArray(), 0));
            _Threshold_1_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(8).Take(2).ToArray(), 0));
            _Threshold_2_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(10).Take(2).ToArray(), 0));
            _Threshold_3_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(12).Take(2).ToArray(), 0));
            _level_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(14).Take(2).ToArray(), 0));
            // The tank state is decoded as a plain signed 16-bit number, the same way as the
            // measured values.
            _tankState_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(16).Take(2).ToArray(), 0));
            _temperature_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(18).Take(2).ToArray(), 0));
            _transmission0_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(20).Take(2).ToArray(), 0));
            _CDiff4_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(22).Take(2).ToArray(), 0));
            _CDiff4_filter_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(24).Take(2).ToArray(), 0));
            _CDiff4_TComp_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(26).Take(2).ToArray(), 0));
            _CDiff2_fern_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(28).Take(2).ToArray(), 0));
            _CDiff2_fern_filter_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(30).Take(2).ToArray(), 0));
            _CDiff2_fern_TComp_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(32).Take(2).ToArray(), 0));
            _distanceCIIFern_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(34).Take(2).ToArray(), 0));
            _distanceCIV_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(36).Take(2).ToArray(), 0));
            // The last field is the only one read as unsigned. Bytes holding 0xFFFF give 65535
            // rather than -1, which still fits in the int signal.
            _distanceToOriginSq_Signal.AddValue((int)_xcp.BitConverter.ToUInt16(data.Skip(38).Take(2).ToArray(), 0));
        }

        /// <summary>
        /// Blocks the calling thread for 120 ms before each read, so one call takes at least that
        /// long and sets the upper limit on the polling rate.
        /// </summary>
        public void Poll()
        {
            Thread.Sleep(120);
            // Under the XCP protocol, SET_MTA sets the memory transfer address that the next
            // upload reads from. It is set on every poll, so the read does not depend on any
            // earlier transfer.
            _xcp.SetMta(241, 0xFF);
            // Reads the 40-byte block in one block-mode upload, then decodes it and appends one
            // new value to each signal.
            var result = _xcp.UploadBlock((byte)40);
            ProcessMeasurementData(result);
        }
        /// <summary>
        /// Has no setter and is never assigned in this class, so it keeps its default value.
        /// </summary>
        public ITrinityUserConfiguration UserConfiguration { get; }
        public void DownloadExtendedParameter() => throw new NotImplementedException();
        public ITrinityUserConfiguration ExtendedParameter { get => throw new NotImplementedException(); }
        public byte[] GetCalibration() => throw new NotImplementedException();
        public void SetCalibration(byte[] data) => throw new NotImplementedException();
    }

    /// <summary>
    /// Application whose block is 38 bytes: fourteen two-byte fields, one four-byte field and three
    /// more two-byte fields. It is read with a plain Upload.
    /// </summary>
    public class RalvaniaCwApplication : ITrinityApplication, ISignalSource
    {
        public string Name { get; set; }

        public SoftwareVersion Version { get; set; }

        private readonly XcpProtocol _xcp;

        /// <summary>
        /// Signals in block order. The level, tank and temperature values sit at the end of this
        /// block, while in the other class they come before the CDiff values.
        /// </summary>
        private readonly ISignal
            _CDiff4_Signal,
            _CDiff2_nah_Signal,
            _CDiff2_fern_Signal,
            _CDiff4_sum_Signal,
            _CDiff4_filter_Signal,
            _CDiff2_nah_filter_Signal,
            _CDiff2_fern_filter_Signal,
            _CDiff4_sum_filter_Signal,
            _CDiff4_TComp_Signal,
            _CDiff2_nah_TComp_Signal,
            _CDiff2_fern_TComp_Signal,
            _CDiff4_sum_TComp_Signal,
            _distanceCIIFern_Signal,
            _distanceCIV_Signal,
            _distanceToOriginSq_Signal,
            _level_Signal,
            _tankState_Signal,
            _temperature_Signal;

        /// <summary>
        /// Builds the eighteen signals that GetSignals returns, in the same order as the block is
        /// decoded.
        /// </summary>
        public RalvaniaCwApplication(XcpProtocol xcp, string name, SoftwareVersion version)
        {
            _xcp = xcp;
            Name = name;
            Version = version;

            _CDiff4_Signal                      = new Signal<int>(name, "CDiff4");
            _CDiff2_nah_Signal                  = new Signal<int>(name, "CDiff2_nah");
            _CDiff2_fern_Signal                 = new Signal<int>(name, "CDiff2_fern");
            _CDiff4_sum_Signal                  = new Signal<int>(name, "CDiff4_sum");
            _CDiff4_filter_Signal               = new Signal<int>(name, "CDiff4_filter");
            _CDiff2_nah_filter_Signal           = new Signal<int>(name, "CDiff2_nah_filter");
            _CDiff2_fern_filter_Signal          = new Signal<int>(name, "CDiff2_fern_filter");
            _CDiff4_sum_filter_Signal           = new Signal<int>(name, "CDiff4_sum_filter");
            _CDiff4_TComp_Signal                = new Signal<int>(name, "CDiff4_TComp");
            _CDiff2_nah_TComp_Signal            = new Signal<int>(name, "CDiff2_nah_TComp");
            _CDiff2_fern_TComp_Signal           = new Signal<int>(name, "CDiff2_fern_TComp");
            _CDiff4_sum_TComp_Signal            = new Signal<int>(name, "CDiff4_sum_TComp");
            _distanceCIIFern_Signal             = new Signal<int>(name, "distanceCIIFern");
            _distanceCIV_Signal                 = new Signal<int>(name, "distanceCIV");
            _distanceToOriginSq_Signal          = new Signal<int>(name, "distanceToOriginSq");
            _level_Signal                       = new Signal<int>(name, "Level");
            _tankState_Signal                   = new Signal<int>(name, "Tank");
            _temperature_Signal                 = new Signal<int>(name, "Temperature");
        }

        /// <summary>
        /// Yields the stored signal instances in block order, so index i in the enumeration matches
        /// the i-th value decoded from the block.
        /// </summary>
        public IEnumerable<ISignal> GetSignals()
        {
            yield return _CDiff4_Signal;
            yield return _CDiff2_nah_Signal;
            yield return _CDiff2_fern_Signal;
            yield return _CDiff4_sum_Signal;
            yield return _CDiff4_filter_Signal;
            yield return _CDiff2_nah_filter_Signal;
            yield return _CDiff2_fern_filter_Signal;
            yield return _CDiff4_sum_filter_Signal;
            yield return _CDiff4_TComp_Signal;
            yield return _CDiff2_nah_TComp_Signal;
            yield return _CDiff2_fern_TComp_Signal;
            yield return _CDiff4_sum_TComp_Signal;
            yield return _distanceCIIFern_Signal;
            yield return _distanceCIV_Signal;
            yield return _distanceToOriginSq_Signal;
            yield return _level_Signal;
            yield return _tankState_Signal;
            yield return _temperature_Signal;

        }

        public void DownloadUserConfiguration()
        {
            throw new NotImplementedException();
        }

        public void DownloadCalibration()
        {
            throw new NotImplementedException();
        }

        public void DownloadDefaultConfiguration()
        {
            throw new NotImplementedException();
        }

        public byte[] GetCalibration() => throw new NotImplementedException();

        public void SetCalibration(byte[] data) => throw new NotImplementedException();

        public void Init()
        {

        }

        /// <summary>
        /// Same DAQ setup as the other class except for the entry length, which is 38 bytes to
        /// match this class's block.
        /// </summary>
        public void SetupDaqMeasurement()
        {
            _xcp.SetDaqListMode(DaqListMode.DAQ, 0, 241, 1, 0);
            _xcp.SetDaqPointer(0, 0, 0);
            _xcp.WriteDaq(0, 38, 0xFF, 241);
        }

        public void ProcessDAQData(byte sys, byte scan, byte[] data)
        {
        }

        /// <summary>
        /// Expects at least 38 bytes. Offsets 0 to 27 hold fourteen signed 16-bit values, offsets
        /// 28 to 31 hold a 32-bit unsigned value, and offsets 32 to 37 hold level, tank and
        /// temperature.
        /// </summary>
        public void ProcessMeasurementData(byte[] data)
        {
            // Each field's offset is twice its position among the two-byte fields before the
            // four-byte one: CDiff2_fern is the third field, so it is read from bytes 4 and 5.
            _CDiff4_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(0).Take(2).ToArray(), 0));
            _CDiff2_nah_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(2).Take(2).ToArray(), 0));
            _CDiff2_fern_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(4).Take(2).ToArray(), 0));
            _CDiff4_sum_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(6).Take(2).ToArray(), 0));
            _CDiff4_filter_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(8).Take(2).ToArray(), 0));

            _CDiff2_nah_filter_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(10).Take(2).ToArray(), 0));
            _CDiff2_fern_filter_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(12).Take(2).ToArray(), 0));
            _CDiff4_sum_filter_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(14).Take(2).ToArray(), 0));

            _CDiff4_TComp_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(16).Take(2).ToArray(), 0));
            _CDiff2_nah_TComp_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(18).Take(2).ToArray(), 0));
            _CDiff2_fern_TComp_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(20).Take(2).ToArray(), 0));
            _CDiff4_sum_TComp_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(22).Take(2).ToArray(), 0));

            _distanceCIIFern_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(24).Take(2).ToArray(), 0));
            _distanceCIV_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(26).Take(2).ToArray(), 0));

            // Reads four bytes as an unsigned 32-bit number and casts it to int. Because this
            // field is four bytes wide, every field after it is shifted by four instead of two.
            _distanceToOriginSq_Signal.AddValue((int)_xcp.BitConverter.ToUInt32(data.Skip(28).Take(4).ToArray(), 0));
            // Offset 32 is 28 plus the four bytes of the distance field, so level, tank and
            // temperature end at byte 37 and fill the 38-byte block exactly.
            _level_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(32).Take(2).ToArray(), 0));
            _tankState_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(34).Take(2).ToArray(), 0));
            _temperature_Signal.AddValue((int)_xcp.BitConverter.ToInt16(data.Skip(36).Take(2).ToArray(), 0));
        }

        /// <summary>
        /// Same sequence as the other class's Poll (sleep, SetMta, read, decode), but it uses
        /// Upload instead of UploadBlock and reads 38 bytes.
        /// </summary>
        public void Poll()
        {
            Thread.Sleep(120);
            _xcp.SetMta(241, 0xFF);
            // The requested length must stay equal to the byte count that ProcessMeasurementData
            // consumes and to the length passed to WriteDaq.
            var result = _xcp.Upload(38);
            ProcessMeasurementData(result);
        }

        /// <summary>
        /// Get-only and never set here, so it stays at its default value.
        /// </summary>
        public ITrinityUserConfiguration UserConfiguration { get; }
        public void DownloadExtendedParameter() => throw new NotImplementedException();
        public ITrinityUserConfiguration ExtendedParameter { get => throw new NotImplementedException(); }

    }
}
