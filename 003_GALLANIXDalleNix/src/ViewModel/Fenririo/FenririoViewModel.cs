using Caliburn.Micro;
using GALLANIX.DalleNix.Model.Fenririo;

namespace GALLANIX.DalleNix.ViewModel.Fenririo
{
    /// <summary>
    /// A Fenririo sensor's tile: starts and stops its DAQ and shows its live values, refreshed on
    /// each packet the sensor receives.
    /// </summary>
    public class FenririoViewModel : Screen
    {
        private readonly FenririoSensor _sensor;
        private readonly SensorTriggerAdapter _adapter;
        private bool _running;

        public FenririoViewModel(FenririoSensor sensor)
        {
            _sensor = sensor;
            DisplayName = sensor.Name;
            _adapter = new SensorTriggerAdapter();
            _adapter.TriggerAction = () => Execute.OnUIThreadAsync(async () => LiveValuesViewModel?.Update());
            sensor.Subscribe(_adapter);
        }

        public string Name => _sensor.Name;

        public string Connection => _sensor.Connection;

        public FenririoLiveValuesViewModel LiveValuesViewModel { get; private set; }

        public bool CanStart => !_running;

        public bool CanStop => _running;

        public void Start()
        {
            _running = true;
            _sensor.Start();
            if (LiveValuesViewModel == null)
            {
                LiveValuesViewModel = new FenririoLiveValuesViewModel(_sensor);
                LiveValuesViewModel.CreateSignals();
                NotifyOfPropertyChange(() => LiveValuesViewModel);
            }
            NotifyOfPropertyChange(() => CanStart);
            NotifyOfPropertyChange(() => CanStop);
        }

        public void Stop()
        {
            _running = false;
            _sensor.Stop();
            NotifyOfPropertyChange(() => CanStart);
            NotifyOfPropertyChange(() => CanStop);
        }

        public void DeInit()
        {
            _sensor.Disconnect();
        }
    }
}
