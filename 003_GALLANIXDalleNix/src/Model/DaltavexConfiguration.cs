/*
 * Converts sensor configuration parameters to and from a fixed byte layout, using the supplied
 * IBitConverter, and so its byte order, for multi-byte fields. MaximumSteps and the two ADC levels
 * take 16 bits and CSum 32 bits; every other field takes one byte. ToByteArray writes the offsets
 * FromByteArray reads, plus a constant byte 19, eight zero bytes and a final 0xAA, 32 bytes in
 * all.
 */
using System.Collections.Generic;
using System.Linq;
using Gallanix.Framework.Xcp.Common;

namespace GALLANIX.DalleNix.Model
{
    public class DaltavexConfiguration
    {
        public int MaximumSteps { get; set; }
        public int TimerPeriod { get; set; }
        public uint CSum { get; set; }
        public int CSumUnit { get; set; }
        public int DischargeTicks { get; set; }
        public int AdcLevelCompensate { get; set; }
        public int AdcLevelStop { get; set; }
        public int SettlingTicks { get; set; }
        public int DacStepPercent { get; set; }
        public int K1DischargeTicks { get; set; }
        public int K2SettlingTicks { get; set; }
        public int K3DischargeTicks { get; set; }
        public int K3DacStepPercent { get; set; }
        public int K3SettlingTicks { get; set; }
        public int ChangedTrigger { get; set; }
        public int TTShortTime { get; set; }
        public int TTLongTime { get; set; }
        public int TTStepCount { get; set; }

        public static DaltavexConfiguration FromByteArray(byte[] data, IBitConverter bitConverter)
        {
            // Needs at least 23 bytes, and byte 19 is not read. CSumUnit is sign-extended through
            // sbyte, so 0xFF becomes -1, which ToByteArray writes back as 0xFF.
            return new DaltavexConfiguration()
            {
                MaximumSteps = bitConverter.ToUInt16(data.Skip(0).Take(2).ToArray(), 0),
                TimerPeriod = data[2],
                CSum = bitConverter.ToUInt32(data.Skip(3).Take(4).ToArray(), 0),
                CSumUnit = (sbyte)data[7],
                DischargeTicks = data[8],
                AdcLevelCompensate = bitConverter.ToUInt16(data.Skip(9).Take(2).ToArray(), 0),
                AdcLevelStop = bitConverter.ToUInt16(data.Skip(11).Take(2).ToArray(), 0),
                SettlingTicks = data[13],
                DacStepPercent = data[14],
                K1DischargeTicks = data[15],
                K3DischargeTicks = data[16],
                K3DacStepPercent = data[17],
                K3SettlingTicks = data[18],
                TTShortTime = data[20],
                TTLongTime = data[21],
                TTStepCount = data[22]
            };
        }

        public byte[] ToByteArray(IBitConverter bitConverter)
        {
            // Integer fields are cut to their width without range checks; for example, a
            // TimerPeriod of 300 is written as 44 (300 - 256).
            var data = new List<byte>();
            // Maximum Steps
            data.AddRange(bitConverter.GetBytes((ushort)MaximumSteps));
            // TimerPeriod
            data.Add((byte)TimerPeriod);
            // CSum
            data.AddRange(bitConverter.GetBytes(CSum));
            // CSumUnit
            data.Add((byte)CSumUnit);
            // DichargeTicks
            data.Add((byte)DischargeTicks);
            // AdcLevelCompensate
            data.AddRange(bitConverter.GetBytes((ushort)AdcLevelCompensate));
            // AdcLevelStop
            data.AddRange(bitConverter.GetBytes((ushort)AdcLevelStop));
            // SettlingTicks
            data.Add((byte)SettlingTicks);
            // DacStepPercent
            data.Add((byte)DacStepPercent);
            // Algorithm 1
            data.Add((byte)K1DischargeTicks);
            // Algorithm 3
            data.Add((byte)K3DischargeTicks);
            data.Add((byte)K3DacStepPercent);
            // The following byte, 19, is always 1, whatever ChangedTrigger holds.
            data.Add((byte)K3SettlingTicks);
            // ChangedTrigger
            data.Add(1);
            // Try&Trial
            data.Add((byte)TTShortTime);
            data.Add((byte)TTLongTime);
            data.Add((byte)TTStepCount);
            // Bytes 23 to 30 are zero, followed by the fixed last byte at 31.
            data.AddRange(new List<byte> { 0, 0, 0, 0, 0, 0, 0, 0 });
            // CRC
            data.Add(0xAA);
            return data.ToArray();
        }
    }
}
