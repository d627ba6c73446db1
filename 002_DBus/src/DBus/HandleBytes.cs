/*
 * Turns a named parameter and an integer into a 7-byte message frame. The constructor loads the
 * parameter table once from ParameterDorravel.xml under the static ConfigurationPath, which must
 * be set beforehand because Path.Combine throws on null. GetBytes then finds the entry by name,
 * ignoring case, and merges its hex Id, its hex data template and the value into the frame.
 */
using System;
using System.Globalization;
using System.IO;
using Gallanix.Logging;

namespace DBus
{
    public class HandleBytes
    {
        private readonly ParameterList _parameterList; 
        private readonly ILogger _logger = Logger<HandleBytes>.Create();

        public static string ConfigurationPath { get; set; }

        public HandleBytes()
        {
            _parameterList = new ParameterList();
            // A missing file leaves the list empty, and GetBytes then returns seven zero bytes for
            // any name.
            if (File.Exists(Path.Combine(ConfigurationPath, "ParameterDorravel.xml")))
            {
                _parameterList = MessageLoader.Load(Path.Combine(ConfigurationPath, "ParameterDorravel.xml"));
            }
        }

        public byte[] GetBytes(string paramName, int value)
        {
            var bytes = new byte[7];
            try
            {
                foreach (var parameter in _parameterList)
                {
                    if (string.Equals(parameter.ParamName, paramName, StringComparison.OrdinalIgnoreCase))
                    {
                        // Id is plain hex without a prefix; for example 1A2B becomes 0x1A2B, which
                        // is written big-endian as bytes 0x1A, 0x2B.
                        var id = int.Parse(parameter.Id, NumberStyles.HexNumber);
                        //new DOA2
                        if (id == 9538)
                        {
                            var firmwareVersion = "2.00";
                            var values = firmwareVersion.Split('.');

                            int.TryParse(values[0], out int major);
                            int.TryParse(values[1], out int minor);
                            if (major == 0 && minor <= 17 && id == 9538)
                            {
                                id -= 18;
                            }
                        }

                        //new DOA2
                        bytes[0] = (byte)(id >> 8);
                        bytes[1] = (byte)(id & 0xFF);

                        var valueArray = BitConverter.GetBytes(value);

                        var messageDataParamName = parameter.MessageData.Split(new char[] { ' ' },
                            StringSplitOptions.RemoveEmptyEntries);
                        // At most five template tokens fit into bytes 2 to 6; any further tokens
                        // are ignored.
                        for (var count = 0; (count < messageDataParamName.Length) && (count < bytes.Length - 2); count++)
                        {
                            bytes[count + 2] = (byte)int.Parse(messageDataParamName[count],
                                NumberStyles.AllowHexSpecifier);
                        }

                        //If only one byte value
                        for (int i = 0; i < valueArray.Length; i++)
                        {
                            // Value bytes are placed from the end backward, low byte first on
                            // little-endian machines, and only into slots the template left at
                            // zero: template 05 00 00 00 00 with value 1 gives data bytes 05 00 00
                            // 00 01.
                            if (bytes[bytes.Length - 1 - i] == 0)
                            {
                                bytes[bytes.Length - 1 - i] = valueArray[i];
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // A bad hex token is caught here, so the caller gets the partly filled frame.
                _logger.Error("Exception GetBytes: {0}", ex);
            }

            return bytes;
        }
    }
}
