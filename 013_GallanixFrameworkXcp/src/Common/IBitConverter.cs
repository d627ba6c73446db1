namespace Gallanix.Framework.Xcp.Common
{
    /// <summary>
    /// Turns numbers into bytes and back in one byte order (the one the XCP slave reported on
    /// connect).
    /// </summary>
    public interface IBitConverter
    {
        byte[] GetBytes(short value);
        byte[] GetBytes(ushort value);
        byte[] GetBytes(int value);
        byte[] GetBytes(uint value);
        byte[] GetBytes(float value);

        short ToInt16(byte[] value, int startIndex);
        ushort ToUInt16(byte[] value, int startIndex);
        int ToInt32(byte[] value, int startIndex);
        uint ToUInt32(byte[] value, int startIndex);
        float ToSingle(byte[] value, int startIndex);
    }
}
