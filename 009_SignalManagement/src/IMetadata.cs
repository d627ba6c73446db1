/*
 * Named base for metadata items; single values and groups both implement it.
 */
namespace SignalManagement
{
    public interface IMetadata
    {
        string Name { get; set; }
    }

}
