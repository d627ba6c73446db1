using System.Collections.Generic;
using System.Linq;
using Gallanix.Framework.Xcp.Common;

namespace GALLANIX.DalleNix.Model
{
    /// <summary>
    /// Class implementing the MagnetBoxCom PRBS configuration object
    /// </summary>
    /// <remarks>GALLANIX.DalleNix.Model.PrbsConfiguration</remarks>
    public class PrbsConfiguration
    {
        /// <summary>
        /// Gets or sets the changed flag.
        /// </summary>
        /// <value>
        /// The changed flag.
        /// </value>
        public ushort ChangedFlag { get; set; }
        /// <summary>
        /// Gets or sets the length.
        /// </summary>
        /// <value>
        /// The length.
        /// </value>
        public ushort Length { get; set; }
        /// <summary>
        /// Gets or sets the state of the start.
        /// </summary>
        /// <value>
        /// The state of the start.
        /// </value>
        public ushort StartState { get; set; }
        /// <summary>
        /// Gets or sets the toggle mask.
        /// </summary>
        /// <value>
        /// The toggle mask.
        /// </value>
        public ushort ToggleMask { get; set; }
        /// <summary>
        /// Gets or sets the output mask.
        /// </summary>
        /// <value>
        /// The output mask.
        /// </value>
        public byte OutputMask { get; set; }
        /// <summary>
        /// Gets or sets the bittime.
        /// </summary>
        /// <value>
        /// The bittime.
        /// </value>
        public byte Bittime { get; set; }
        /// <summary>
        /// Gets or sets the tag.
        /// </summary>
        /// <value>
        /// The tag.
        /// </value>
        public ushort Tag { get; set; }

        /// <summary>
        /// Creates from byte array.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="bitConverter"></param>
        /// <returns>The PRBS configuration object</returns>
        public static PrbsConfiguration FromByteArray(byte[] data, IBitConverter bitConverter)
        {
            // This needs at least 10 bytes because data[9] is read. ToggleMask comes before
            // StartState in the data, unlike the property order, and ToByteArray uses the same
            // order. Tag is not decoded and stays 0.
            return new PrbsConfiguration()
            {
                ChangedFlag = bitConverter.ToUInt16(data.Skip(0).Take(2).ToArray(), 0),
                Length = bitConverter.ToUInt16(data.Skip(2).Take(2).ToArray(), 0),
                ToggleMask = bitConverter.ToUInt16(data.Skip(4).Take(2).ToArray(), 0),
                StartState = bitConverter.ToUInt16(data.Skip(6).Take(2).ToArray(), 0),
                OutputMask = data[8],
                Bittime = data[9]
            };
        }

        /// <summary>
        /// Converts to byte array.
        /// </summary>
        /// <param name="bitConverter">The bit converter.</param>
        /// <param name="configuration">The configuration.</param>
        /// <returns></returns>
        public static byte[] ToByteArray(IBitConverter bitConverter, PrbsConfiguration configuration)
        {
            // The layout is 12 bytes: ChangedFlag, Length, ToggleMask and StartState as ushorts at
            // offsets 0, 2, 4 and 6, then OutputMask at 8, Bittime at 9, and a fixed 0xAABB at 10.
            List<byte> retVal = new List<byte>();
            retVal.AddRange(bitConverter.GetBytes(configuration.ChangedFlag));
            retVal.AddRange(bitConverter.GetBytes(configuration.Length));
            retVal.AddRange(bitConverter.GetBytes(configuration.ToggleMask));
            retVal.AddRange(bitConverter.GetBytes(configuration.StartState));
            retVal.Add(configuration.OutputMask);
            retVal.Add(configuration.Bittime);
            // The Tag property is never written and this constant takes its two bytes, so a round
            // trip through FromByteArray restores every field except Tag. With a little-endian
            // converter the bytes are BB then AA.
            retVal.AddRange(bitConverter.GetBytes((ushort)0xAABB));
            return retVal.ToArray();
        }
    }
}
