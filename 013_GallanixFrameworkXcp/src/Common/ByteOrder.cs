/*
 * Names the two byte orders: least or most significant byte first.
 */
namespace Gallanix.Framework.Xcp.Common
{
    public enum ByteOrder
    {
        Little,
        Big
    }
}
