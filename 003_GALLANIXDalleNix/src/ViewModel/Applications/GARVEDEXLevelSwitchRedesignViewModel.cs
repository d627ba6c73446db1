/*
 * Exposes one sensor's application configuration and extended parameters to a view and forwards
 * download requests to that application. Both objects are taken once in the constructor with as
 * casts, so either one is null when the application holds a different type.
 */
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using GALLANIX.DalleNix.Model.Applications.GARVEDEXLevelSwitchRedesign;
using System.Linq.Expressions;

namespace GALLANIX.DalleNix.ViewModel.Applications
{
    public class GARVEDEXLevelSwitchRedesignViewModel: Screen
    {
        private TrinitySensor _sensor;


        public GARVEDEXLevelSwitchRedesignViewModel(TrinitySensor sensor)
        {
            _sensor = sensor;
            Configuration = _sensor.Application.UserConfiguration as GARVEDEXLevelSwitchRedesignConfiguration;
            Parameter = _sensor.Application.ExtendedParameter as GARVEDEXLevelSwitchRedesignExtendedParameter;

        }
        public GARVEDEXLevelSwitchRedesignConfiguration Configuration { get; }

        public GARVEDEXLevelSwitchRedesignExtendedParameter Parameter { get; }

        public void DownloadUserConfiguration()
        {
            _sensor.Application?.DownloadUserConfiguration();
        }

        public void DownloadExtendedParameter()
        {
            _sensor.Application?.DownloadExtendedParameter();
        }

        public void DownloadDefaultConfiguration()
        {
            _sensor.Application?.DownloadDefaultConfiguration();
            // Only Configuration is announced after the default download, so bindings re-read the
            // same object reference.
            NotifyOfPropertyChange("Configuration");
        }
    }
}
