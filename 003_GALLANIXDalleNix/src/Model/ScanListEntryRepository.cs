/*
 * Keeps in-memory caches of scan list entries and scan lists stored as XAML files in the Entries
 * and Lists subfolders of one directory. Each is keyed by its file name with ".xml" removed. The
 * constructor fills both caches, and each Save writes one file and then reloads both caches from
 * disk, so lookups see the new file at once. Before any file is parsed, TryUpgrade rewrites an
 * older assembly mapping inside it. Load and LoadScanList read only the caches, while the Entries
 * property lists the folder directly.
 */
using Gallanix.Measurement.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Markup;
using System.Xml;

using GALLANIX.DalleNix.Properties;
namespace GALLANIX.DalleNix.Model
{
    public class ScanListEntryRepository
    {

        #region Scan List Directories
                
        /// <summary>
        /// Root for both subfolders. Setting it later does not reload the caches; the next Save
        /// writes under the new directory and reloads from it.
        /// </summary>
        public DirectoryInfo ScanlistDirectory { get; set; } 
        
        #endregion

        #region Private Fields

        /// <summary>
        /// Parsed entries from the Entries folder, keyed by file name without ".xml".
        /// RefreshEntries rebuilds this wholesale.
        /// </summary>
        private readonly Dictionary<string, ScanListEntry2> _entries = new Dictionary<string, ScanListEntry2>();

        /// <summary>
        /// Parsed scan lists from the Lists folder, keyed the same way as the entries.
        /// </summary>
        private readonly Dictionary<string, ScanList2> _lists = new Dictionary<string, ScanList2>();

        #endregion

        #region Construction

        /// <summary>
        /// The directory must be non-null, because its FullName is read at once while loading.
        /// </summary>
        public ScanListEntryRepository(DirectoryInfo scanlistDirectory)
        {
            ScanlistDirectory = scanlistDirectory; 
            RefreshEntries();
        }


        private void RefreshEntries()
        {
            // Both caches are cleared first, so files deleted on disk since the last load drop
            // out.
            _entries.Clear();
            _lists.Clear();
            string configPath = ScanlistDirectory.FullName + "\\Entries";
            // Missing folders are created so that GetFiles below does not throw on a fresh
            // directory.
            if (!Directory.Exists(configPath))
            {
                Directory.CreateDirectory(configPath);
            }
            string scanListPath = ScanlistDirectory.FullName + "\\Lists";
            if (!Directory.Exists(scanListPath))
            {
                Directory.CreateDirectory(scanListPath);
            }
            // Every file in each folder is read, whatever its extension.
            var entries = Directory.GetFiles(configPath);
            var lists = Directory.GetFiles(scanListPath);

            foreach (string file in entries)
            {
                FileInfo info = new FileInfo(file);
                // Replace removes every ".xml" in the name, not only a trailing one. So "a" and
                // "a.xml" both map to key "a"; only the first file read for a key is kept.
                string key = info.Name.Replace(".xml", "");
                var loaded = LoadFile(info);
                if (loaded != null && !_entries.ContainsKey(key))
                {
                    _entries.Add(key, loaded);
                }
            }
            foreach (string file in lists)
            {
                FileInfo info = new FileInfo(file);
                string key = info.Name.Replace(".xml", "");
                var loaded = LoadListFile(info);
                if (loaded != null && !_lists.ContainsKey(key))
                {
                    _lists.Add(key, loaded);
                }
            }
        }
        
        #endregion

        #region Save Scan List Entry

        public void Save(ScanListEntry2 entry, string name)
        {
            string configPath = ScanlistDirectory.FullName + "\\Entries";
            if (!Directory.Exists(configPath))
            {
                Directory.CreateDirectory(configPath);
            }
            // The name is used as given, and an existing file of that name is overwritten; for
            // example, name "scan1" writes Entries\scan1.xml under the root.
            var file = new StreamWriter(configPath+"\\" + name + ".xml");
            var settings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "\t",
                NewLineOnAttributes = true,
                OmitXmlDeclaration = true
            };

            var writer = XmlWriter.Create(file, settings);

            XamlWriter.Save(entry, writer);
            file.Close();
            // Reloading instead of adding to the cache means a saved entry is cached only if its
            // file parses back.
            RefreshEntries();
        }

