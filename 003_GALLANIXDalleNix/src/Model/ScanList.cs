using System.Collections.Generic;
using Gallanix.Measurement.Model;

namespace GALLANIX.DalleNix.Model
{
    /// <summary>
    /// Scan list of a Daltavex sensor (DaltavexSensor.LoadScanList/DownloadScanList): byte 0 holds the
    /// length, then three bytes per entry up to the maximum length (7*3+1, 10*3+1 or 12*3+1 bytes).
    /// Entry layout: byte 0 DaltavexType (low nibble) and FilterLength (high nibble); byte 1 the four
    /// electrodes, two bits each, Electrode1 lowest; byte 2 bit 0 StepsFromPrevious, bit 1 StepsForce,
    /// bits 2-3 DacMode.
    /// </summary>
    public class ScanList
    {
        private const int EntrySize = 3;

        public int Length { get; set; }
        public int MaximumLength { get; set; }
        public List<ScanListEntry> Entries { get; set; } = new List<ScanListEntry>();

        public static ScanList CreateFromByteArray(byte[] data)
        {
            var scanList = new ScanList { Length = data[0] };
            for (int index = 1; index + EntrySize <= data.Length; index += EntrySize)
            {
                scanList.Entries.Add(new ScanListEntry
                {
                    DaltavexType = (DaltavexType)(data[index] & 0x0F),
                    FilterLength = data[index] >> 4,
                    Electrode1 = data[index + 1] & 0x03,
                    Electrode2 = (data[index + 1] >> 2) & 0x03,
                    Electrode3 = (data[index + 1] >> 4) & 0x03,
                    Electrode4 = (data[index + 1] >> 6) & 0x03,
                    StepsFromPrevious = (data[index + 2] & 0x01) != 0,
                    StepsForce = (data[index + 2] & 0x02) != 0,
                    DacMode = (DacMode)((data[index + 2] >> 2) & 0x03)
                });
            }
            return scanList;
        }

        public byte[] ToByteArray()
        {
            var data = new List<byte> { (byte)Length };
            foreach (var entry in Entries)
            {
                data.Add((byte)(((byte)entry.DaltavexType & 0x0F) | ((entry.FilterLength & 0x0F) << 4)));
                data.Add((byte)((entry.Electrode1 & 0x03) | ((entry.Electrode2 & 0x03) << 2) | ((entry.Electrode3 & 0x03) << 4) | ((entry.Electrode4 & 0x03) << 6)));
                data.Add((byte)((entry.StepsFromPrevious ? 0x01 : 0) | (entry.StepsForce ? 0x02 : 0) | (((byte)entry.DacMode & 0x03) << 2)));
            }
            return data.ToArray();
        }
    }

    /// <summary>Scan list of a Cortec STM32 sensor (CortecSensorSTM32): its length and 15 entries.</summary>
    public class CortecScanList
    {
        public uint Length { get; set; }
        public List<CortecScanListEntry> Entries { get; set; } = new List<CortecScanListEntry>();
    }
}
