/*
 * Decodes a four-byte descriptor and computes the byte size of the scan list it describes. Byte 0
 * gives the maximum entry count and byte 1 a flag that is true when nonzero. Byte 2 packs the
 * static channel count in its low nibble and the dynamic count in its high nibble, and byte 3 is
 * the entry size.
 */
namespace GALLANIX.DalleNix.Model
{
    public class ScanListDescriptor
    {
        public ScanListDescriptor(byte[] data)
        {
            MaximumLength = data[0];
            ConstScanList = data[1] != 0;
            NumberOfStaticChannels = data[2] & 0x0F;
            // For example, 0x3A gives 10 static and 3 dynamic channels.
            NumberOfDynamicChannels  = (data[2] & 0xF0) >> 4;
            EntrySize = data[3];
        }

        public bool ConstScanList { get; set; }
        public int MaximumLength { get; set; }
        public int NumberOfDynamicChannels { get; set; }
        public int NumberOfStaticChannels { get; set; }
        public int EntrySize { get; set; }

        public int SizeInBytes
        {
            get
            {
                // An 8-byte header, room for MaximumLength entries and 4 trailing bytes; 10
                // entries of 12 bytes give 8 + 120 + 4 = 132.
                return 2 + 2 + 2 + 2 + MaximumLength*EntrySize + 4;
            }
        }
    }
}
