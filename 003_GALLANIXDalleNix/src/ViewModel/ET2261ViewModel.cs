/*
 * Shows the digital outputs of an ET2261 device and keeps their on-screen state current. A 200 ms
 * DispatcherTimer is started in the constructor, and each tick raises a State change on every
 * output channel so bound views re-read it from the device.
 */
using Caliburn.Micro;
using DorbeVia;
using System;
using System.Collections.Generic;
using System.Windows.Threading;

namespace GALLANIX.DalleNix.ViewModel
{
    public class ET2261ViewModel : Screen
    {
        private DispatcherTimer _dispatcherTimer;
        private ET2261 _device;

        public string Name => _device.Name;

        public ET2261ViewModel(ET2261 device)
        {
            DisplayName = "Device";

            _device = device;

            _dispatcherTimer = new DispatcherTimer();
            _dispatcherTimer.Interval = TimeSpan.FromMilliseconds(200);
            _dispatcherTimer.Tick += _dispatcherTimer_Tick;
            _dispatcherTimer.Start();
        }

        /// <summary>
        /// Runs on the UI thread five times a second. It reads no values itself; it only prompts
        /// bindings to query each channel's State again.
        /// </summary>
        private void _dispatcherTimer_Tick(object sender, EventArgs e)
        {
            foreach (var outputChannelop in OutputChannels)
            {
                outputChannelop.NotifyOfPropertyChange("State");
            }
        }

        public IEnumerable<DigitalOutputChannel> OutputChannels => _device.DigitalOutputs;
    }
}
