/*
 * Collects text lines as the result of a command and serializes them into a length-prefixed binary
 * form with BinaryWriter and UTF-8.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GALLANIX.DalleNix.Model.Structures
{
    public class RegFuncResult
    {
        public bool Result { get; set; }
        public List<string> Results;

        public RegFuncResult()
        {
            Results = new List<string>();
        }
        /// <summary>
        /// Produces BinaryWriter's string format: a 7-bit-encoded byte length followed by the UTF-8
        /// bytes, so "ok" becomes 3 bytes: 02 'o' 'k'.
        /// </summary>
        public byte[] StringToByteArray(string input)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter br = new BinaryWriter(ms, Encoding.UTF8))
                {
                    br.Write(input);
                    br.Flush();
                    return ms.ToArray();
                }
            }
        }
        /// <summary>
        /// Writes a 4-byte little-endian item count and then each line as a length-prefixed UTF-8
        /// string; for the lines ["ok"] the output is 01 00 00 00 02 'o' 'k', 7 bytes in total.
        /// </summary>
        public byte[] ToByteArray()
        {
            string[] txt = Results.ToArray();

            if (Results.Count == 0)
            {
                // An empty result is never sent as zero items; it becomes a single line "Error",
                // so a command that produced no output reads as an error to the receiver.
                txt = new string[] { "Error" };
            }

            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter br = new BinaryWriter(ms, Encoding.UTF8))
                {
                    // Write the length of the array.
                    var count = txt.GetLength(0);
                    br.Write(count);

                    // Write all items in the string array
                    for (int i = 0; i < count; i++)
                    {
                        br.Write(txt[i]);
                    }
                    br.Flush();
                    return ms.ToArray();
                }
            }
        }
        public void AddToResult(string input)
        {
            Results.Add(input);
        }
    }
}
