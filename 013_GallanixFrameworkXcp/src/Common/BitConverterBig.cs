/*
 * Converts numbers to and from big-endian bytes by reusing every conversion of BitConverterLittle
 * and overriding only the reordering step.
 */
using System;

namespace Gallanix.Framework.Xcp.Common
{
    /// <summary>
    /// Most significant byte first.
    /// </summary>
    public class BitConverterBig : BitConverterLittle
    {
        protected override byte[] Order(byte[] bytes)
        {
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }

            return bytes;
        }
    }
}
