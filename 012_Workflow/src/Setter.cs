/*
 * Pairs a signal name with an integer value.
 */
namespace Workflow
{
    public class Setter
    {
        public string SignalName { get; set; }
        public int Value { get; set; }
    }
}
