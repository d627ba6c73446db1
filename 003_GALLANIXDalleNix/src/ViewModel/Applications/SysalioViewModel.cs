using GALLANIX.DalleNix.Model;
using GALLANIX.DalleNix.Model.Applications.Sysalio;
using Caliburn.Micro;

namespace GALLANIX.DalleNix.ViewModel.Applications
{
    /// <summary>
    /// View model for one sensor's Sysalio settings. Configuration is captured once here, so the
    /// view edits that same object.
    /// </summary>
    public class SysalioViewModel : Screen
    {
        private TrinitySensor _sensor;

        public SysalioConfiguration Configuration { get; }

        public SysalioViewModel(TrinitySensor sensor)
        {
            _sensor = sensor;
            // Application must be non-null at this point. The `as` cast leaves Configuration null
            // if the user configuration is of another type.
            Configuration = _sensor.Application.UserConfiguration as SysalioConfiguration;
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
            // Configuration keeps the same reference, so this notification is what makes bindings
            // re-read its values.
            NotifyOfPropertyChange("Configuration");
        }
    }
}
