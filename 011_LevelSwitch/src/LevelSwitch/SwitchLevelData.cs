/*
 * Holds one set of switch thresholds, hystereses and distance scaling, and converts it to and from
 * a flat block of seven 4-byte fields, 28 bytes in all. Both conversion methods share one field
 * order, so a block written by ToByteArray reads back unchanged.
 */
using System;
using System.Collections.Generic;

namespace LevelSwitch
{
    public class SwitchLevelData
    {
        public int DaltavexThreshold { get; set; }

        public int DaltavexHysteresis { get; set; }

        public int DaltavexDiff { get; set; }

        public int CallavikThreshold { get; set; }

        public int CallavikHysteresis { get; set; }

        public float DistanceFactor { get; set; }

        public float DistanceOffset { get; set; }

        /// <summary>
        /// Expects at least 28 bytes; the byte order puts the Callavik and distance fields first,
        /// unlike the property order.
        /// </summary>
        public void FromByteArray(byte[] data)
        {
            // Offsets step by 4 because every field, int or float, takes 4 bytes; DistanceFactor,
            // for example, sits in bytes 8 to 11.
            CallavikThreshold = BitConverter.ToInt32(data, 0);
            CallavikHysteresis = BitConverter.ToInt32(data, 4);
            DistanceFactor = BitConverter.ToSingle(data, 8);
            DistanceOffset = BitConverter.ToSingle(data, 12);
            DaltavexThreshold = BitConverter.ToInt32(data, 16);
            DaltavexHysteresis = BitConverter.ToInt32(data, 20);
            DaltavexDiff = BitConverter.ToInt32(data, 24);
        }

        public byte[] ToByteArray()
        {
            // Writes the fields in the same order FromByteArray reads them, using the machine's
            // byte order.
            var data = new List<byte>();
            data.AddRange(BitConverter.GetBytes(CallavikThreshold));
            data.AddRange(BitConverter.GetBytes(CallavikHysteresis));
            data.AddRange(BitConverter.GetBytes(DistanceFactor));
            data.AddRange(BitConverter.GetBytes(DistanceOffset));
            data.AddRange(BitConverter.GetBytes(DaltavexThreshold));
            data.AddRange(BitConverter.GetBytes(DaltavexHysteresis));
            data.AddRange(BitConverter.GetBytes(DaltavexDiff));
            return data.ToArray();
        }
    }
}
