namespace Gallanix.Framework.Xcp.Common
{
    /// <summary>
    /// The CRC-32 of the STM32 CRC unit: polynomial 0x04C11DB7, initial value 0xFFFFFFFF, no
    /// reflection and no final XOR, fed with 32-bit words read little endian from the data. A
    /// trailing part shorter than a word is filled up with zero bytes.
    /// </summary>
    public class Stm32CrcCalculator
    {
        private const uint Polynomial = 0x04C11DB7;

        public uint Calculate(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            for (int index = 0; index < data.Length; index += 4)
            {
                uint word = 0;
                for (int b = 0; b < 4 && index + b < data.Length; b++)
                {
                    word |= (uint)data[index + b] << (8 * b);
                }

                crc ^= word;
                for (int bit = 0; bit < 32; bit++)
                {
                    crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ Polynomial : crc << 1;
                }
            }

            return crc;
        }
    }
}
