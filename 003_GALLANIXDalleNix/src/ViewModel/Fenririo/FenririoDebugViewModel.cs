using Caliburn.Micro;
using GALLANIX.DalleNix.Model.Fenririo;

namespace GALLANIX.DalleNix.ViewModel.Fenririo
{
    /// <summary>
    /// A Fenririo debug sensor's tile; its signals reach measurements through the signal manager.
    /// </summary>
    public class FenririoDebugViewModel : Screen
    {
        private readonly FenririoDebugSensor _sensor;

        public FenririoDebugViewModel(FenririoDebugSensor sensor)
        {
            _sensor = sensor;
            DisplayName = sensor.Name;
        }

        public string Name => _sensor.Name;

        public string Connection => _sensor.Connection;

        public void DeInit()
        {
            _sensor.Disconnect();
        }
    }
}
