/*
 * Decodes a binary scan list image into a ScanList2. Parse reads an 8-byte header, then cuts the
 * rest into 12-byte blocks that ParseEntry unpacks into bit fields. Each enum code passes through
 * ValidateItem, so undefined codes become the enum's zero value.
 */
using System;
using System.Linq;
using Gallanix.Measurement.Model;

namespace GALLANIX.DalleNix.Model
{
    public class ScanListParser
    {
        public ScanList2 Parse(byte[] data)
        {
            var sl = new ScanList2();
            // Bytes 0-1 give Length and bytes 2-3 give CycleTime, read low byte first on
            // little-endian hosts.
            uint length =  BitConverter.ToUInt16(data, 0);
            uint cycle = BitConverter.ToUInt16(data, 2);
            sl.StartIndex = data[4];
            sl.EndIndex = data[5];
            
            data = data.Skip(8).ToArray();
            // This is a byte limit, not a count: an entry starts at each 12-byte offset below the
            // remaining length minus 4. For example, 44 input bytes leave 36, the limit is 32, and
            // entries start at 0, 12 and 24.
            var entryCount = (data.Length - 4);
            for (int index = 0; index < entryCount; index += 12)
            {
                byte[] entryBytes = data.Skip(index).Take(12).ToArray();
                var entry = ParseEntry(entryBytes);
                sl.Entries.Add(entry);
            }
            
            sl.Length = length;
            sl.CycleTime = cycle;
            return sl;
        }

        /// <summary>
        /// T must be an enum type, or Enum.IsDefined throws ArgumentException.
        /// </summary>
        public static T ValidateItem<T>(T eEnumItem)
        {
            if (Enum.IsDefined(typeof(T), eEnumItem))
                return eEnumItem;
            return default(T);
        }

        private ScanListEntry2 ParseEntry(byte[] data)
        {
            int filterChannel = 0;
            var entry = new ScanListEntry2();
            // In byte 0, the low nibble is the measurement type and the high nibble is the filter
            // length; 0x32 gives type code 2 and filter code 3.
            entry.MeasurementType = ValidateItem((MeasurementType) (data[0] & 0x0f));
            entry.FilterLength = ValidateItem((FilterLength)(data[0]>>4));

            // Bytes 4-7 hold four bits per dynamic channel, with the first channel in the lowest
            // nibble; bytes 2-3 hold two bits per static channel in the same way.
            var allDynamic = BitConverter.ToUInt32(data,4);
            foreach (var channel in entry.DynamicChannels)
            {
                channel.Function = ValidateItem((DynamicFunction)(allDynamic >> (filterChannel * 4) & 0xf));
                filterChannel++;
            }
            var allStatic = BitConverter.ToUInt16(data, 2);
            filterChannel = 0;
            foreach (var channel in entry.StaticChannels)
            {
                channel.Function = ValidateItem((StaticFunction)(allStatic >> (filterChannel * 2) & 0x3));
                filterChannel++;
            }
            // For any other type, Options and Parameters keep what the new entry was built with.
            if (entry.MeasurementType == MeasurementType.Daltavex)   
            {
                entry.Options = DaltavexOptions.FromByte(data[1]);
                entry.Parameters = DaltavexParameters.FromBytes(data.Skip(8).Take(4).ToArray());
            }
            if (entry.MeasurementType == MeasurementType.Callavik)
            {
                entry.Options = CallavikOptions.FromByte(data[1]);
                entry.Parameters = CallavikParameters.FromBytes(data.Skip(8).Take(4).ToArray());
            }
            if (entry.MeasurementType == MeasurementType.Cortec)
            {
                entry.Options = new CortecOptions{PrbsOutputMask = data[1]};
                entry.Parameters = new CortecParameters();
            }
            return entry;
        }

    }
}
