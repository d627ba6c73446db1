using System.IO;
using System.Xml.Serialization;

namespace Gallanix.Framework.Xcp.Devices
{
    /// <summary>
    /// Reads a device description from its XML file.
    /// </summary>
    public class Loader
    {
        public Product Load(string fileName)
        {
            using (var stream = File.OpenRead(fileName))
            {
                return (Product)new XmlSerializer(typeof(Product)).Deserialize(stream);
            }
        }
    }
}
