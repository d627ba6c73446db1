/*
 * Holds one unsigned 32-bit threshold and turns it into a device byte block. The block is its four
 * BitConverter bytes followed by the bytes of a Stm32CrcCalculator checksum over them, and
 * SetConfiguration reads the value back.
 */
using System;
using System.Collections.Generic;
using Gallanix.Framework.Xcp.Common;
using GALLANIX.DalleNix.Model.Trinity;


namespace GALLANIX.DalleNix.Model.Applications.Melnolor
{
    public partial class MelnolorExtendedParameter : ITrinityUserConfiguration
    {
        public uint topThresholdWT1100 { get; set; }

        public byte[] GetConfiguration()
        {
            var l = new List<byte>();
            l.AddRange(BitConverter.GetBytes(topThresholdWT1100));
            var crcCalc = new Stm32CrcCalculator();
            var crc = crcCalc.Calculate(l.ToArray());
            l.AddRange(BitConverter.GetBytes(crc));
            return l.ToArray();
        }

        public void SetConfiguration(byte[] data)
        {
            // If the input is shorter than four bytes, the value stays unchanged. Any bytes after
            // the first four, such as the checksum, are ignored.
            if ( data.Length >= 4)
            {
                topThresholdWT1100 = BitConverter.ToUInt32(data, 0);
            }
        }

        public byte[] GetDefaultConfiguration()
        {
            var l = new List<byte>();
            // The assignment also stores 10000 in the property, so building the default block
            // resets this object.
            l.AddRange(BitConverter.GetBytes(topThresholdWT1100 = 10000));
            var crcCalc = new Stm32CrcCalculator();
            var crc = crcCalc.Calculate(l.ToArray());
            l.AddRange(BitConverter.GetBytes(crc));
            return l.ToArray();
        }
    }
}
