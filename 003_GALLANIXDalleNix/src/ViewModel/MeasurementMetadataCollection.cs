/*
 * Holds name/value pairs of measurement metadata and loads a whole list of them from a XAML file
 * whose root element must be this collection type.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Markup;
using System.Xml.Serialization;

namespace GALLANIX.DalleNix.ViewModel
{
    public class MeasurementMetadata
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class MeasurementMetadataCollection : List<MeasurementMetadata>
    {
        public static MeasurementMetadataCollection Load(string fileName)
        {
            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                // A missing file throws from the FileStream constructor; a root element of another
                // type throws InvalidCastException at this cast.
                return (MeasurementMetadataCollection)XamlReader.Load(stream);
            }
        }
    }
}
