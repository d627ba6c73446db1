/*
 * Map file selector that ignores its arguments and always returns the file name given at
 * construction.
 */
using System.IO;

namespace Gallanix.Framework.Xcp.MapFileParser
{
    public class FixMapFileSelector : IMapFileSelector
    {
        private string _fileName;

        public FixMapFileSelector(string fileName)
        {
            _fileName = fileName;
        }

        public FileInfo FindMapFile(string softwareIdentification, string version)
        {
            return new FileInfo(_fileName);
        }
    }
}
