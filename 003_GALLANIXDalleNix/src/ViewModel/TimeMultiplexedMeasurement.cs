/*
 * Wraps one activatable signal source for time-multiplexed runs. It holds whether the source takes
 * part (Use), how long it measures and whether it is currently active. Activate and Deactivate set
 * the Active flag before calling the source.
 */
using Caliburn.Micro;
using SignalManagement;
using System.Windows.Threading;

namespace GALLANIX.DalleNix.ViewModel
{
    public class TimeMultiplexedMeasurement : PropertyChangedBase
    {
        private readonly IActivatable _activatable;

        /// <summary>
        /// Measurement duration in seconds; the scheduler multiplies it by 1000 for its sleep.
        /// </summary>
        public int MeasureTime { get; set; } = 10;

        public TimeMultiplexedMeasurement(IActivatable activatable)
        {
            _activatable = activatable;
        }

        public bool Use { get; set; }

        public string DeviceName
        {
            get
            {
                // Sources that are not also signal sources show "-". The scheduler compares these
                // names, so all such sources share one name.
                if (!(_activatable is ISignalSource signalSource)) return "-";

                return signalSource.Name;
            }
        }

        public void Activate()
        {
            Active = true;
            _activatable.Activate();
        }

        public void Deactivate()
        {
            Active = false;
            _activatable.Deactivate();
        }

        private bool _active;
        public bool Active
        {
            get => _active;
            set
            {
                // Raises Active only on a real change, so repeated Activate calls raise nothing.
                if (value == _active) return;
                _active = value;
                NotifyOfPropertyChange("Active");
            }
        }
    }
}
