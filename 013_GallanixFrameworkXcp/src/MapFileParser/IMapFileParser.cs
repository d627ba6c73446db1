using System.Collections.Generic;
using Gallanix.Framework.Xcp.Model;

namespace Gallanix.Framework.Xcp.MapFileParser
{
    /// <summary>
    /// Reads the variables (name, address, size) out of one compiler's map file.
    /// </summary>
    public interface IMapFileParser
    {
        List<XcpVariable> Parse(string fileName);
    }
}
