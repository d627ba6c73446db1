namespace GALLANIX.DalleNix.Model
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Gallanix.Framework.Xcp.Common;
    using Gallanix.Framework.Xcp.Protocol;

    /// <summary>
    /// Class CortecEvaluationConfiguration.
    /// </summary>
    public class CortecEvaluationConfiguration
    {
        /// <summary>
        /// Gets or sets the tk.
        /// </summary>
        /// <value>The tk.</value>
        public float Tk { get; set; }
        /// <summary>
        /// Gets or sets the factor.
        /// </summary>
        /// <value>The factor.</value>
        public float Factor { get; set; }
        /// <summary>
        /// Gets or sets the offset.
        /// </summary>
        /// <value>The offset.</value>
        public short Offset { get; set; }
        /// <summary>
        /// Gets or sets the threshold.
        /// </summary>
        /// <value>The threshold.</value>
        public short Threshold { get; set; }
        /// <summary>
        /// Gets or sets the hysteresis.
        /// </summary>
        /// <value>The hysteresis.</value>
        public short Hysteresis { get; set; }
        /// <summary>
        /// Gets or sets the length of the filter.
        /// </summary>
        /// <value>The length of the filter.</value>
        public byte FilterLength { get; set; }
        /// <summary>
        /// Gets or sets the output mask.
        /// </summary>
        /// <value>The output mask.</value>
        public byte OutputMask { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [output below].
        /// </summary>
        /// <value><c>true</c> if [output below]; otherwise, <c>false</c>.</value>
        public bool OutputBelow { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [output above].
        /// </summary>
        /// <value><c>true</c> if [output above]; otherwise, <c>false</c>.</value>
        public bool OutputAbove { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [led pa11 below].
        /// </summary>
        /// <value><c>true</c> if [led pa11 below]; otherwise, <c>false</c>.</value>
        public bool LedPA11Below { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [led pa11 above].
        /// </summary>
        /// <value><c>true</c> if [led pa11 above]; otherwise, <c>false</c>.</value>
        public bool LedPA11Above { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [led pa12 below].
        /// </summary>
        /// <value><c>true</c> if [led pa12 below]; otherwise, <c>false</c>.</value>
        public bool LedPA12Below { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [led pa12 above].
        /// </summary>
        /// <value><c>true</c> if [led pa12 above]; otherwise, <c>false</c>.</value>
        public bool LedPA12Above { get; set; }


        /// <summary>
        /// Froms the byte array.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="bitConverter"></param>
        /// <returns>EvaluationConfiguration.</returns>
        public static CortecEvaluationConfiguration FromByteArray(byte[] data, IBitConverter bitConverter)
        {
            // data needs at least 16 bytes: 0-3 Tk, 4-7 Factor, 8-9 Offset, 10-11 Threshold, 12-13
            // Hysteresis, 14 FilterLength, 15 output flags. Bytes after 15 are ignored. Multi-byte
            // fields are decoded by bitConverter, so the caller decides the byte order, and both
            // directions must use the same converter.
            return new CortecEvaluationConfiguration
                   {
                       Tk = bitConverter.ToSingle(data.Skip(0).Take(4).ToArray(), 0),
                       Factor = bitConverter.ToSingle(data.Skip(4).Take(4).ToArray(), 0),
                       Offset = bitConverter.ToInt16(data.Skip(8).Take(2).ToArray(), 0),
                       Threshold = bitConverter.ToInt16(data.Skip(10).Take(2).ToArray(), 0),
                       Hysteresis = bitConverter.ToInt16(data.Skip(12).Take(2).ToArray(), 0),
                       FilterLength = data[14],
                       OutputBelow = (data[15] & (1 << 0)) != 0,
                       OutputAbove = (data[15] & (1 << 1)) != 0,
                       LedPA11Below = (data[15] & (1 << 2)) != 0,
                       LedPA11Above = (data[15] & (1 << 3)) != 0,
                       LedPA12Below = (data[15] & (1 << 4)) != 0,
                       LedPA12Above = (data[15] & (1 << 5)) != 0,
                   };
        }

        /// <summary>
        /// Tos the byte array.
        /// </summary>
        /// <param name="bitConverter"></param>
        /// <param name="configuration">The configuration.</param>
        /// <returns>System.Byte[].</returns>
        public static byte[] ToByteArray(IBitConverter bitConverter, CortecEvaluationConfiguration configuration)
        {
            // Bits 0-5 carry the six flags in the same order FromByteArray reads them. The
            // OutputMask property is not used here. OutputBelow together with LedPA12Above gives
            // 0x21.
            byte outputMask = 0;
            if (configuration.OutputBelow)
            {
                outputMask |= 0b0000_0001;
            }
            if (configuration.OutputAbove)
            {
                outputMask |= 0b0000_0010;
            }
            if (configuration.LedPA11Below)
            {
                outputMask |= 0b0000_0100;
            }
            if (configuration.LedPA11Above)
            {
                outputMask |= 0b0000_1000;
            }
            if (configuration.LedPA12Below)
            {
                outputMask |= 0b0001_0000;
            }
            if (configuration.LedPA12Above)
            {
                outputMask |= 0b0010_0000;
            }

            // The result is 18 bytes: the 16-byte layout FromByteArray reads, plus two filler
            // bytes.
            List<byte> result = new List<byte>();
            result.AddRange(bitConverter.GetBytes((float)configuration.Tk));
            result.AddRange(bitConverter.GetBytes((float)configuration.Factor));
            result.AddRange(bitConverter.GetBytes(configuration.Offset));
            result.AddRange(bitConverter.GetBytes(configuration.Threshold));
            result.AddRange(bitConverter.GetBytes(configuration.Hysteresis));
            result.Add(configuration.FilterLength);
            result.Add(outputMask);
            // The filler's byte order follows bitConverter, and FromByteArray never reads it.
            result.AddRange(bitConverter.GetBytes(unchecked((ushort)0xCCDD))); // dummy
            
            return result.ToArray();
        }
    }
}
