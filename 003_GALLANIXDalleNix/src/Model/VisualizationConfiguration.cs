/*
 * Settings for a two-sensor visualization, saved to and loaded from a XAML file. Save serializes
 * through XamlWriter into a string, writes it to the file and also prints it to the console. Load
 * parses the file and casts the root back.
 */
using System.IO;
using System.Xml;
using System.Windows.Markup;

namespace GALLANIX.DalleNix.Model
{
    public class VisualizationConfiguration
    {
        public string Name { get; set; }

        #region Visualization Enables

        public bool Sensor1Enabled { get; set; }
        public bool Sensor2Enabled { get; set; }

        #endregion
        public string ImagePath { get; set; }
        #region Visualization Configuration

        /// <summary>The ports the shell connects the enabled sensors on.</summary>
        public string Sensor1ComPort { get; set; }
        public string Sensor2ComPort { get; set; }

        public EvaluationParameters Sensor1Parameters { get; set; }
        public VisualizationParameters Sensor1Visualization { get; set; }


        public EvaluationParameters Sensor2Parameters { get; set; }
        public VisualizationParameters Sensor2Visualization { get; set; }
        #endregion


        public static void Save(string fileName, VisualizationConfiguration configuration)
        {
            var xaml = new StringWriter();
            var settings = new XmlWriterSettings {Indent = true, IndentChars="\t", NewLineOnAttributes = true,OmitXmlDeclaration = true};

            var writer = XmlWriter.Create(xaml, settings);

            XamlWriter.Save(configuration, writer);
            // Flushes buffered output into the StringWriter before its text is read; without it
            // the file could be cut short.
            writer.Flush();
            // WriteAllText replaces any existing file.
            File.WriteAllText(fileName, xaml.ToString());
            System.Console.WriteLine(xaml.ToString());
        }

        public static VisualizationConfiguration Load(string fileName)
        {
            // The file's root must deserialize to a VisualizationConfiguration, or the cast throws
            // InvalidCastException.
            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                return (VisualizationConfiguration)XamlReader.Load(stream);
        }
    }
}
