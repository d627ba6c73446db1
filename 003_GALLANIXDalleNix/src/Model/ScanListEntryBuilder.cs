/*
 * Packs one scan list entry into bytes in this order: a byte holding filter length and measurement
 * type, the options byte, a 16-bit mask of static channel functions, a 32-bit mask of dynamic
 * channel functions, then the entry parameters. Multi-byte fields use the machine's byte order.
 */
using System;
using System.Collections.Generic;
using Gallanix.Measurement.Model;

namespace GALLANIX.DalleNix.Model
{
    public class ScanListEntryBuilder
    {
        public byte[] Build(ScanListEntry2 scanListEntry)
        {
            List<byte> retVal = new List<byte>();
            byte b = 0;
            uint analogChannel = 0;
            UInt16 digitalChannel = 0;

            // Filter length goes in the high nibble and the type is ORed into the low nibble, so
            // length 3 and type 2 give 0x32. Only the low four bits of the length survive the
            // shift and byte cast.
            b = (byte)((byte)scanListEntry.FilterLength << 4);
            b |= (byte)scanListEntry.MeasurementType;

            var index = 0;
            foreach (var dynamicChannel in scanListEntry.DynamicChannels)
            {
                // Each dynamic channel takes four bits, with the first in the lowest bits, so
                // eight channels fill the 32 bits; functions 1 and 5 give 0x51.
                analogChannel |= (((uint)dynamicChannel.Function) << (index * 4));
                index++;
            }

            index = 0;
            foreach (var staticChannel in scanListEntry.StaticChannels)
            {
                // Static channels take two bits each, with the first lowest, so eight fill the 16
                // bits; functions 2 and 1 give 0x6.
                digitalChannel |= (UInt16)(((UInt16)staticChannel.Function) << (index * 2));
                index++;
            }

            retVal.Add(b);
            retVal.Add(scanListEntry.Options.GetByte());
            retVal.AddRange(BitConverter.GetBytes(digitalChannel));
            retVal.AddRange(BitConverter.GetBytes(analogChannel));
            retVal.AddRange(scanListEntry.Parameters.GetBytes());
            return retVal.ToArray();
        }
    }
}
