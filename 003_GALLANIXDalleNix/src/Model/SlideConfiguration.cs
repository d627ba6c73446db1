/*
 * Holds slide settings (port, positions, currents, velocities, direction) and loads them from a
 * XAML file. Load walks the XAML node stream itself and passes each node to an object writer only
 * after checking it. As a result, the file may contain only a SlideConfiguration object with
 * string, int or bool values set through its own properties. Anything else stops loading with
 * InvalidDataException.
 */
using System;
using System.IO;
using System.Windows.Markup;
using System.Xaml;

namespace GALLANIX.DalleNix.Model
{
    public class SlideConfiguration
    {
        public string Title { get; set; }
        public string ComPort { get; set; }
        public int StartPosition { get; set; }
        public int EndPosition { get; set; }
        public int RunCurrent { get; set; }
        public int HoldCurrent { get; set; }
        public int Velocity { get; set; }
        public int Acceleration { get; set; }
        public int MaximumVelocity { get; set; }
        public int CalibrationVelocity { get; set; }
        public int CalibrationRunCurrent { get; set; }
        public bool IsDirectionLeftPositive { get; set; }
        public int DistancePerRotationInMm { get; set; }

        public static SlideConfiguration Load(string fileName)
        {
            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            using (var reader = new XamlXmlReader(stream, System.Windows.Markup.XamlReader.GetWpfSchemaContext()))
            using (var writer = new XamlObjectWriter(reader.SchemaContext))
            {
                // The checks run on each node before WriteNode, so a rejected node is never
                // written. The partly built object is dropped when the exception leaves the using
                // blocks.
                while (reader.Read())
                {
                    if (reader.NodeType == XamlNodeType.StartObject && !IsPermittedType(reader.Type))
                    {
                        throw new InvalidDataException("Unsupported type in slide configuration: " + reader.Type);
                    }
                    if (reader.NodeType == XamlNodeType.StartMember && !IsPermittedMember(reader.Member))
                    {
                        throw new InvalidDataException("Unsupported member in slide configuration: " + reader.Member);
                    }
                    writer.WriteNode(reader);
                }
                // The cast fails if the root object is one of the other permitted types rather
                // than a SlideConfiguration.
                return (SlideConfiguration)writer.Result;
            }
        }

        private static bool IsPermittedType(XamlType type)
        {
            // A null XamlType, or one without a CLR type, is rejected, since null matches none of
            // the four allowed types.
            var underlying = type == null ? null : type.UnderlyingType;
            return underlying == typeof(SlideConfiguration) || underlying == typeof(string)
                || underlying == typeof(int) || underlying == typeof(bool);
        }

        private static bool IsPermittedMember(XamlMember member)
        {
            // x:Initialization and xml:space are the only directives let through. The first
            // carries the text content of an object, such as an int's value, and the second
            // controls whitespace handling.
            if (member == XamlLanguage.Initialization || member == XamlLanguage.Space)
            {
                return true;
            }
            // Every other member must be an ordinary property declared on SlideConfiguration
            // itself, not a directive, attached member or event. Members declared on any other
            // type are refused.
            return !member.IsDirective && !member.IsAttachable && !member.IsEvent
                && member.DeclaringType != null
                && member.DeclaringType.UnderlyingType == typeof(SlideConfiguration);
        }
    }
}
