/*
 * Holds the remote monitor settings and stores them as indented XAML; Load reads such a file back
 * into a new instance.
 */
using System.Collections.Specialized;
using System.IO;
using System.Windows.Markup;
using System.Xml;

namespace RemoteMonitoring
{
    public class RemoteMonitorConfiguration
    {
        public bool Autostart { get; set; }
        public string Server { get; set; }
        public string Channel { get; set; }
        public int Interval { get; set; }

        public static void Save(string fileName, RemoteMonitorConfiguration configuration)
        {
            // Any existing file is overwritten, and closing the StreamWriter puts the written XAML
            // on disk.
            var writer = new StreamWriter(fileName);
            var xmlWriter = XmlWriter.Create(writer, new XmlWriterSettings()
                {
                    Indent = true,
                    IndentChars = "\t",
                    NewLineOnAttributes = true,
                    OmitXmlDeclaration = true
                });
            XamlWriter.Save(configuration, xmlWriter);
            writer.Close();
        }

        public static RemoteMonitorConfiguration Load(string fileName)
        {
            // Throws if the file is missing, and the cast throws if the root element is a
            // different type.
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                var rc = (RemoteMonitorConfiguration)XamlReader.Load(fs);
                return rc;
            }
        }

        /// <summary>
        /// Starts as an empty collection rather than null.
        /// </summary>
        public StringCollection SignalNames { get; set; } = new StringCollection();
    }
}
