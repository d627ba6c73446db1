/*
 * Extracts data symbols from a linker map file that has a common-symbol section and a memory map
 * section. Parse first finds three marker texts and stores every line from the memory map marker
 * onward in _memoryMapLines. It then walks the common-symbol section, taking each symbol's name
 * and hex size. FindAddress looks each name up in the stored lines, so Parse must set that field
 * before any lookup.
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
    public class GccMapFileParser : IMapFileParser
    {
        /// <summary>
        /// Holds the lines from the last memory map marker to the end of the file, or the whole
        /// file when the marker is absent; Parse and FindAddress share it.
        /// </summary>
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
                    // Skips the marker line and the one after it.
                    startIndex = index + 2;
                }

                // The end marker counts only once the start marker has been seen, and a later one
                // overwrites an earlier one. With no start or no end marker, endIndex stays 0 and
                // the result is empty.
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

            for (int index = startIndex; index < endIndex; index++)
            {
                string line = lines[index];
                List<string> words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                words.RemoveAll(i => string.IsNullOrEmpty(i));
                // Three words on one line are the name, the hex size and a third word, e.g.
                // "counter 0x4 main.o" gives Name counter and Size 4.
                if (words.Count() == 3)
                {
                    XcpVariable variable = new XcpVariable();
                    variable.Name = words[0];
                    variable.Size = int.Parse(words[1].Replace("0x", ""), NumberStyles.HexNumber);
                    variable.Address = FindAddress(variable.Name);
                    // Names starting with "__" are left out of the result.
                    if (!variable.Name.StartsWith("__"))
                    {
                        result.Add(variable);
                    }
                }
                else if (words.Count() == 1)
                {
                    // A lone name takes its hex size from the next line when that line has exactly
                    // two words and the first starts with 0x; otherwise the name is skipped.
                    List<string> additionalWords = lines[index + 1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    if (additionalWords.Count() == 2 && additionalWords[0].StartsWith("0x"))
                    {
                        XcpVariable variable = new XcpVariable();
                        variable.Name = words[0];
                        variable.Size = int.Parse(additionalWords[0].Replace("0x", ""), NumberStyles.HexNumber);
                        variable.Address = FindAddress(variable.Name);
                        if (!variable.Name.StartsWith("__"))
                        {
                            result.Add(variable);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the address from the first memory map line that has the name as a word and
        /// splits into exactly two words. Returns 0 if no line matches.
        /// </summary>
        private uint FindAddress(string variableName)
        {
            for (int index = 0; index < _memoryMapLines.Count(); index++)
            {
                // Only whole words match, so a name does not match a longer symbol that contains
                // it.
                if (_memoryMapLines[index].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Contains(variableName))
                {
                    string[] words = _memoryMapLines[index].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Count() == 2)
                    {
                        for (int j = 0; j < words.Count(); j++)
                        {
                            words[j] = words[j].Trim();
                        }
                        // For example, the line "0x20000010 counter" yields 0x20000010; a first
                        // word that is not hex throws FormatException.
                        return uint.Parse(words[0].Replace("0x", ""), NumberStyles.HexNumber);
                    }
                }
            }

            return 0;
        }
    }

}
