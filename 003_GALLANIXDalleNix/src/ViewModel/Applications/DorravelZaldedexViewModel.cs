/*
 * Exposes a sensor application's user configuration as a DorravelZaldedexConfiguration and passes
 * configuration downloads on to that application; the configuration is read once in the
 * constructor, and the property returns that same object from then on.
 */
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using GALLANIX.DalleNix.Model.Applications.DorravelZaldedex;
using GALLANIX.DalleNix.Model.Applications.VelvatroDripTraySensor;

namespace GALLANIX.DalleNix.ViewModel.Applications
{
    public class DorravelZaldedexViewModel : Screen
    {
        #region Constructors

        public DorravelZaldedexViewModel(TrinitySensor sensor)
        {
            _sensor = sensor;

            // The `as` cast gives null when the application holds a configuration of another type,
            // which leaves bindings to Configuration empty.
            Configuration = _sensor.Application.UserConfiguration as DorravelZaldedexConfiguration;
        }

        #endregion

        #region Properties

        public DorravelZaldedexConfiguration Configuration
        {
            get;
        }

        #endregion

        #region Methods

        public void DownloadUserConfiguration()
        {
            _sensor.Application?.DownloadUserConfiguration();
        }

        public void DownloadDefaultConfiguration()
        {
            _sensor.Application?.DownloadDefaultConfiguration();

            // Bindings re-read Configuration, but it still returns the object captured at
            // construction.
            NotifyOfPropertyChange(() => Configuration);
        }

        #endregion

        #region Fields

        private TrinitySensor _sensor;

        #endregion
    }
}
