/*
 * A workflow step holds a name, text, a seconds count, and its own setter, getter and check lists.
 */
namespace Workflow
{
    public class WorkflowStep
    {
        public string Name { get; set; }
        public string Text { get; set; }
        public int TimeInSeconds { get; set; }
        public Setters Setters { get; set; }
        public Getters Getters { get; set; }
        public Checks Checks { get; set; }
    }
}
