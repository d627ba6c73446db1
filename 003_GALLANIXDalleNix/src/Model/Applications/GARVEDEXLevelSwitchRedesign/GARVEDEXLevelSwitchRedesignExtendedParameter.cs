/*
 * Serializes a single uint setting as 4 bytes followed by a checksum from Stm32CrcCalculator, and
 * reads it back from offset 0; both calibration calls throw NotSupportedException.
 */
using Gallanix.Framework.Xcp.Common;
using GALLANIX.DalleNix.Model.Trinity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GALLANIX.DalleNix.Model.Applications.GARVEDEXLevelSwitchRedesign
{
    public class GARVEDEXLevelSwitchRedesignExtendedParameter : ITrinityUserConfiguration
    {
        public uint topThresholdWT1100 { get; set; }

        public byte[] GetCalibration()
        {
            throw new NotSupportedException();
        }

        public void SetCalibration(byte[] data)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The output is the 4 value bytes in the platform's byte order, followed by a checksum
        /// computed over just those 4 bytes.
        /// </summary>
        public byte[] GetConfiguration()
        {
            List<byte> current = new List<byte>();

            current.AddRange(BitConverter.GetBytes(topThresholdWT1100));

            Stm32CrcCalculator crcAppCalc = new Stm32CrcCalculator();
            var appCrcCurr = crcAppCalc.Calculate(current.ToArray());
            current.AddRange(BitConverter.GetBytes(appCrcCurr));

            return current.ToArray();
        }

        /// <summary>
        /// A buffer under 4 bytes leaves topThresholdWT1100 unchanged, and anything after the first
        /// 4 bytes, such as the checksum, is ignored.
        /// </summary>
        public void SetConfiguration(byte[] data)
        {
            if (data.Length >= 4)
            {
                topThresholdWT1100 = BitConverter.ToUInt32(data, 0);
            }
        }

        public byte[] GetDefaultConfiguration()
        {
            List<byte> current = new List<byte>();

            // The assignment stores 10000 on the instance as well as serializing it, so a later
            // GetConfiguration gives the same bytes.
            current.AddRange(BitConverter.GetBytes(topThresholdWT1100 = 10000));

            Stm32CrcCalculator crcAppCalc = new Stm32CrcCalculator();
            var appCrcCurr = crcAppCalc.Calculate(current.ToArray());
            current.AddRange(BitConverter.GetBytes(appCrcCurr));


            return current.ToArray();
        }
    }
}
