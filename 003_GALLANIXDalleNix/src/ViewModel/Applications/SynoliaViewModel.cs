/*
 * Lets a view edit one sensor's Synolia user configuration and send the configuration, the
 * calibration or the defaults through the sensor's application. The ?. calls do nothing when
 * Application is null at call time.
 */
using GALLANIX.DalleNix.Model;
using GALLANIX.DalleNix.Model.Applications.Synolia;
using Caliburn.Micro;

namespace GALLANIX.DalleNix.ViewModel.Applications
{
    public class SynoliaViewModel : Screen
    {
        private TrinitySensor _sensor;

        public SynoliaConfiguration Configuration { get; }

        public SynoliaViewModel(TrinitySensor sensor)
        {
            _sensor = sensor;
            // The `as` cast gives null if the user configuration is not a SynoliaConfiguration.
            Configuration = _sensor.Application.UserConfiguration as SynoliaConfiguration;
        }

        public void DownloadUserConfiguration()
        {
            _sensor.Application?.DownloadUserConfiguration();
        }

        public void DownloadCalibration()
        {
            _sensor.Application?.DownloadCalibration();
        }

        public void DownloadDefaultConfiguration()
        {
            _sensor.Application?.DownloadDefaultConfiguration();
            // The application writes the defaults first; then Configuration is announced so bound
            // fields re-read the same instance.
            NotifyOfPropertyChange("Configuration");
        }
    }
}
