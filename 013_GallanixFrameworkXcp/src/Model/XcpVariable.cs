/*
 * Symbol read from a map file: name, byte size and address.
 */
namespace Gallanix.Framework.Xcp.Model
{
    public class XcpVariable
    {
        public string Name { get; set; }
        public int Size { get; set; }
        public uint Address { get; set; }
    }
}
