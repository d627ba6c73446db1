/*
 * Reads data symbols from the entry list of a linker map. Each seven-word line after the "***
 * ENTRY LIST" marker whose fourth word is "Data" becomes a variable with a hex address and a hex
 * size.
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
    public class IARMapFileParser : IMapFileParser
    {
        public List<XcpVariable> Parse(string fileName)
        {
            List<XcpVariable> result = new List<XcpVariable>();
            string[] lines = File.ReadAllLines(fileName);
            int startIndex = 0;
            int endIndex = 0;
            for (int index = 0; index < lines.Length; index++)
            {
                if (lines[index].Contains("*** ENTRY LIST"))
                {
                    // Entries start three lines past the last marker; without a marker the scan
                    // starts at the first line and covers the whole file.
                    startIndex = index + 3;
                }
            }

            endIndex = lines.Count();
            for (int index = startIndex; index < endIndex; index++)
            {
                string line = lines[index];
                List<string> words = line.Split(' ').ToList();
                words.RemoveAll(i => string.IsNullOrEmpty(i));
                // Word order is name, address, size, "Data", then three more; e.g. words my_var,
                // 0x20000010, 0x4 give Address 0x20000010 and Size 4.
                if (words.Count() == 7 && words[3] == "Data")
                {
                    XcpVariable variable = new XcpVariable();
                    variable.Name = words[0];
                    variable.Size = int.Parse(words[2].Replace("0x", ""), NumberStyles.HexNumber);
                    variable.Address = uint.Parse(words[1].Replace("0x", ""), NumberStyles.HexNumber);
                    // Names starting with "__" are left out.
                    if (!variable.Name.StartsWith("__"))
                    {
                        result.Add(variable);
                    }
                }
            }

            return result;
        }
    }

}
