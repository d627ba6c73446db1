/*
 * Ordered list of metadata entries that can mix single values and groups.
 */
using System.Collections.Generic;

namespace SignalManagement
{
    public class MetadataList : List<IMetadata>
    {
        public MetadataList()
        {
        }
    }
}
