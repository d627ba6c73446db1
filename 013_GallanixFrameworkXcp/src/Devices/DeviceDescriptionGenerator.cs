/*
 * Fills a device description loaded from an existing file with data from a linker map file, then
 * writes the result as XML next to the map file. Product name, version and build timestamp come
 * from the map file's name. Flash total size is recomputed from the flash areas. Each described
 * variable whose name appears in the parsed map gets its address and, when the map knows it, its
 * size.
 */
using Gallanix.Framework.Xcp.Common;
using Gallanix.Framework.Xcp.MapFileParser;
using Gallanix.Framework.Xcp.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Gallanix.Framework.Xcp.Devices
{
    public class DeviceDescriptionGenerator
    {
        public void Generate(string descriptionFilePath, string mapFilePath, IMapFileParser mapFileParser)
        {
            // A missing description file makes the whole call do nothing, and no XML is written.
            if (File.Exists(descriptionFilePath))
            {
                Loader loader = new Loader();

                Product deviceDescription = loader.Load(descriptionFilePath);
                deviceDescription.Flash.TotalSize = deviceDescription.Flash.FlashAreas.Sum(f => f.Size);


                MapFileNameDisassembler mapFileNameDisassembler =
                    new MapFileNameDisassembler(new FileInfo(mapFilePath).Name);

                deviceDescription.Name = mapFileNameDisassembler.ProductName;
                deviceDescription.Version = mapFileNameDisassembler.Version;
                deviceDescription.BuildTimestamp = mapFileNameDisassembler.Timestamp;

                List<XcpVariable> items = mapFileParser.Parse(mapFilePath);
                foreach (Variable variable in deviceDescription.Variables)
                {
                    TryUpdateVariable(variable, items);
                }

                Writer writer = new Writer();
                // The output path swaps ".map" for ".xml", e.g. build/app.map becomes
                // build/app.xml.
                writer.Write(deviceDescription, mapFilePath.Replace(".map", ".xml"));
            }
        }

        private void TryUpdateVariable(Variable variable, List<XcpVariable> items)
        {
            // The first exact name match wins; a variable with no match keeps its loaded address
            // and size.
            XcpVariable foundItem = items.FirstOrDefault(i => i.Name == variable.Name);
            if (foundItem != null)
            {
                variable.Address = foundItem.Address;
                // A size of 0 means the parser did not report one (the Mcc parsers always set 0),
                // so the loaded size is kept.
                if (foundItem.Size != 0)
                {
                    variable.Size = foundItem.Size;
                }
            }
        }
    }
}
