/*
 * Exposes the four channel groups of an ET7226 device for binding and refreshes the inputs on
 * screen. A 200 ms DispatcherTimer started in the constructor raises Value on every analog input
 * and State on every digital input at each tick. The two output groups get no timed notification.
 */
using Caliburn.Micro;
using DorbeVia;
using System;
using System.Collections.Generic;
using System.Windows.Threading;

namespace GALLANIX.DalleNix.ViewModel
{
    public class ET7226ViewModel : Screen
    {
        private DispatcherTimer _dispatcherTimer;
        private readonly ET7226 _device;

        public string Name => _device.Name;

        public ET7226ViewModel(ET7226 device)
        {
            DisplayName = "Device";
            
            _device = device;
            
            _dispatcherTimer = new DispatcherTimer();
            _dispatcherTimer.Interval = TimeSpan.FromMilliseconds(200);
            _dispatcherTimer.Tick += _dispatcherTimer_Tick;
            _dispatcherTimer.Start();
        }

        /// <summary>
        /// Only the input channels are notified, so bindings re-read input values five times a
        /// second.
        /// </summary>
        private void _dispatcherTimer_Tick(object sender, EventArgs e)
        {
            foreach (var analogInput in AnalogInputs)
            {
                analogInput.NotifyOfPropertyChange("Value");
            }

            foreach (var digitalInput in DigitalInputs)
            {
                digitalInput.NotifyOfPropertyChange("State");
            }
        }

        /// <summary>
        /// Each property returns the device's own collection reference, so the view binds to the
        /// same channel objects the device holds.
        /// </summary>
        public IEnumerable<DigitalOutputChannel> DigitalOutputs => _device.DigitalOutputs;
        public IEnumerable<DigitalInputChannel> DigitalInputs => _device.DigitalInputs;
        public IEnumerable<AnalogInputChannel> AnalogInputs => _device.AnalogInputs;
        public IEnumerable<AnalogOutputChannel> AnalogOutputs => _device.AnalogOutputs;
    }
}
