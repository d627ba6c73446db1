/*
 * Reads and writes a ParameterList as a XAML file. Load opens the file read-only and casts the
 * parsed root, which throws if the root is not a ParameterList; Save writes indented XML with one
 * attribute per line.
 */
using System.IO;
using System.Windows.Markup;
using System.Xml;

namespace GALLANIX.DalleNix.Model
{
    public static class MessageLoader
    {
        public static ParameterList Load(string filename)
        {
            using (FileStream stream = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                return (ParameterList)XamlReader.Load(stream);
            }
        }

        public static void Save(string filename, ParameterList charge)
        {
            using (XmlWriter writer = XmlWriter.Create(filename, new XmlWriterSettings{ Indent = true, NewLineOnAttributes = true }))
            {
                XamlWriter.Save(charge, writer);
            }
        }
    }
}
