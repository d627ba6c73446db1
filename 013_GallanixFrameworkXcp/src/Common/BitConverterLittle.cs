/*
 * Converts numbers to and from little-endian byte arrays on top of System.BitConverter, which
 * works in the machine's own order. Every conversion passes through Order, so a subclass changes
 * the byte order by overriding that one method. Reads first copy their bytes out with Slice, so
 * Order never reverses the caller's array.
 */
using System;

namespace Gallanix.Framework.Xcp.Common
{
    /// <summary>
    /// Least significant byte first.
    /// </summary>
    public class BitConverterLittle : IBitConverter
    {
        public byte[] GetBytes(short value) => Order(BitConverter.GetBytes(value));
        public byte[] GetBytes(ushort value) => Order(BitConverter.GetBytes(value));
        public byte[] GetBytes(int value) => Order(BitConverter.GetBytes(value));
        public byte[] GetBytes(uint value) => Order(BitConverter.GetBytes(value));
        public byte[] GetBytes(float value) => Order(BitConverter.GetBytes(value));

        /// <summary>
        /// On a little-endian machine the bytes 0x34 0x12 at startIndex give 0x1234 (4660) with no
        /// reversal. Slice throws when fewer than 2 bytes follow startIndex.
        /// </summary>
        public short ToInt16(byte[] value, int startIndex) => BitConverter.ToInt16(Slice(value, startIndex, 2), 0);
        public ushort ToUInt16(byte[] value, int startIndex) => BitConverter.ToUInt16(Slice(value, startIndex, 2), 0);
        public int ToInt32(byte[] value, int startIndex) => BitConverter.ToInt32(Slice(value, startIndex, 4), 0);
        public uint ToUInt32(byte[] value, int startIndex) => BitConverter.ToUInt32(Slice(value, startIndex, 4), 0);
        public float ToSingle(byte[] value, int startIndex) => BitConverter.ToSingle(Slice(value, startIndex, 4), 0);

        /// <summary>
        /// Copies count bytes from startIndex and puts them into the machine's order.
        /// </summary>
        protected virtual byte[] Slice(byte[] value, int startIndex, int count)
        {
            var bytes = new byte[count];
            Array.Copy(value, startIndex, bytes, 0, count);
            return Order(bytes);
        }

        /// <summary>
        /// Turns bytes between the machine's order and this converter's order.
        /// </summary>
        protected virtual byte[] Order(byte[] bytes)
        {
            // The same reversal serves both packing and unpacking. On a big-endian machine both
            // directions swap the bytes; on a little-endian one neither does.
            if (!BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }

            return bytes;
        }
    }
}
