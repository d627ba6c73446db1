/*
 * Serialises a scan list into bytes: an 8-byte header, each entry as built by
 * ScanListEntryBuilder, then a constant 4-byte trailer. The header holds two 16-bit fields and
 * four single bytes, which matches the 2+2+2+2 header counted by ScanListDescriptor.SizeInBytes.
 * Multi-byte values use the machine's byte order.
 */
using System;
using System.Collections.Generic;
using Gallanix.Measurement.Model;

namespace GALLANIX.DalleNix.Model
{
    public class ScanListBuilder
    {
        public byte[] Build(ScanList2 scanList)
        {
            var scanListEntryBuilder = new ScanListEntryBuilder();
            
            List<byte> retVal = new List<byte>();

            // scan list header
            retVal.AddRange(BitConverter.GetBytes((ushort)scanList.Length)); // 16 bit
            // The cast keeps the low 16 bits, so a cycle time of 70000 is written as 4464.
            retVal.AddRange(BitConverter.GetBytes((ushort)scanList.CycleTime));
            retVal.Add(scanList.StartIndex); // 8 bit
            retVal.Add(scanList.EndIndex); // 8 bit
            retVal.Add(0); // 8 bit unused
            retVal.Add(0); // 8 bit unused

            // Entries are written in enumeration order, and their count is not compared with
            // Length.
            foreach (var entry in scanList.Entries)
            {
                retVal.AddRange(scanListEntryBuilder.Build(entry));
            }
            retVal.AddRange(BitConverter.GetBytes((uint)2864434397)); // Dummy-CRC
             
            return retVal.ToArray();
        }
    }
}
