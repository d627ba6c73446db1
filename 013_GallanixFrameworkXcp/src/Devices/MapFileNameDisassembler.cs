using System.IO;

namespace Gallanix.Framework.Xcp.Devices
{
    /// <summary>
    /// Splits a map file name of the form "Product_Version_Timestamp.map" at its underscores:
    /// the first part is the product name, the second the version, the rest the build timestamp.
    /// Missing parts stay empty.
    /// </summary>
    public class MapFileNameDisassembler
    {
        public MapFileNameDisassembler(string fileName)
        {
            string[] parts = Path.GetFileNameWithoutExtension(fileName).Split(new[] { '_' }, 3);
            ProductName = parts[0];
            Version = parts.Length > 1 ? parts[1] : string.Empty;
            Timestamp = parts.Length > 2 ? parts[2] : string.Empty;
        }

        public string ProductName { get; }
        public string Version { get; }
        public string Timestamp { get; }
    }
}
