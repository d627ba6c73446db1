using System.IO;
using System.Xml.Serialization;

namespace Gallanix.Framework.Xcp.Devices
{
    /// <summary>
    /// Writes a device description to an XML file, in the form Loader reads.
    /// </summary>
    public class Writer
    {
        public void Write(Product product, string fileName)
        {
            using (var stream = File.Create(fileName))
            {
                new XmlSerializer(typeof(Product)).Serialize(stream, product);
            }
        }
    }
}
