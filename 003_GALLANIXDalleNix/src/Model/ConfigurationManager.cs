/*
 * Keeps the objects that are stored as XAML files in one configuration directory, and saves
 * objects back to disk in that format. LoadConfigurations reads every eligible file in the
 * directory into an in-memory list, and GetConfigurations<T> filters that list by type, so it
 * returns nothing until LoadConfigurations has run. LoadConfiguration and the two save methods
 * work on single files and leave the list unchanged. The directory comes from the constructor and
 * falls back to "Configuration" when it is null.
 */
namespace GALLANIX.DalleNix.Model
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Windows.Markup;
    using System.Xml;
    using Caliburn.Micro;

    /// <summary>
    /// Class ConfigurationManager.
    /// </summary>
    public class ConfigurationManager
    {
        private DirectoryInfo _configurationDirectory;

        /// <summary>
        /// Gets the configuration directory.
        /// </summary>
        /// <value>The configuration directory.</value>
        public DirectoryInfo ConfigurationDirectory
        {
            get
            {
                // A null directory passed to the constructor becomes "Configuration", resolved
                // against the process working directory on first access.
                if (_configurationDirectory == null)
                {
                    _configurationDirectory = new DirectoryInfo("Configuration");
                }
                return _configurationDirectory;
            }
        }

        /// <summary>
        /// The list is filled only by LoadConfigurations and is never cleared, so a second load
        /// appends every file again.
        /// </summary>
        private readonly List<object> _configurations = new List<object>();

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationManager"/> class.
        /// </summary>
        /// <param name="directory">The directory.</param>
        public ConfigurationManager(DirectoryInfo directory)
        {
            this._configurationDirectory = directory;
        }

        /// <summary>
        /// Loads the configuration from hard-disc.
        /// </summary>
        public void LoadConfigurations()
        {
            // Creating a missing directory means a first run yields an empty list instead of
            // throwing from GetFiles.
            if (!this.ConfigurationDirectory.Exists)
            {
                this.ConfigurationDirectory.Create();
            }

            foreach (var file in this.ConfigurationDirectory.GetFiles())
            {
                // Files whose name starts with an underscore are skipped, so a file is excluded by
                // renaming it with that prefix.
                if (!file.Name.StartsWith("_"))
                {
                    var configuration = LoadFile(file);
                    // A file that cannot be opened or parsed comes back as null and is left out
                    // without any error.
                    if (configuration != null)
                    {
                        _configurations.Add(configuration);
                    }
                }
            }
        }

        /// <summary>
        /// Loads the configuration.
        /// </summary>
        /// <param name="fullName">The full name.</param>
        /// <returns>BaseConfiguration.</returns>
        public object LoadConfiguration(string fullName)
        {
            return LoadFile(new FileInfo(fullName));
        }

        private object LoadFile(FileInfo file)
        {
            try
            {
                // FileShare.ReadWrite lets a file be read while another writer still holds it
                // open.
                using (var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    return XamlReader.Load(stream);
                }
            }
            catch (Exception)
            {
                // aussortieren
            }

            // Every failure ends up here: a missing file, a locked file, or XAML that does not
            // parse.
            return null;
        }

        /// <summary>
        /// Gets the configurations.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns>System.Collections.Generic.IEnumerable&lt;``0&gt;.</returns>
        public IEnumerable<T> GetConfigurations<T>()
        {
            // OfType is evaluated lazily over the live list, so loads made before enumeration
            // appear in the result.
            return _configurations.OfType<T>();
        }

        /// <summary>
        /// Saves the measurement configuration.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        public void SaveConfiguration(string fileName, object configuration)
        {
            // The path is joined with a backslash under the configuration directory, and an
            // existing file with that name is overwritten.
            using var wr = new StreamWriter(this.ConfigurationDirectory.FullName + "\\" + fileName);

            XmlWriter xmlWriter = System.Xml.XmlWriter.Create(wr, new XmlWriterSettings
                                                                  {
                                                                      Indent = true,
                                                                      IndentChars = "\t",
                                                                      NewLineOnAttributes = true,
                                                                      OmitXmlDeclaration = true,
                                                                  });
            XamlWriter.Save(configuration, xmlWriter);
        }

        /// <summary>
        /// Writes the same tab-indented XML without a declaration, but to a caller-given full path
        /// instead of a name inside the configuration directory.
        /// </summary>
        public void SaveConfiguration2(string fullName, object configuration)
        {
            using var wr = new StreamWriter(fullName);

            XmlWriter xmlWriter = System.Xml.XmlWriter.Create(wr, new XmlWriterSettings
                                                                  {
                                                                      Indent = true,
                                                                      IndentChars = "\t",
                                                                      NewLineOnAttributes = true,
                                                                      OmitXmlDeclaration = true,
                                                                  });
            XamlWriter.Save(configuration, xmlWriter);
        }
    }
}
