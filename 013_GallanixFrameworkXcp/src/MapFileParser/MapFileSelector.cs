using System;
using System.IO;
using System.Linq;

namespace Gallanix.Framework.Xcp.MapFileParser
{
    public class MapFileSelector : IMapFileSelector
    {
        private readonly DirectoryInfo _directory;

        public MapFileSelector(DirectoryInfo directory)
        {
            _directory = directory;
        }

        /// <summary>
        /// Returns the first *.map file in the directory itself whose name contains both strings,
        /// case-sensitive, or null. GetFiles gives no guaranteed order.
        /// </summary>
        public FileInfo FindMapFile(string softwareIdentification, string version)
        {
            return _directory.GetFiles("*.map").FirstOrDefault(f =>
                f.Name.Contains(softwareIdentification)
                && f.Name.Contains(version));
        }
    }
}
