/*
 * Pairs a signal name with an integer default value.
 */
namespace Workflow
{
    public class Getter
    {
        public string SignalName { get; set; }
        public int DefaultValue { get; set; }
    }
}
