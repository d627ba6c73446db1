/*
 * Exposes a sensor application's user configuration and extended parameter to a view as drip tray
 * types, and passes three download requests on to that application. Both objects are read once in
 * the constructor. The setters replace them and raise change notifications, but nothing in this
 * class calls those setters after construction.
 */
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using GALLANIX.DalleNix.Model.Applications.VelvatroDripTraySensor;

namespace GALLANIX.DalleNix.ViewModel.Applications
{
    public class DripTraySensorViewModel : Screen
    {
        #region Constructors

        public DripTraySensorViewModel(TrinitySensor sensor)
        {
            _sensor = sensor;

            // Each `as` cast gives null if the application holds an object of another type, so the
            // matching property starts out null.
            Configuration = _sensor.Application.UserConfiguration as DripTraySensorConfiguration;
            Parameter = _sensor.Application.ExtendedParameter as DripTraySensorExtendedParameter;
        }

        #region Properties

        public DripTraySensorConfiguration Configuration
        {
            get
            {
                return _configuration;
            }
            set
            {
                _configuration = value;
                NotifyOfPropertyChange(() => Configuration);
            }
        }

        public DripTraySensorExtendedParameter Parameter
        {
            get
            {
                return _parameter;
            }
            set
            {
                _parameter = value;
                NotifyOfPropertyChange(() => Parameter);
            }
        }

        #endregion

        #region Methods

        public void DownloadUserConfiguration()
        {
            _sensor.Application?.DownloadUserConfiguration();
        }

        public void DownloadExtendedParameter()
        {
            // No change notification follows this call, so bindings to Parameter are not re-read
            // by it.
            _sensor.Application?.DownloadExtendedParameter();
        }

        public void DownloadDefaultConfiguration()
        {
            _sensor.Application?.DownloadDefaultConfiguration();

            // Only Configuration is announced here, and it still holds the object read at
            // construction unless a setter replaced it.
            NotifyOfPropertyChange(() => Configuration);
        }

        #endregion

        #endregion

        #region Fields

        private TrinitySensor _sensor;
        private DripTraySensorConfiguration _configuration;
        private DripTraySensorExtendedParameter _parameter;

        #endregion
    }
}
