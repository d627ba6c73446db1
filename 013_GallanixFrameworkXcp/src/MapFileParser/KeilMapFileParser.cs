/*
 * Reads data symbols from the image symbol table of a linker map. It keeps five-word lines whose
 * third word is "Data" and whose fifth word contains ".data", ".bss" or "AT_". The address is read
 * as hex and the size as decimal.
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
    public class KeilMapFileParser : IMapFileParser
    {
        public List<XcpVariable> Parse(string fileName)
        {
            List<XcpVariable> result = new List<XcpVariable>();
            string[] lines = File.ReadAllLines(fileName);
            int startIndex = 0;
            int endIndex = 0;
            for (int index = 0; index < lines.Length; index++)
            {
                if (lines[index].Contains("Image Symbol Table"))
                {
                    // Rows begin three lines after the header. The scan stops at the first line of
                    // '=' characters found from the header line on. If either the header or that
                    // line is missing, the result is empty.
                    startIndex = index + 3;
                }

                if (startIndex > 0)
                {
                    if (lines[index].Contains("============================="))
                    {
                        endIndex = index;
                        break;
                    }
                }
            }


            for (int index = startIndex; index < endIndex; index++)
            {
                string line = lines[index];
                List<string> words = line.Split(' ').ToList();
                words.RemoveAll(i => string.IsNullOrEmpty(i));
                if (words.Count() == 5 && words[2] == "Data")
                {
                    if (words[4].Contains(".data") || words[4].Contains(".bss") || words[4].Contains("AT_"))
                    {
                        XcpVariable variable = new XcpVariable();
                        variable.Name = words[0];
                        // Unlike the address, the size is decimal, e.g. words my_var 0x20000010
                        // Data 4 .bss give Size 4 and Address 0x20000010.
                        variable.Size = int.Parse(words[3]);
                        variable.Address = uint.Parse(words[1].Replace("0x", ""), NumberStyles.HexNumber);
                        if (!variable.Name.StartsWith("__"))
                        {
                            result.Add(variable);
                        }
                    }
                }
            }

            return result;
        }
    }

}
