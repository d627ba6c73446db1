/*
 * Plain holder for a length, an id, a payload and a 16-bit CRC; nothing here ties them together or
 * checks them.
 */
namespace GALLANIX.DalleNix.Model
{
    public class Pdu
    {
        public int Length { get; set; }
        public int Id { get; set; }
        public byte[] Data { get; set; }
        public ushort Crc { get; set; }
    }
}
