using System;
using System.Collections.Generic;
using System.Linq;
using Gallanix.Framework.Xcp.Common;

namespace GALLANIX.DalleNix.Model
{
    /// <summary>
    /// Class representing the configuration of MagnetBox.
    /// </summary>
    /// <remarks>GALLANIX.DalleNix.Model.MagnetBoxConfiguration</remarks>
    public class MagnetBoxConfiguration
    {
        /// <summary>
        /// The serial number of the device.
        /// </summary>
        public uint SerialNumber;

        /// <summary>
        /// The production date of the device.
        /// </summary>
        public uint ProductionDate;

        /// <summary>
        /// The reserved.
        /// </summary>
        public uint Reserved11;

        /// <summary>
        /// The magnet on time.
        /// </summary>
        public ushort MagnetOnTime;

        /// <summary>
        /// The magnet off time.
        /// </summary>
        public ushort MagnetOffTime;

        /// <summary>
        /// The number of cycles.
        /// </summary>
        public uint NumberOfCycles;

        /// <summary>
        /// The micro switch.
        /// </summary>
        public ushort MicroSwitch;

        /// <summary>
        /// The reserved.
        /// </summary>
        public uint Reserved21;

        /// <summary>
        /// Serializes this instance as byte array.
        /// </summary>
        /// <param name="bitConverter">The bit converter.</param>
        /// <returns>The serialized content</returns>
        public byte[] ToByteArray(IBitConverter bitConverter)
        {
            // Field order fixes the layout at offsets 0, 4, 8, 12, 14, 16, 20 and 22, giving 26
            // bytes in total in the byte order of the given converter.
            var retVal = new List<byte>();
            retVal.AddRange(bitConverter.GetBytes(SerialNumber));
            retVal.AddRange(bitConverter.GetBytes(ProductionDate));
            retVal.AddRange(bitConverter.GetBytes(Reserved11));
            retVal.AddRange(bitConverter.GetBytes(MagnetOnTime));
            retVal.AddRange(bitConverter.GetBytes(MagnetOffTime));
            retVal.AddRange(bitConverter.GetBytes(NumberOfCycles));
            retVal.AddRange(bitConverter.GetBytes(MicroSwitch));
            retVal.AddRange(bitConverter.GetBytes(Reserved21));
            return retVal.ToArray();
        }

        /// <summary>
        /// Initializes the specified data.
        /// </summary>
        /// <param name="data">The data.</param>
        public void FromByteArray(byte[] data)
        {
            // This decodes with System.BitConverter in host byte order and needs at least 22
            // bytes, otherwise it throws. Reserved21 at offset 22 is not read and keeps its value.
            SerialNumber = BitConverter.ToUInt32(data, 0);
            ProductionDate = BitConverter.ToUInt32(data, 4);
            Reserved11 = BitConverter.ToUInt32(data, 8);
            MagnetOnTime = BitConverter.ToUInt16(data, 12);
            MagnetOffTime = BitConverter.ToUInt16(data, 14);
            NumberOfCycles = BitConverter.ToUInt32(data, 16);
            MicroSwitch = BitConverter.ToUInt16(data, 20);
        }
    }
}
