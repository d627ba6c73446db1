/*
 * Collects symbol addresses from a map file by scanning all of its lines for ones made of a hex
 * address followed by a name. Each hit becomes a variable with Size 0, so
 * DeviceDescriptionGenerator keeps the size it already has.
 */
using Gallanix.Framework.Xcp.Common;
using Gallanix.Framework.Xcp.Model;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Gallanix.Framework.Xcp.MapFileParser
{
    public class Mcc32MapFileParser : IMapFileParser
    {
        private string[] _memoryMapLines;

        public List<XcpVariable> Parse(string fileName)
        {
            List<XcpVariable> result = new List<XcpVariable>();
            string[] lines = File.ReadAllLines(fileName);
            int startIndex = 0;
            int endIndex = 0;
            int memoryMapIndex = 0;
            for (int index = 0; index < lines.Length; index++)
            {
                if (lines[index].Contains("Allocating common symbols"))
                {
                    startIndex = index + 2;
                }

                if (startIndex > 0)
                {
                    if (lines[index].Contains("Discarded input sections"))
                    {
                        endIndex = index;
                    }
                }

                if (lines[index].Contains("Linker script and memory map"))
                {
                    memoryMapIndex = index;
                }
            }

            _memoryMapLines = lines.Skip(memoryMapIndex).ToArray();

            for (int index = 0; index < lines.Length; index++)
            {
                string line = lines[index];
                List<string> words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                words.RemoveAll(i => string.IsNullOrEmpty(i));
                // A line must have exactly two words, the first starting with 0x and the second
                // not. For example, "0x1000 _counter" gives Name _counter and Address 0x1000; two
                // hex words are rejected.
                if (words.Count() == 2 && words[0].StartsWith("0x") && !words[1].StartsWith("0x"))
                {
                    XcpVariable variable = new XcpVariable();
                    variable.Name = words[1];
                    variable.Address = uint.Parse(words[0].Replace("0x", ""), NumberStyles.HexNumber);
                    // This format gives no size; 0 tells TryUpdateVariable to leave the existing
                    // size alone.
                    variable.Size = 0;
                    // There is no "__" filter and no duplicate check, so a name on several lines
                    // yields several entries, and callers using FirstOrDefault get the first one.
                    result.Add(variable);
                }
            }
            return result;
        }
    }

}
