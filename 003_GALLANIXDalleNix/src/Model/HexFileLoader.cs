/*
 * Reads an Intel HEX file into one flat byte list. Each line's length, address and type fields are
 * parsed, and only data records below address 0xFFFC contribute. Their bytes are appended in file
 * order; the address itself is not used for placement. The result is padded with 0xFF to a
 * multiple of four bytes.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace GALLANIX.DalleNix.Model
{
    public class HexFileLoader
    {
        public List<byte> Load(FileInfo fileInfo)
        {
            List<byte> programData = new List<byte>();

            string[] hexLines = File.ReadAllLines(fileInfo.FullName);

            if (hexLines == null)
            {
                return null;
            }

            foreach (var hexLine in hexLines)
            {
                uint recordLength = uint.Parse(hexLine.Substring(1, 2), NumberStyles.HexNumber);
                uint recordAddress = uint.Parse(hexLine.Substring(3, 4), NumberStyles.HexNumber);
                uint recordType = uint.Parse(hexLine.Substring(7, 2), NumberStyles.HexNumber);
                // The substring offsets assume a leading colon. A length field of hex 10 takes 32
                // characters of data, and the trailing checksum is never read or checked. A blank
                // or short line makes Substring throw.
                string recordData = hexLine.Substring(9, (int)(recordLength * 2));

                if ((recordType != 0) || (recordAddress >= 0xFFFC))
                {
                    continue;
                }

                for (int recordCounter = 0; recordCounter < recordData.Length; recordCounter += 2)
                {
                    string byteString = recordData.Substring(recordCounter, 2);
                    programData.Add(byte.Parse(byteString, NumberStyles.HexNumber));
                }
            }

            // For example, 10 data bytes get two 0xFF bytes, giving 12; a count already divisible
            // by four is left as it is.
            while (programData.Count % 4 != 0)
            {
                programData.Add(0xFF);
            }
            return programData;
        }
    }
}
