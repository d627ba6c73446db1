/*
 * Converts a device configuration to and from a raw byte block through a caller-supplied
 * IBitConverter, so that converter decides the byte order. FromByteArray reads nine fields at
 * fixed offsets: eight 16-bit values in bytes 0–15 and a 32-bit CSum in bytes 16–19. ToByteArray
 * writes the same fields in the same order, then appends two constant 16-bit values that
 * FromByteArray never reads back.
 */
using System;
using System.Linq;
using Gallanix.Framework.Xcp.Common;
using Gallanix.Measurement.Model;

namespace GALLANIX.DalleNix.Model
{
    public class DuotecConfigurationConverter
    {
        /// <summary>
        /// Offsets are hard-coded, so this field order must match ToByteArray; for example
        /// DacOffValue comes from data[14..15] and CSum from data[16..19].
        /// </summary>
        public static DuotecConfiguration FromByteArray(byte[] data, IBitConverter bitConverter)
        {
            return new DuotecConfiguration
            {
                TimerPeriod = bitConverter.ToUInt16(data.Skip(0).Take(2).ToArray(), 0),
                TransferOffset = bitConverter.ToUInt16(data.Skip(2).Take(2).ToArray(), 0),
                DischargeTicks = bitConverter.ToUInt16(data.Skip(4).Take(2).ToArray(), 0),
                SettlingTicks = bitConverter.ToUInt16(data.Skip(6).Take(2).ToArray(), 0),
                AdcLevelCompensate = bitConverter.ToUInt16(data.Skip(8).Take(2).ToArray(), 0),
                AdcLevelStop = bitConverter.ToUInt16(data.Skip(10).Take(2).ToArray(), 0),
                DacStepDigits = bitConverter.ToUInt16(data.Skip(12).Take(2).ToArray(), 0),
                DacOffValue = bitConverter.ToUInt16(data.Skip(14).Take(2).ToArray(), 0),
                CSum = bitConverter.ToUInt32(data.Skip(16).Take(4).ToArray(), 0)
            };
        }

        public static Byte[] ToByteArray(IBitConverter bitConverter, DuotecConfiguration configuration)
        {
            var dataList = bitConverter.GetBytes(configuration.TimerPeriod).ToList();
            dataList.AddRange(bitConverter.GetBytes(configuration.TransferOffset).ToList());
            dataList.AddRange(bitConverter.GetBytes(configuration.DischargeTicks).ToList());
            dataList.AddRange(bitConverter.GetBytes(configuration.SettlingTicks).ToList());
            dataList.AddRange(bitConverter.GetBytes(configuration.AdcLevelCompensate).ToList());
            dataList.AddRange(bitConverter.GetBytes(configuration.AdcLevelStop).ToList());
            dataList.AddRange(bitConverter.GetBytes(configuration.DacStepDigits).ToList());
            dataList.AddRange(bitConverter.GetBytes(configuration.DacOffValue).ToList());
            dataList.AddRange(bitConverter.GetBytes(configuration.CSum).ToList());
            // This trailer of 1 and 0xAABB follows CSum, and both values stay the same whatever
            // the configuration holds.
            dataList.AddRange(bitConverter.GetBytes((UInt16)1));
            dataList.AddRange(bitConverter.GetBytes((UInt16) 0xAABB));

            return dataList.ToArray();
        }
    }
}
