/*
 * Wraps one WorkflowStep for the step list and adds a display State that starts as Inactive and
 * notifies on every set.
 */
using Caliburn.Micro;
using Workflow;

namespace GALLANIX.DalleNix.ViewModel
{
    public class WorkflowStepViewModel : PropertyChangedBase
    {
        private WorkflowStep _step;
        private string _state = "Inactive";

        public WorkflowStepViewModel(WorkflowStep step)
        {
            _step = step;
        }

        public WorkflowStep WorkflowStep { get { return _step; } }

        public string Name
        {
            get { return _step.Name; }
        }

        public string Text
        {
            // Turns the two-character sequence backslash-n in the step text into a real line
            // break.
            get { return _step.Text.Replace("\\n", "\n"); }
        }

        public string Duration
        {
            // Zero seconds shows "-"; such steps wait for a key instead of a timer.
            get { return (_step.TimeInSeconds != 0) ? _step.TimeInSeconds.ToString() : "-"; }
        }

        public string State
        {
            get { return _state; }
            set
            {
                _state = value;
                NotifyOfPropertyChange(() => State);
            }
        }
    }
}
