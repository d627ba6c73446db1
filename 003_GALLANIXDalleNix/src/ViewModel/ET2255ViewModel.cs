/*
 * Exposes the digital inputs and outputs of a DorbeVia ET2255 to the view and keeps the inputs
 * current. A 100 ms DispatcherTimer, started in the constructor and never stopped here, raises a
 * "State" change notification on every input channel so that bindings re-read it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;

namespace GALLANIX.DalleNix.ViewModel
{
    public class ET2255ViewModel : Caliburn.Micro.Screen
    {
        DispatcherTimer _dispatcherTimer;
        readonly DorbeVia.ET2255 _device;

        public string Name { get { return this._device.Name; } }

        public ET2255ViewModel(DorbeVia.ET2255 device)
        {
            DisplayName = "Device";
            _device = device;

            _dispatcherTimer = new DispatcherTimer();
            _dispatcherTimer.Interval = TimeSpan.FromMilliseconds(100);
            _dispatcherTimer.Tick += new EventHandler(_dispatcherTimer_Tick);
            _dispatcherTimer.Start();
        }

        void _dispatcherTimer_Tick(object sender, EventArgs e)
        {
            foreach (var item in this.DigitalInputs)
            {
                item.NotifyOfPropertyChange("State");
            }
        }

        /// <summary>
        /// Outputs are left out of the timer refresh.
        /// </summary>
        public IEnumerable<DorbeVia.DigitalOutputChannel> DigitalOutputs { get { return this._device.DigitalOutputs; } }
        public IEnumerable<DorbeVia.DigitalInputChannel> DigitalInputs { get { return this._device.DigitalInputs; } }

        public DorbeVia.ET2255 Device { get { return this._device; } }
    }
}
