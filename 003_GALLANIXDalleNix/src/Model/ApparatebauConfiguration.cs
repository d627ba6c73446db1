/*
 * Holds the device's 40-byte configuration record and converts it to and from bytes, the form
 * Apparatebau writes to and reads from device memory at 0x10. The record is four unsigned 32-bit
 * fields followed by twelve signed 16-bit fields, and both methods keep the same field order and
 * offsets.
 */
using Gallanix.Framework.Xcp.Common;
using System.Collections.Generic;

namespace GALLANIX.DalleNix.Model
{
    public class ApparatebauConfiguration
    {
        /// <summary>
        /// The fields are public and mutable; Apparatebau changes ProductionDate in place before a
        /// write.
        /// </summary>
        public uint SerialNumber;
        public uint ProductionDate;
        public uint Reserved1;
        public uint Reserved2;
        public short MotorStartTimeout;
        public short MotorSwitchingTimeout;
        public short CurrentThresholdMotorRunningIdle;
        public short CurrentThresholdForRefPos;
        public short EncoderRefPos;
        public short EncoderPositionOpen;
        public short EncoderPositionPartiallyOpen;
        public short EncoderPositionSlowDown;
        public short CurrentLimitOpen;
        public short CurrentLimitPartiallyOpen;
        public short PushButtonPushDuration;
        public short Reserved11;

        /// <summary>
        /// Serializes in declaration order using the passed converter, so the byte order is
        /// whatever that converter uses. The result is 16 + 24 = 40 bytes.
        /// </summary>
        public byte[] ToByteArray(IBitConverter bitConverter)
        {
            List<byte> data = new List<byte>();

            data.AddRange(bitConverter.GetBytes(SerialNumber));
            data.AddRange(bitConverter.GetBytes(ProductionDate));
            data.AddRange(bitConverter.GetBytes(Reserved1));
            data.AddRange(bitConverter.GetBytes(Reserved2));
            data.AddRange(bitConverter.GetBytes(MotorStartTimeout));
            data.AddRange(bitConverter.GetBytes(MotorSwitchingTimeout));
            data.AddRange(bitConverter.GetBytes(CurrentThresholdMotorRunningIdle));
            data.AddRange(bitConverter.GetBytes(CurrentThresholdForRefPos));
            data.AddRange(bitConverter.GetBytes(EncoderRefPos));
            data.AddRange(bitConverter.GetBytes(EncoderPositionOpen));
            data.AddRange(bitConverter.GetBytes(EncoderPositionPartiallyOpen));
            data.AddRange(bitConverter.GetBytes(EncoderPositionSlowDown));
            data.AddRange(bitConverter.GetBytes(CurrentLimitOpen));
            data.AddRange(bitConverter.GetBytes(CurrentLimitPartiallyOpen));
            data.AddRange(bitConverter.GetBytes(PushButtonPushDuration));
            data.AddRange(bitConverter.GetBytes(Reserved11));

            return data.ToArray();
        }

        /// <summary>
        /// Reads the same layout with System.BitConverter in host byte order: offsets 0, 4, 8 and
        /// 12 hold the 32-bit fields, then every 2 bytes from 16 to 38 hold the 16-bit ones. The
        /// array needs at least 40 bytes, or a read throws an ArgumentException-derived exception;
        /// a null array throws ArgumentNullException.
        /// </summary>
        public void FromByteArray(byte[] data)
        {
            SerialNumber = System.BitConverter.ToUInt32(data, 0);
            ProductionDate = System.BitConverter.ToUInt32(data, 4);
            Reserved1 = System.BitConverter.ToUInt32(data, 8);
            Reserved2 = System.BitConverter.ToUInt32(data, 12);
            MotorStartTimeout = System.BitConverter.ToInt16(data, 16);
            MotorSwitchingTimeout = System.BitConverter.ToInt16(data, 18);
            CurrentThresholdMotorRunningIdle = System.BitConverter.ToInt16(data, 20);
            CurrentThresholdForRefPos = System.BitConverter.ToInt16(data, 22);
            EncoderRefPos = System.BitConverter.ToInt16(data, 24);
            EncoderPositionOpen = System.BitConverter.ToInt16(data, 26);
            EncoderPositionPartiallyOpen = System.BitConverter.ToInt16(data, 28);
            EncoderPositionSlowDown = System.BitConverter.ToInt16(data, 30);
            CurrentLimitOpen = System.BitConverter.ToInt16(data, 32);
            CurrentLimitPartiallyOpen = System.BitConverter.ToInt16(data, 34);
            PushButtonPushDuration = System.BitConverter.ToInt16(data, 36);
            Reserved11 = System.BitConverter.ToInt16(data, 38);
        }
    }
}
