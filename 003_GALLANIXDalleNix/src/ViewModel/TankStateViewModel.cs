/*
 * Lets the user set a TankStateDevice's state through five boolean properties, one per TankState
 * value. Setting a property to true writes the matching state to the device; setting it to false
 * only changes the flag and leaves the device state as it was. The properties do not clear one
 * another, so the device keeps the state of whichever property was set to true last.
 */
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;

namespace GALLANIX.DalleNix.ViewModel
{
    public class TankStateViewModel : Screen
    {
        private readonly TankStateDevice _tankStateDevice;
        /// <summary>
        /// Read through to the device on each access.
        /// </summary>
        public string Name { get { return _tankStateDevice.Name; } }
        public TankStateViewModel(TankStateDevice tankStateDevice)
        {
            DisplayName = "Device";
            _tankStateDevice = tankStateDevice;

            // Going through the property writes TankState.Undefined to the device, so every device
            // starts undefined when its view model is created.
            StateUndefined = true;
        }

        private bool _stateUndefined;
        public bool StateUndefined
        {
            get
            {
                return _stateUndefined;
            }
            set
            {
                // Each setter notifies even when the value is unchanged, and a repeated true
                // writes the same state to the device again.
                _stateUndefined = value;
                if (value) _tankStateDevice.State = TankState.Undefined;
                this.NotifyOfPropertyChange("StateUndefined");
            }
        }
        private bool _stateNoTank;
        public bool StateNoTank
        {
            get
            {
                return _stateNoTank;
            }
            set
            {
                _stateNoTank = value;
                if (value) _tankStateDevice.State = TankState.NoTank;
                this.NotifyOfPropertyChange("StateNoTank");
            }
        }
        private bool _stateEmptyTank;
        public bool StateEmptyTank
        {
            get
            {
                return _stateEmptyTank;
            }
            set
            {
                _stateEmptyTank = value;
                if (value) _tankStateDevice.State = TankState.EmptyTank;
                this.NotifyOfPropertyChange("StateEmptyTank");
            }
        }
        private bool _stateFullTank;
        public bool StateFullTank
        {
            get
            {
                return _stateFullTank;
            }
            set
            {
                _stateFullTank = value;
                if (value) _tankStateDevice.State = TankState.FullTank;
                this.NotifyOfPropertyChange("StateFullTank");
            }
        }
        private bool _stateBiofilm;
        public bool StateBiofilm
        {
            get
            {
                return _stateBiofilm;
            }
            set
            {
                _stateBiofilm = value;
                if (value) _tankStateDevice.State = TankState.Biofilm;
                this.NotifyOfPropertyChange("StateBiofilm");
            }
        }
    }
}
