/*
 * Wraps a RenveniaSensor as a screen that shows only its port name. DeInit forwards to the
 * sensor's Disconnect, which ends the XCP session the sensor opened.
 */
using Caliburn.Micro;
using GALLANIX.DalleNix.Model.Renvenia;

namespace GALLANIX.DalleNix.ViewModel.Renvenia
{
    /// <summary>
    /// A Renvenia sensor's tile.
    /// </summary>
    public class RenveniaViewModel : Screen
    {
        private readonly RenveniaSensor _sensor;

        public RenveniaViewModel(RenveniaSensor sensor)
        {
            _sensor = sensor;
        }

        public string Connection => _sensor.Connection;

        public void DeInit()
        {
            _sensor.Disconnect();
        }
    }
}
