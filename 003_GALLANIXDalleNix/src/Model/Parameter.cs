/*
 * Holds one parameter definition; HandleBytes matches ParamName, parses Id as hex and reads
 * MessageData as space-separated hex bytes.
 */
namespace GALLANIX.DalleNix.Model
{
    public class Parameter
    {
        public string ParamName { get; set; }
        public string ValueDoa { get; set; }
        public string ValueWriteDez { get; set; }
        public string ValueWriteHex { get; set; }
        public string Comment { get; set; }
        public string Id { get; set; }
        public string MessageData { get; set; }
    }
}
