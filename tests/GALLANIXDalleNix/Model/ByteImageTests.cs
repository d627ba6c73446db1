/*
 * Checks that configuration images and scan lists survive a parse and rebuild byte for byte. Each
 * configuration type reads a generated image through FromByteArray and writes it back with
 * ToByteArray, using the little-endian converter. The scan list is built from objects, parsed and
 * built again. A hand-made list shows that enum values outside their range parse as defaults.
 */
using System.Linq;
using GALLANIX.DalleNix.Model;
using Gallanix.Framework.Xcp.Common;
using Gallanix.Measurement.Model;
using Xunit;

namespace Tests.DalleNixModel
{
    /// <summary>Configuration byte images and scan lists: what the sensor holds is read and written back unchanged.</summary>
    public class ByteImageTests
    {
        /// <summary>
        /// Every conversion here is little-endian, so multi-byte values sit least significant byte
        /// first in the images.
        /// </summary>
        private static readonly IBitConverter Little = new BitConverterLittle();

        /// <summary>Bytes whose floats stay ordinary numbers (no NaN), distinct at each offset.</summary>
        private static byte[] Image(int length) => Enumerable.Range(0, length).Select(i => (byte)(i % 0x70 + 1)).ToArray();

        [Fact]
        public void ConfigurationsRoundTrip()
        {
            // Image fills byte i with i % 0x70 + 1, so byte 0 is 1, byte 111 is 112 and byte 112
            // is 1 again; values never reach 0.
            var daltavex = Image(32);
            daltavex[19] = 1; // ChangedTrigger is always written as 1
            // Bytes 23 to 30 are zeroed and byte 31 set to 0xAA, the values the rebuilt image has
            // to hold there for the comparison to pass.
            for (var i = 23; i < 31; i++) daltavex[i] = 0;
            daltavex[31] = 0xAA;
            Assert.Equal(daltavex, DaltavexConfiguration.FromByteArray(daltavex, Little).ToByteArray(Little));

            var duotec = Image(20);
            // Only the first 20 bytes are compared, so anything the converter writes past them
            // goes unchecked.
            Assert.Equal(duotec, DuotecConfigurationConverter.ToByteArray(Little, DuotecConfigurationConverter.FromByteArray(duotec, Little)).Take(20));

            // The 12-byte image ends in 0xBB, 0xAA, which the rebuilt image must also end in.
            var prbs = Image(10).Concat(new byte[] { 0xBB, 0xAA }).ToArray();
            Assert.Equal(prbs, PrbsConfiguration.ToByteArray(Little, PrbsConfiguration.FromByteArray(prbs, Little)));

            var cortec = Image(15).Concat(new byte[] { 0x25, 0xDD, 0xCC }).ToArray();
            Assert.Equal(cortec, CortecEvaluationConfiguration.ToByteArray(Little, CortecEvaluationConfiguration.FromByteArray(cortec, Little)));

            var jalsaRa = Image(120);
            var jalsaRaConfiguration = new JalsaRaConfiguration();
            // These classes parse in an instance method without a converter and take one only when
            // serializing.
            jalsaRaConfiguration.FromByteArray(jalsaRa);
            Assert.Equal(jalsaRa, jalsaRaConfiguration.ToByteArray(Little));

            var magnetBox = Image(26);
            var magnetBoxConfiguration = new MagnetBoxConfiguration();
            magnetBoxConfiguration.FromByteArray(magnetBox);
            // MagnetBox reads a 26-byte image but only its first 22 bytes are held to the input.
            Assert.Equal(magnetBox.Take(22), magnetBoxConfiguration.ToByteArray(Little).Take(22));

            var apparatebau = Image(40);
            var apparatebauConfiguration = new ApparatebauConfiguration();
            apparatebauConfiguration.FromByteArray(apparatebau);
            Assert.Equal(apparatebau, apparatebauConfiguration.ToByteArray(Little));
        }

        [Fact]
        public void ScanListBuildsAndParses()
        {
            // Two entries, indices 0 to 1, cycle time 200; the parsed list must report the same
            // Length and CycleTime.
            var scanList = new ScanList2 { Length = 2, CycleTime = 200, StartIndex = 0, EndIndex = 1 };
            var daltavex = new ScanListEntry2
            {
                MeasurementType = MeasurementType.Daltavex,
                FilterLength = FilterLength.Length8,
                Options = new DaltavexOptions { StepMode = StepMode.LinkHard, DacMode = DacMode.On, TimingMode = TimingMode.Long },
                Parameters = new DaltavexParameters { StepCount = 500, PulseLength = 12, LinkIndex = 0 }
            };
            daltavex.DynamicChannels[0].Function = DynamicFunction.Sense;
            daltavex.DynamicChannels[1].Function = DynamicFunction.Shield;
            daltavex.StaticChannels[2].Function = StaticFunction.High;
            var callavik = new ScanListEntry2
            {
                MeasurementType = MeasurementType.Callavik,
                Options = new CallavikOptions { Channel = 1 },
                Parameters = new CallavikParameters { MeasurementWindow = 1000 }
            };
            scanList.Entries.Add(daltavex);
            scanList.Entries.Add(callavik);

            var bytes = new ScanListBuilder().Build(scanList);

            // Eight header bytes, 12 per entry and 4 trailing bytes: 8 + 2 × 12 + 4 = 36.
            Assert.Equal(8 + 2 * 12 + 4, bytes.Length);
            Assert.Equal(0x30, bytes[8]); // filter length 3 in the high nibble, type 0 in the low one
            Assert.Equal(0x21, bytes[8 + 4]); // dynamic channel 0 = 1, channel 1 = 2
            var parsed = new ScanListParser().Parse(bytes);
            Assert.Equal(2u, parsed.Length);
            Assert.Equal(200u, parsed.CycleTime);
            Assert.Equal(2, parsed.Entries.Count);
            var options = Assert.IsType<DaltavexOptions>(parsed.Entries[0].Options);
            Assert.Equal(StepMode.LinkHard, options.StepMode);
            Assert.Equal(500, ((DaltavexParameters)parsed.Entries[0].Parameters).StepCount);
            Assert.Equal(StaticFunction.High, parsed.Entries[0].StaticChannels[2].Function);
            Assert.Equal(1000, ((CallavikParameters)parsed.Entries[1].Parameters).MeasurementWindow);
            // Rebuilding the parsed list gives the same 36 bytes, so parsing keeps everything the
            // builder writes.
            Assert.Equal(bytes, new ScanListBuilder().Build(parsed));
        }

        [Fact]
        public void ScanListParserTakesUnknownValuesAsZero()
        {
            // Room for the header, one 12-byte entry and the 4 trailing bytes; byte 0 set to 1
            // makes the parser yield exactly one entry.
            var bytes = new byte[8 + 12 + 4];
            bytes[0] = 1;
            // The low nibble 2 is the measurement type, which parses as Cortec below.
            bytes[8] = 0xF2; // filter length 15 is no member
            bytes[12] = 0x0F; // dynamic function 15 is no member
            var entry = new ScanListParser().Parse(bytes).Entries.Single();
            Assert.Equal(MeasurementType.Cortec, entry.MeasurementType);
            // An out-of-range nibble comes back as the enum's default instead of the raw value.
            Assert.Equal(default(FilterLength), entry.FilterLength);
            Assert.Equal(default(DynamicFunction), entry.DynamicChannels[0].Function);
        }
    }
}
