/*
 * Pairs a name with an integer sub-command id.
 */
namespace Gallanix.Framework.Xcp.Model
{
    public class XcpUserFunction
    {
        public string Name { get; set; }
        public int SubCommandId { get; set; }
    }
}
