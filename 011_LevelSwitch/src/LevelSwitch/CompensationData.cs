/*
 * Holds one temperature-compensation parameter set and converts it to and from a flat 32-byte
 * block of eight 4-byte fields. FromByteArray and ToByteArray use the same field order, so writing
 * and then reading restores every value.
 */
using System;
using System.Collections.Generic;

namespace LevelSwitch
{
    public class CompensationData
    {
        public int ReferenceTemperature { get; set; }

        public float CallavikTk { get; set; }

        public float CallavikSlope { get; set; }

        public int CallavikOffset { get; set; }

        public float DaltavexTk { get; set; }

        public float DaltavexSlope { get; set; }

        public int DaltavexOffsetShort { get; set; }

        public int DaltavexOffsetLong { get; set; }

        /// <summary>
        /// Needs at least 32 bytes from index 0, because BitConverter throws on a shorter array.
        /// Byte order is the machine's: on a little-endian system, ReferenceTemperature 25 is read
        /// from bytes 19 00 00 00.
        /// </summary>
        public void FromByteArray(byte[] data)
        {
            ReferenceTemperature = BitConverter.ToInt32(data, 0);
            CallavikTk = BitConverter.ToSingle(data, 4);
            CallavikSlope = BitConverter.ToSingle(data, 8);
            CallavikOffset = BitConverter.ToInt32(data, 12);
            DaltavexTk = BitConverter.ToSingle(data, 16);
            DaltavexSlope = BitConverter.ToSingle(data, 20);
            DaltavexOffsetShort = BitConverter.ToInt32(data, 24);
            DaltavexOffsetLong = BitConverter.ToInt32(data, 28);
        }

        public byte[] ToByteArray()
        {
            // Appending the fields in the read order yields exactly 32 bytes.
            var data = new List<byte>();
            data.AddRange(BitConverter.GetBytes(ReferenceTemperature));
            data.AddRange(BitConverter.GetBytes(CallavikTk));
            data.AddRange(BitConverter.GetBytes(CallavikSlope));
            data.AddRange(BitConverter.GetBytes(CallavikOffset));
            data.AddRange(BitConverter.GetBytes(DaltavexTk));
            data.AddRange(BitConverter.GetBytes(DaltavexSlope));
            data.AddRange(BitConverter.GetBytes(DaltavexOffsetShort));
            data.AddRange(BitConverter.GetBytes(DaltavexOffsetLong));
            return data.ToArray();
        }
    }
}
