/*
 * Builds a fixed seven-byte message for a named parameter from definitions loaded out of a XAML
 * parameter file. The first two bytes hold the parameter's hex Id, big-endian. The next bytes come
 * from its MessageData template. The caller's value is then written from the end backwards into
 * positions the template left at zero.
 */
using Gallanix.Logging;
using System;
using System.Globalization;

namespace GALLANIX.DalleNix.Model
{
    public class HandleBytes
    {
        private readonly ParameterList _parameterList;
        private readonly ILogger _logger = Logger<HandleBytes>.Create();
        /// <summary>
        /// The file is read relative to the working directory, so a missing or unreadable file
        /// throws here rather than in GetBytes.
        /// </summary>
        public HandleBytes()
        {
            _parameterList = new ParameterList();
            _parameterList = MessageLoader.Load("ParameterDorravel.xml");
        }
        public byte[] GetBytes(string paramName, int value)
        {
            byte[] buffer = new byte[211 - 204];
            try
            {
                foreach (Parameter parameter in _parameterList)
                {
                    if (string.Equals(parameter.ParamName, paramName, StringComparison.OrdinalIgnoreCase))
                    {
                        // With the version string fixed at 2.00, major parses as 2, so the
                        // adjustment below never applies and num keeps the parsed Id.
                        int num = int.Parse(parameter.Id, NumberStyles.HexNumber);
                        if (num == 9536 + 2 && "2.00".Split('.') is string[] vers)
                        {
                            int.TryParse(vers[0], out int major);
                            int.TryParse(vers[1], out int minor);
                            if (major == 0 && minor <= 17 && num == 9536 + 2)
                            {
                                num -= 18;
                            }
                        }

                        buffer[0] = (byte)(num >> 8);
                        buffer[1] = (byte)(num & 255);
                        byte[] val = BitConverter.GetBytes(value);
                        string[] array = parameter.MessageData.Split(new char[1] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < array.Length && i < buffer.Length - 2; i++)
                        {
                            buffer[i + 2] = (byte)int.Parse(array[i], NumberStyles.AllowHexSpecifier);
                        }

                        // Byte j of the value goes to buffer[6 - j] only if that byte is still
                        // zero, so template bytes take precedence; on a little-endian host, Id
                        // "1A20", MessageData "10" and value 258 give 1A 20 10 00 00 01 02.
                        for (int j = 0; j < val.Length; j++)
                        {
                            if (buffer[buffer.Length - 1 - j] == 0)
                            {
                                buffer[buffer.Length - 1 - j] = val[j];
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Exception GetBytes: {0}", ex);
            }

            // With no matching name this is seven zero bytes; after a logged parse error it holds
            // whatever was written before the failure.
            return buffer;
        }
    }
}
