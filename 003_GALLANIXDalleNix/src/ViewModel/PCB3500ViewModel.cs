/*
 * Shows a scale's weight and forwards tare requests. A 500 ms DispatcherTimer started in the
 * constructor raises Weight so the view re-reads the device reading, and Tara passes straight to
 * the device.
 */
using Caliburn.Micro;
using Gallanix.Equipment.KernUndSohn;
using System;
using System.Windows.Threading;

namespace GALLANIX.DalleNix.ViewModel
{
    public class PCB3500ViewModel : Screen
    {
        private DispatcherTimer _dispatcherTimer;
        private readonly PCB3500 _device;
       
        public PCB3500ViewModel(PCB3500 device)
        {
            DisplayName = "Device";
            
            _device = device;

            _dispatcherTimer = new DispatcherTimer();
            _dispatcherTimer.Interval = TimeSpan.FromMilliseconds(500);
            _dispatcherTimer.Tick += _dispatcherTimer_Tick;
            _dispatcherTimer.Start();
        }


        private void _dispatcherTimer_Tick(object sender, EventArgs e)
        {
            NotifyOfPropertyChange("Weight");
        }

        // Diese Methode setzt das Gewicht auf 0
        public void Tara()
        {
            // Sends the tare request to the device. The displayed weight changes only when the
            // next tick raises Weight.
            _device.TaraRequest();    
        }

        /// <summary>
        /// One decimal in grams after a tab, so 12.46 shows as 12.5 g.
        /// </summary>
        public string Weight => $"Weight:\t{_device.Weight:F1} g";

        public string Name => _device.Name;

    }
}
