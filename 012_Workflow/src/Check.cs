/*
 * Pairs a signal name with a comparison condition and threshold value.
 */
namespace Workflow
{
    public class Check
    {
        public string SignalName { get; set; }
        public Condition Condition { get; set; }
        public int Value { get; set; }
    }
}
