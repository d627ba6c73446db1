using System.Collections.Generic;
using System.Linq;

namespace Gallanix.Measurement.Model
{
    /// <summary>
    /// One 12-byte entry of a Duotec/Trinity scan list (ScanListParser, ScanListEntryBuilder): type and filter,
    /// options byte, eight 2-bit static channels, eight 4-bit dynamic channels, four parameter bytes.
    /// </summary>
    public class ScanListEntry2
    {
        public const int ChannelCount = 8;

        public ScanListEntry2()
        {
            for (int i = 0; i < ChannelCount; i++)
            {
                DynamicChannels.Add(new DynamicChannel());
                StaticChannels.Add(new StaticChannel());
            }
        }

        public MeasurementType MeasurementType { get; set; }
        public FilterLength FilterLength { get; set; }
        public IScanListOptions Options { get; set; } = new DaltavexOptions();
        public IScanListParameters Parameters { get; set; } = new DaltavexParameters();
        public List<DynamicChannel> DynamicChannels { get; set; } = new List<DynamicChannel>();
        public List<StaticChannel> StaticChannels { get; set; } = new List<StaticChannel>();

        /// <summary>
        /// Same measurement type, filter length and channel functions; with includeSettings also
        /// the same options byte and parameter bytes (ScanListEntryRepository.FindName).
        /// </summary>
        public bool Equals(ScanListEntry2 other, bool includeSettings)
        {
            if (other == null || other.MeasurementType != MeasurementType || other.FilterLength != FilterLength
                || !other.DynamicChannels.Select(c => c.Function).SequenceEqual(DynamicChannels.Select(c => c.Function))
                || !other.StaticChannels.Select(c => c.Function).SequenceEqual(StaticChannels.Select(c => c.Function)))
            {
                return false;
            }

            return !includeSettings || (other.Options?.GetByte() == Options?.GetByte()
                && (other.Parameters?.GetBytes() ?? new byte[0]).SequenceEqual(Parameters?.GetBytes() ?? new byte[0]));
        }

        public override string ToString()
        {
            return string.Format("{0}\t{1}\t{2}\t{3}", MeasurementType, FilterLength,
                string.Join(",", DynamicChannels.ConvertAll(c => c.Function.ToString())),
                string.Join(",", StaticChannels.ConvertAll(c => c.Function.ToString())));
        }
    }

    public class DynamicChannel
    {
        public DynamicFunction Function { get; set; }
    }

    public class StaticChannel
    {
        public StaticFunction Function { get; set; }
    }

    /// <summary>Scan list of a Duotec/Trinity sensor (ScanListParser, ScanListBuilder).</summary>
    public class ScanList2
    {
        public uint Length { get; set; }
        public uint MaximumLength { get; set; }
        public uint CycleTime { get; set; }
        public byte StartIndex { get; set; }
        public byte EndIndex { get; set; }
        public List<ScanListEntry2> Entries { get; set; } = new List<ScanListEntry2>();
    }
}
