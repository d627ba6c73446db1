/*
 * Shows a Bradavel sensor's position as text and as one of 29 background images. The constructor
 * takes the first BradavelSensor among the signal manager's sources and loads images 1 to 29 from
 * Visu\Resources under the current directory. It then starts an 80 ms DispatcherTimer. Each tick
 * reads the "Pos-Mess" signal, formats it in millimetres, and switches the image only when an
 * image exists for the new index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using SignalManagement;
using Screen = Caliburn.Micro.Screen;

namespace GALLANIX.DalleNix.ViewModel.Visualizations
{
    public class BradavelVisualizationViewModel : Screen
    {
        private readonly DispatcherTimer _refreshTimer;
        private BradavelSensor _sensor;
        private double _position;
        private string _position1;

        public BradavelVisualizationViewModel()
        {
            // The sensor the shell connected on its port, already initialised and measuring.
            _sensor = IoC.Get<ISignalManager>().SignalSources.OfType<BradavelSensor>().First();
            // The loop counter is formatted with two digits, so file names end in _01 through _29.
            for (int i = 1; i < 30; i++)
            {
                _images.Add(i, new System.Windows.Media.Imaging.BitmapImage(new Uri($"{Directory.GetCurrentDirectory()}\\Visu\\Resources\\_BG_BRADAVEL-BBV-Sensor_B5,3_{i:00}.JPG")));
            }
            _refreshTimer = new DispatcherTimer();
            _refreshTimer.Interval = TimeSpan.FromMilliseconds(80);
            _refreshTimer.Tick += _refreshTimer_Tick;
            _refreshTimer.Start();
        }

        private void _refreshTimer_Tick(object sender, EventArgs e)
        {
            UpdateVisualization();
        }

        private Dictionary<int, System.Windows.Media.Imaging.BitmapImage> _images = new Dictionary<int, System.Windows.Media.Imaging.BitmapImage>();
        private int _imageIndex = 1;

        private void UpdateVisualization()
        {
            // This line needs a signal with exactly this name, or First throws. The signal must
            // also be a Signal<double>, or the as cast yields null and reading Value throws.
            var value = (_sensor.GetSignals().First(s => s.Name == "Pos-Mess") as Signal<double>).Value;
            // Example: a value of -350 gives 3.5 - 1 = 2.5, shown as "2.5 mm". The index below is
            // (int)3.5 + 1 = 4.
            Position = $"{((value / -100) - 1):F1} mm";
            int index = (int)((value / -100)) + 1;
            if (_imageIndex != index)
            {
                // The cast truncates toward zero, so any value from 0 to just above -100 gives
                // index 1. An index outside 1 to 29 is ignored and the previous image stays.
                if (_images.ContainsKey(index))
                {
                    _imageIndex = index;
                    NotifyOfPropertyChange(() => StateImage);
                }
            }
        }

        public string Position
        {
            get { return _position1; }
            set
            {
                // An unchanged string returns early, so the view is not re-rendered every 80 ms
                // while the position holds still.
                if (value == _position1)
                    return;
                _position1 = value;
                NotifyOfPropertyChange(() => Position);
            }
        }

        /// <summary>
        /// _imageIndex starts at 1 and only changes to an existing key, so this lookup always finds
        /// an image.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapImage StateImage => _images[_imageIndex];
    }
}
