/*
 * Holds one step of a pipetting test: a command type with an integer parameter, plus an Active
 * flag that raises change notification whenever set.
 */
using Caliburn.Micro;

namespace GALLANIX.DalleNix.ViewModel.Testbenches
{
    public class PipettingTestStep : PropertyChangedBase
    {
        private bool _active;
        public bool Active
        {
            get
            {
                return _active;
            }

            set
            {
                _active = value;
                NotifyOfPropertyChange(nameof(Active));
            }
        }

        public CommandType CommandType { get; set; }

        public int Parameter { get; set; }

    }
}
