/*
 * Defines a parameter entry and its list, and reads and writes the list as XAML. Load casts the
 * XamlReader result, so a file whose root is not a ParameterList throws InvalidCastException. Save
 * writes indented XAML with each attribute on its own line.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Markup;
using System.Xml;

namespace DBus
{
    public class Parameter
    {
        public string ParamName { get; set; }
        public string ValueDoa { get; set; }
        public string ValueWriteDez { get; set; }
        public string ValueWriteHex { get; set; }
        public string Comment { get; set; }
        public string Id { get; set; }
        public string MessageData { get; set; }
    }

    /// <summary>
    /// A named subclass gives XAML a concrete root type to read and write.
    /// </summary>
    public class ParameterList : List<Parameter>
    {
    }

    public static class MessageLoader
    {
        public static ParameterList Load(string filename)
        {
            using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                return (ParameterList) XamlReader.Load(fs);
            }
        }

        public static void Save(string filename, ParameterList charge)
        {
            var settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.NewLineOnAttributes = true;

            using (XmlWriter sw = XmlWriter.Create(filename, settings))
            {
                XamlWriter.Save(charge, sw);
            }
        }
    }
}
