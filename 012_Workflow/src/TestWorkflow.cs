/*
 * A workflow is an ordered list of WorkflowStep items read from XAML.
 */
using System.Collections.Generic;

namespace Workflow
{
    public class TestWorkflow : List<WorkflowStep> { }

}
