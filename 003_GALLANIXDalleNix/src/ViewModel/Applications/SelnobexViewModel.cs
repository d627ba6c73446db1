/*
 * Gives a view the Selnobex user configuration of one sensor and forwards download requests to its
 * application. The configuration is fetched once with an as cast and is null if the application
 * holds another type.
 */
using GALLANIX.DalleNix.Model;
using GALLANIX.DalleNix.Model.Applications.Selnobex;
using Caliburn.Micro;

namespace GALLANIX.DalleNix.ViewModel.Applications
{
    public class SelnobexViewModel : Screen
    {
        private TrinitySensor _sensor;

        public SelnobexConfiguration Configuration { get; }

        public SelnobexViewModel(TrinitySensor sensor)
        {
            _sensor = sensor;
            Configuration = _sensor.Application.UserConfiguration as SelnobexConfiguration;
        }

        public void DownloadUserConfiguration()
        {
            _sensor.Application?.DownloadUserConfiguration();
        }

        public void DownloadDefaultConfiguration()
        {
            _sensor.Application?.DownloadDefaultConfiguration();
            // Notifies Configuration so bindings refresh after the defaults are written.
            NotifyOfPropertyChange("Configuration");
        }
    }
}
