using System.IO;

namespace Gallanix.Framework.Xcp.MapFileParser
{
    /// <summary>
    /// Picks the map file that belongs to a software name and version.
    /// </summary>
    public interface IMapFileSelector
    {
        FileInfo FindMapFile(string softwareIdentification, string version);
    }
}
