/*
 * Named metadata node whose entries may themselves be groups, allowing nesting.
 */
namespace SignalManagement
{
    public class MetadataGroup : IMetadata
    {
        public string Name
        {
            get;
            set;
        }

        public MetadataList Metadatas { get; set; } = new MetadataList();
    }
}
