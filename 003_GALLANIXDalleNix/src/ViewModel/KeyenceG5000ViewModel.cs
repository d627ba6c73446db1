/*
 * Shows the live reading of an LKG5000 laser measuring device. LaserValue passes through the
 * device's LaserWay, and a 100 ms timer started in the constructor raises its change notification
 * again on each tick.
 */
using Caliburn.Micro;
using Gallanix.Components.Keyence;
using System;
using System.Windows.Threading;

namespace GALLANIX.DalleNix.ViewModel
{
    public class KeyenceG5000ViewModel : Screen
    {
        readonly LKG5000 _laserMeasDevice;
        readonly DispatcherTimer _refreshTimer;

        public string Name { get { return this._laserMeasDevice.Name; } }

        public double LaserValue { get { return (this._laserMeasDevice.LaserWay); } }

        public KeyenceG5000ViewModel(LKG5000 laserMeasDevice)
        {
            DisplayName = "Device";
            _laserMeasDevice = laserMeasDevice;

            // Each tick raises the notification that makes the view read LaserValue again.
            _refreshTimer = new DispatcherTimer();
            _refreshTimer.Interval = TimeSpan.FromMilliseconds(100);
            _refreshTimer.Tick += _refreshTimer_Tick;
            _refreshTimer.Start();
        }

        private void _refreshTimer_Tick(object sender, EventArgs e)
        {
            // The notification is queued through Caliburn's UI-thread helper instead of being
            // raised directly inside the tick.
            Execute.OnUIThreadAsync(async () =>
            {
                this.NotifyOfPropertyChange(() => LaserValue);
            });
        }
    }
}
