using System.Collections.Generic;
using System.Linq;
using System.Windows.Markup;
using System.Xml;

namespace SignalManagement
{
    /// <summary>
    /// Simple collection of ValueObservers to make it easier to save and load via Xaml
    /// </summary>
    public class ValueObservers : List<ValueObserver>
    {
        /// <summary>
        /// Save the observers to file
        /// </summary>
        /// <param name="fileName">The filename</param>
        /// <param name="definitions">The observers</param>
        public static void Save(string fileName, ValueObservers definitions)
        {
            var rootWriter = new System.IO.StreamWriter(fileName);
            // The file has no XML declaration, is indented with tabs and puts each attribute on
            // its own line.
            var xmlwriter = XmlWriter.Create(rootWriter, new XmlWriterSettings() { Indent = true, IndentChars = "\t", NewLineOnAttributes = true, OmitXmlDeclaration = true });
            // XamlWriter writes public read/write properties, which is why ValueObserver is a
            // plain property bag.
            XamlWriter.Save(definitions, xmlwriter);
            rootWriter.Close();
        }

        /// <summary>
        /// Load the observers from file
        /// </summary>
        /// <param name="fileName">The file to load</param>
        /// <returns>The list of value observers</returns>
        public static ValueObservers Load(string fileName)
        {
            using (var stream = new System.IO.FileStream(fileName, System.IO.FileMode.Open))
            {
                // FileMode.Open throws if the file is missing. The cast throws
                // InvalidCastException if the root element is not a ValueObservers.
                return (ValueObservers)XamlReader.Load(stream);
            }
        }
    }

    /// <summary>
    /// Definition of a simple smaller/greater limit observer
    /// </summary>
    public class ValueObserver
    {
        public string SignalName { get; set; }
        public Condition Condition { get; set; }
        public double Value { get; set; }
    }
}
