/*
 * Holds one serial port entry for display. Only CanConnect raises change notification, so bindings
 * to the other properties miss later changes.
 */
using System.Linq.Expressions;

namespace GALLANIX.DalleNix.Model.Structures {
    public class ComPortData : Caliburn.Micro.PropertyChangedBase {
        private bool _canConnect;
        public string DeviceID { get; set; }
        public string ComPort { get; set; }
        public int BaudRate { get; set; }
        public string ConnectedDeviceName { get; set; }
        public string GroupName { get; set; }
        public string Description { get; set; }

        public bool CanConnect {
            get {
                return _canConnect;
            }
            set {
                _canConnect = value;
                // The lambda lets Caliburn take the property name from the expression.
                NotifyOfPropertyChange(() => CanConnect);
            }
        }
    }

}
