using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using GALLANIX.DalleNix.Model.Fenririo;
using GALLANIX.DalleNix.ViewModel.Devices;

namespace GALLANIX.DalleNix.ViewModel.Fenririo
{
    /// <summary>
    /// A Fenririo sensor's tile: starts and stops its DAQ and shows its live values, refreshed on
    /// each packet the sensor receives. The command server finds it by its display name, the
    /// sensor's name.
    /// </summary>
    public class FenririoViewModel : Screen, IServerViewModel
    {
        private readonly FenririoSensor _sensor;
        private readonly SensorTriggerAdapter _adapter;
        private bool _running;

        public FenririoViewModel(string comPort)
            : this(new FenririoSensor(comPort))
        {
        }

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

        public bool CanStartMeasurement => !_running;

        public bool CanStopMeasurement => _running;

        public void StartMeasurement()
        {
            _running = true;
            _sensor.Start();
            if (LiveValuesViewModel == null)
            {
                LiveValuesViewModel = new FenririoLiveValuesViewModel(_sensor);
                LiveValuesViewModel.CreateSignals();
                NotifyOfPropertyChange(() => LiveValuesViewModel);
            }
            NotifyOfPropertyChange(() => CanStartMeasurement);
            NotifyOfPropertyChange(() => CanStopMeasurement);
        }

        public void StopMeasurement()
        {
            _running = false;
            _sensor.Stop();
            NotifyOfPropertyChange(() => CanStartMeasurement);
            NotifyOfPropertyChange(() => CanStopMeasurement);
        }

        /// <summary>
        /// Reads the configuration from the sensor and gives each of its values by name.
        /// </summary>
        public Dictionary<string, string> ReadConfiguration()
        {
            _sensor.ReadConfiguration();
            return _sensor.Configuration.GetType().GetProperties()
                .ToDictionary(p => p.Name, p => p.GetValue(_sensor.Configuration)?.ToString());
        }

        public void DeInit()
        {
            _sensor.Disconnect();
        }
    }
}
