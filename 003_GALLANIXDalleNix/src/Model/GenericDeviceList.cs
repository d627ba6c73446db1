/*
 * Stores lists of named devices, each holding a list of signal names, as XAML files. Save
 * serializes through XamlWriter into an indented XML writer with no declaration. Load replays the
 * file node by node into an object writer. Before a node is passed on, Load rejects any object
 * that is not a device-list type, a string or a null extension, and any factory-method or
 * arguments directive.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Markup;
using System.Xml;

namespace GALLANIX.DalleNix.Model
{
    public class GenericDeviceConfiguration
    {
        public string Name { get; set; }
        public GenericSignalList GenericSignalList { get; set; }
    }

    public class GenericSignalList : List<string>
    {
    }

    public class GenericDeviceList : List<GenericDeviceConfiguration>
    {
        public static void Save(GenericDeviceList list)
        {
            
        }
        public static void Save(string fileName, GenericDeviceList definitions)
        {
            StreamWriter writer = new StreamWriter(fileName);
            var settings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "\t",
                NewLineOnAttributes = true,
                OmitXmlDeclaration = true
            };

            var xmlWriter = XmlWriter.Create(writer, settings);
            XamlWriter.Save(definitions, xmlWriter);
            writer.Close();
        }

        public static GenericDeviceList Load(string fileName)
        {
            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            using (var xamlReader = new System.Xaml.XamlXmlReader(stream, XamlReader.GetWpfSchemaContext()))
            using (var objectWriter = new System.Xaml.XamlObjectWriter(xamlReader.SchemaContext))
            {
                // Each node is checked before WriteNode, so a rejected node is never built into an
                // object.
                while (xamlReader.Read())
                {
                    if (xamlReader.NodeType == System.Xaml.XamlNodeType.StartObject &&
                        !IsDeviceListType(xamlReader.Type))
                    {
                        throw new InvalidDataException("Unexpected type in device list: " + xamlReader.Type);
                    }

                    if (xamlReader.NodeType == System.Xaml.XamlNodeType.StartMember &&
                        (xamlReader.Member == System.Xaml.XamlLanguage.FactoryMethod ||
                         xamlReader.Member == System.Xaml.XamlLanguage.Arguments))
                    {
                        throw new InvalidDataException("Unexpected directive in device list: " + xamlReader.Member);
                    }

                    objectWriter.WriteNode(xamlReader);
                }

                // If the root is another allowed type, such as a single
                // GenericDeviceConfiguration, this cast throws InvalidCastException.
                GenericDeviceList definitions = (GenericDeviceList) objectWriter.Result;
                return definitions;
            }
        }

        private static bool IsDeviceListType(System.Xaml.XamlType xamlType)
        {
            // A node with no type gives null and counts as not allowed, so Load throws.
            var type = xamlType?.UnderlyingType;
            return type == typeof(GenericDeviceList) ||
                   type == typeof(GenericDeviceConfiguration) ||
                   type == typeof(GenericSignalList) ||
                   type == typeof(string) ||
                   type == typeof(NullExtension);
        }
    }
}
