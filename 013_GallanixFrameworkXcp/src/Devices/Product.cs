using System.Collections.Generic;

namespace Gallanix.Framework.Xcp.Devices
{
    /// <summary>
    /// A device description: the product's name, version and build time, its flash and the
    /// variables an XCP master reads and writes.
    /// </summary>
    public class Product
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string BuildTimestamp { get; set; }
        public Flash Flash { get; set; } = new Flash();
        public List<Variable> Variables { get; set; } = new List<Variable>();
    }

    public class Flash
    {
        public int TotalSize { get; set; }
        public List<FlashArea> FlashAreas { get; set; } = new List<FlashArea>();
    }

    public class FlashArea
    {
        public int Size { get; set; }
    }

    public class Variable
    {
        public string Name { get; set; }
        public uint Address { get; set; }
        public int Size { get; set; }
    }
}
