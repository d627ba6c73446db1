/*
 * Runs the map-file parsers, MapFileSelector, FixMapFileSelector and DeviceDescriptionGenerator on
 * small inline files, which are written to a temporary directory that Dispose removes recursively.
 * Each parser result is reduced to "name@address/size" text with an eight-digit hex address, so
 * the expected strings show which entries each format keeps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Gallanix.Framework.Xcp.Devices;
using Gallanix.Framework.Xcp.MapFileParser;
using Xunit;

namespace Tests.Xcp
{
    /// <summary>The five map-file parsers, the selectors and DeviceDescriptionGenerator on small files made here.</summary>
    public class MapFileTests : IDisposable
    {
        private readonly DirectoryInfo _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "maps-" + Guid.NewGuid().ToString("N")));

        public void Dispose() => _dir.Delete(true);

        /// <summary>
        /// GCC: sizes come from the common-symbol list and addresses from the memory map; a long
        /// name has its size on the next line, and __libc_private, which has no address in the
        /// memory map, is expected to be dropped.
        /// </summary>
        private const string Gcc = @"Archive member included to satisfy reference by file (symbol)

Allocating common symbols
Common symbol       size              file

gCounter            0x4               main.o
gVeryLongCalibrationTable
                    0x40              calib.o
__libc_private      0x4               libc.a
level_raw           0x4               level.o
raw                 0x2               level.o

Discarded input sections

 .text          0x00000000        0x0 main.o

Linker script and memory map

 .bss           0x20000000       0x48 main.o
                0x20000000                gCounter
                0x20000008                gVeryLongCalibrationTable
                0x20000400                level_raw
                0x2000041C                raw
";

        /// <summary>
        /// IAR: only gSensitivity is expected; the Code entry main and __vector_table are left out.
        /// </summary>
        private const string Iar = @"*******************************************************************************
*** ENTRY LIST
***

Entry                      Address   Size  Type      Object
-----                      -------   ----  ----      ------
gSensitivity            0x20000100    0x2  Data  Gb  config.o [1]
main                    0x08000101   0x20  Code  Gb  main.o [1]
__vector_table          0x08000000    0x4  Data  Gb  startup.o [1]
";

        /// <summary>
        /// Keil: gTable in the 0x08 range and the Code entry main are expected to be skipped, and
        /// so is gLater after the closing separator line.
        /// </summary>
        private const string Keil = @"==============================================================================

    Image Symbol Table

    Global Symbols

    Symbol Name                              Value     Ov Type        Size  Object(Section)

    gOffset                                  0x20000010   Data           4  main.o(.data)
    gBuffer                                  0x20000020   Data         128  main.o(.bss)
    gTable                                   0x08001000   Data          16  table.o(.constdata)
    main                                     0x08000201   Thumb Code    40  main.o(.text)

==============================================================================
    gLater                                   0x20000030   Data           4  main.o(.data)
";

        /// <summary>
        /// MCC16 lists give no sizes, so sizes come out as 0, and the line whose name column is
        /// itself a hex number is expected to be skipped.
        /// </summary>
        private const string Mcc16 = @"External Symbols in Data Memory (by address):

                    0x0800                  _gLevel
                    0x0802                  _gFlags
                    0x0804                  0x0806
";

        /// <summary>
        /// MCC32 maps give addresses only, so sizes are 0 here too.
        /// </summary>
        private const string Mcc32 = @"Linker script and memory map

 .sbss          0xa0000000        0x8
                0xa0000000                gPeriod
                0xa0000004                gState
";

        [Theory]
        [InlineData(typeof(GccMapFileParser), Gcc, "gCounter@20000000/4 gVeryLongCalibrationTable@20000008/64 level_raw@20000400/4 raw@2000041C/2")]
        [InlineData(typeof(IARMapFileParser), Iar, "gSensitivity@20000100/2")]
        [InlineData(typeof(KeilMapFileParser), Keil, "gOffset@20000010/4 gBuffer@20000020/128")]
        [InlineData(typeof(Mcc16MapFileParser), Mcc16, "_gLevel@00000800/0 _gFlags@00000802/0")]
        [InlineData(typeof(Mcc32MapFileParser), Mcc32, "gPeriod@A0000000/0 gState@A0000004/0")]
        public void ParserReadsNamesAddressesAndSizes(Type parserType, string map, string expected)
        {
            var file = Path.Combine(_dir.FullName, "test.map");
            File.WriteAllText(file, map);
            var parser = (IMapFileParser)Activator.CreateInstance(parserType);
            var variables = parser.Parse(file);
            Assert.Equal(expected, string.Join(" ", variables.Select(v => $"{v.Name}@{v.Address:X8}/{v.Size}")));
        }

        [Fact]
        public void SelectorsPickTheMapFile()
        {
            foreach (var name in new[] { "Garvedex_1.2.6_20200101.map", "Garvedex_1.2.7_20200202.map", "Garvedex_1.2.7_20200202.xml", "Other_1.2.7_1.map" })
            {
                File.WriteAllText(Path.Combine(_dir.FullName, name), "");
            }

            var selector = new MapFileSelector(_dir);
            // Only the ".map" file with the asked product prefix and version is chosen; the ".xml"
            // of the same build and the other product are passed over.
            Assert.Equal("Garvedex_1.2.7_20200202.map", selector.FindMapFile("Garvedex", "1.2.7").Name);
            // No file for the version gives null rather than an exception.
            Assert.Null(selector.FindMapFile("Garvedex", "2.0.0"));
            // The fixed selector returns its path for any product and version, even though that
            // file was never written.
            Assert.Equal("fixed.map", new FixMapFileSelector(Path.Combine(_dir.FullName, "fixed.map")).FindMapFile("Garvedex", "1.2.7").Name);
        }

        [Fact]
        public void GeneratorWritesDescriptionNextToMapFile()
        {
            var description = Path.Combine(_dir.FullName, "template.xml");
            // A template with two flash areas and two variables: gCounter appears in the GCC map,
            // gMissing does not.
            File.WriteAllText(description, @"<?xml version=""1.0""?>
<Product>
  <Flash><FlashAreas><FlashArea><Size>1024</Size></FlashArea><FlashArea><Size>2048</Size></FlashArea></FlashAreas></Flash>
  <Variables>
    <Variable><Name>gCounter</Name><Address>0</Address><Size>2</Size></Variable>
    <Variable><Name>gMissing</Name><Address>7</Address><Size>1</Size></Variable>
  </Variables>
</Product>");
            var map = Path.Combine(_dir.FullName, "Garvedex_1.2.7_20200202-1200.map");
            File.WriteAllText(map, Gcc);

            // The result is written next to the map file, with the same name and ".xml" in place
            // of ".map".
            new DeviceDescriptionGenerator().Generate(description, map, new GccMapFileParser());

            var product = new Loader().Load(Path.Combine(_dir.FullName, "Garvedex_1.2.7_20200202-1200.xml"));
            // Name, version and build timestamp are taken from the map file name split at its
            // underscores.
            Assert.Equal("Garvedex", product.Name);
            Assert.Equal("1.2.7", product.Version);
            Assert.Equal("20200202-1200", product.BuildTimestamp);
            // 1024 + 2048 from the two flash areas.
            Assert.Equal(3072, product.Flash.TotalSize);
            // gCounter takes its address and size 4 from the map in place of the template's 0 and
            // 2, and gMissing keeps its template values.
            Assert.Equal("gCounter@20000000/4 gMissing@00000007/1",
                string.Join(" ", product.Variables.Select(v => $"{v.Name}@{v.Address:X8}/{v.Size}")));
        }
    }
}
