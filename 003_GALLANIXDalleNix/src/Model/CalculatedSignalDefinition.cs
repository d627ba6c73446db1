/*
 * Saves a list of calculated-signal definitions as indented XAML and loads it back. Load first
 * reads the whole file and walks its XAML node stream. That pass rejects any object whose type is
 * not in DefinitionTypes and any directive not in DefinitionDirectives, before XamlReader.Load
 * builds the objects from the same text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Markup;
using System.Xml;

namespace GALLANIX.DalleNix.Model
{
    public class CalculatedSignalDefinitions : List<CalculatedSignalDefinition>
    {
        public static void Save(string fileName, CalculatedSignalDefinitions definitions)
        {
            var fs = new StreamWriter(fileName);
            var settings = new XmlWriterSettings()
            {
                Indent = true,
                IndentChars = "\t",
                NewLineOnAttributes = true,
                OmitXmlDeclaration = true
            };
            // XamlWriter.Save writes through this XmlWriter with tab indentation, one attribute
            // per line and no XML declaration.
            var writer = XmlWriter.Create(fs, settings);
            XamlWriter.Save(definitions, writer);
            fs.Close();
        }

        private static readonly Type[] DefinitionTypes =
        {
            typeof(CalculatedSignalDefinitions),
            typeof(CalculatedSignalDefinition),
            typeof(string),
            typeof(int),
            typeof(NullExtension)
        };

        private static readonly System.Xaml.XamlMember[] DefinitionDirectives =
        {
            System.Xaml.XamlLanguage.Items,
            System.Xaml.XamlLanguage.Initialization,
            System.Xaml.XamlLanguage.Space
        };

        public static CalculatedSignalDefinitions Load(string fileName)
        {
            var text = File.ReadAllText(fileName);
            EnsureDefinitionContent(text);
            // The text already read and checked is parsed again, so the validated content and the
            // loaded content are identical.
            using (var reader = XmlReader.Create(new StringReader(text)))
            {
                return (CalculatedSignalDefinitions)XamlReader.Load(reader);
            }
        }

        private static void EnsureDefinitionContent(string text)
        {
            // A type that cannot be resolved has a null UnderlyingType and is rejected like any
            // unlisted type. Ordinary property members are not checked, only directives such as
            // x:Key, which fail unless they are Items, Initialization or Space.
            using (var reader = new System.Xaml.XamlXmlReader(new StringReader(text), new System.Xaml.XamlSchemaContext()))
            {
                while (reader.Read())
                {
                    if (reader.NodeType == System.Xaml.XamlNodeType.StartObject &&
                        (reader.Type.UnderlyingType == null || Array.IndexOf(DefinitionTypes, reader.Type.UnderlyingType) < 0))
                    {
                        throw new XmlException($"Unexpected type '{reader.Type.Name}' in signal definitions.");
                    }
                    if (reader.NodeType == System.Xaml.XamlNodeType.StartMember &&
                        reader.Member.IsDirective && Array.IndexOf(DefinitionDirectives, reader.Member) < 0)
                    {
                        throw new XmlException($"Unexpected directive '{reader.Member.Name}' in signal definitions.");
                    }
                }
            }
        }
    }

    public class CalculatedSignalDefinition
    {
        public string SignalSource { get; set; }
        public string Name { get; set; }
        public string Expression { get; set; }
        public int UpdateRate { get; set; }
    }
}