        public void Save(ScanList2 entry, string name)
        {
            string configPath = ScanlistDirectory.FullName + "\\Lists";
            if (!Directory.Exists(configPath))
            {
                Directory.CreateDirectory(configPath);
            }
            // Same steps as the entry overload, but under the Lists folder.
            var file = new StreamWriter(configPath + "\\" + name + ".xml");
            var settings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "\t",
                NewLineOnAttributes = true,
                OmitXmlDeclaration = true
            };

            var writer = XmlWriter.Create(file, settings);

            XamlWriter.Save(entry, writer);
            file.Close();
            RefreshEntries();
        } 

        #endregion

        #region Public Interface

        public bool EntryExists(string name)
        {
            // Checks the cache, so a file that failed to parse counts as absent even though
            // Entries lists it.
            return _entries.ContainsKey(name);
        }

        public List<string> Entries
        {
            get
            {
                string configPath = ScanlistDirectory.FullName + "\\Entries";
                if (!Directory.Exists(configPath))
                {
                    Directory.CreateDirectory(configPath);
                }
                // Reads the folder rather than the cache, so files that did not parse are included
                // too.
                return Directory.GetFiles(configPath).Select(f=>new FileInfo(f).Name.Replace(".xml", "")).ToList();
            }
        }

        #region ScanLists

        public List<string> ScanLists
        {
            get
            {
                // Keys of the cached lists only, in dictionary order.
                return _lists.Keys.ToList();
            }
        }

        public string FindName(ScanListEntry2 entry)
        {
            string name = "";
            // Uses ScanListEntry2's two-argument Equals, and the first cached match in dictionary
            // order wins. With no match, FirstOrDefault gives a default pair whose Key is null, so
            // an empty string is returned.
            var item = _entries.FirstOrDefault(e=>e.Value.Equals(entry,true));
            if (!String.IsNullOrEmpty(item.Key))
            {
                name =item.Key;
            }
            return name;
        } 
        #endregion

        #region Load Properties
        private ScanListEntry2 LoadFile(FileInfo fileInfo)
        {
            // The file may be rewritten on disk before it is opened for reading.
            TryUpgrade(fileInfo.FullName); 
            using (var stream = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read))
            {
                // A file that is not valid XAML gives null and is left out of the cache.
                try
                {
                    // Only XamlParseException is caught. Any other failure, such as a root of
                    // another type failing the cast, propagates out of RefreshEntries and so out
                    // of the constructor or Save.
                    return (ScanListEntry2)XamlReader.Load(stream);
                }
                catch (XamlParseException)
                {
                    return null;
                }
            }
        }

        private ScanList2 LoadListFile(FileInfo fileInfo)
        {
            TryUpgrade(fileInfo.FullName);
            using (var stream = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read))
            {
                // A file that is not valid XAML gives null and is left out of the cache.
                try
                {
                    return (ScanList2)XamlReader.Load(stream);
                }
                catch (XamlParseException)
                {
                    return null;
                }
            }
        }

        public ScanListEntry2 Load(string name)
        {
            // Indexes the cache directly, so an unknown name throws KeyNotFoundException;
            // EntryExists tells whether a name is cached.
            return _entries[name];
        }

        public ScanList2 LoadScanList(string name)
        {
            // Throws KeyNotFoundException for a name not in the cache; ScanLists gives the valid
            // names.
            return _lists[name];
        } 
        #endregion

        internal string FindName(ScanList2 scanList)
        {
            string name = "";
            // Unlike the entry overload, this uses single-argument Equals, and it returns an empty
            // string when nothing matches.
            var item = _lists.FirstOrDefault(e => e.Value.Equals(scanList));
            if (!String.IsNullOrEmpty(item.Key))
            {
                name = item.Key;
            }
            return name;
        }

        /// <summary>
        /// Rewrites the file in place so that files mapping the model types to the DalleNix
        /// assembly load from Gallanix.Measurement.Model. The file is written back even when nothing
        /// was replaced.
        /// </summary>
        private static void TryUpgrade(string fileName)
        {
            string text = File.ReadAllText(fileName);
            // Every occurrence of the old mapping is replaced, so an already upgraded file comes
            // out unchanged and is not written.
            string upgraded = text.Replace("clr-namespace:GALLANIX.DalleNix.Model;assembly=GALLANIX.DalleNix", "clr-namespace:Gallanix.Measurement.Model;assembly=Gallanix.Measurement.Model");
            // Rewritten only when the old mapping was found, so a read-only file still loads.
            if (upgraded != text)
            {
                File.WriteAllText(fileName, upgraded);
            }
        }
        #endregion
    }
}
