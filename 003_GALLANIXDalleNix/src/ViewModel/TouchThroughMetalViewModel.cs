/*
 * Shows a 16-channel touch sensor: raw values, slopes, and a colour per channel that marks a
 * nonzero slope. StartMeasurement starts the sensor and a 100 ms DispatcherTimer. Each tick copies
 * signals 0 to 15 into Channel and 16 to 31 into Slope and Pushed, then raises the three list
 * names so bindings re-read them. StopMeasurement and Close stop the timer before stopping or
 * de-initialising the sensor. CanStartMeasurement and CanStopMeasurement follow the sensor's
 * running flag and are re-announced after each start and stop.
 */
using Caliburn.Micro;
using GALLANIX.DalleNix.Model.TouchThroughMetal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;

namespace GALLANIX.DalleNix.ViewModel
{
    public class TouchThroughMetalViewModel : Screen
    {
        private readonly DispatcherTimer _dispatcherTimer;
        private readonly TouchThroughMetalSensor _sensor;
        /// <summary>
        /// The three lists get 16 entries in the constructor and are afterwards only overwritten by
        /// index, never resized.
        /// </summary>
        public List<int> Channel { get; set; } = new List<int>();
        public List<int> Slope { get; set; } = new List<int>();
        public List<System.Windows.Media.SolidColorBrush> Pushed { get; set; } = new List<System.Windows.Media.SolidColorBrush>();

        public TouchThroughMetalViewModel(TouchThroughMetalSensor sensor)
        {
            DisplayName = "Sensor";

            for (int i = 0; i < 16; i++)
            {
                Channel.Add(0);
                Slope.Add(0);
                Pushed.Add(System.Windows.Media.Brushes.White);
            }

            _sensor = sensor;

            // The timer is created but not started here; polling begins with StartMeasurement.
            _dispatcherTimer = new DispatcherTimer();
            _dispatcherTimer.Interval = TimeSpan.FromMilliseconds(100);
            _dispatcherTimer.Tick += _dispatcherTimer_Tick;
        }

        public string Connection => _sensor.Connection;

        public string Name => _sensor.Name;

        public string Software => $"{_sensor.SoftwareName} V{_sensor.SoftwareVersion.Major}.{_sensor.SoftwareVersion.Minor}.{_sensor.SoftwareVersion.Revision}";
        
        /// <summary>
        /// Writes go straight to the sensor and raise no change notification.
        /// </summary>
        public uint SerialNumber
        {
            get => _sensor.SerialNumber;
            set
            {
                _sensor.SerialNumber = value;
            }
        }

        private void _dispatcherTimer_Tick(object sender, EventArgs e)
        {
            for (int i = 0; i < 16; i++)
            {
                // GetSignals is enumerated anew for each index; signal i holds the raw value of
                // channel i, cast to int.
                Channel[i] = (int)_sensor.GetSignals().ToList()[i].GetValue();
            }

            for (int i = 0; i < 16; i++)
            {
                Slope[i] = (int)_sensor.GetSignals().ToList()[i + 16].GetValue();
            }

            for (int i = 0; i < 16; i++)
            {
                // Pushed follows signal i+16, the same value copied into Slope: a slope of 3 turns
                // channel i orange, and 0 leaves it white.
                if ((int)_sensor.GetSignals().ToList()[i+16].GetValue() == 0)
                {
                    Pushed[i] = System.Windows.Media.Brushes.White;
                }
                else
                {
                    Pushed[i] = System.Windows.Media.Brushes.Orange;
                }
            }

            // The lists are changed in place, which raises nothing by itself, so these
            // notifications are what make bindings re-read them.
            NotifyOfPropertyChange("Channel");
            NotifyOfPropertyChange("Slope");
            NotifyOfPropertyChange("Pushed");
        }

        public bool CanStartMeasurement => !_sensor.MeasurementRunning;
        public bool CanStopMeasurement => _sensor.MeasurementRunning;

        public void StartMeasurement()
        {
            _sensor.StartMeasurement();
            _dispatcherTimer.Start();

            NotifyOfPropertyChange("CanStartMeasurement");
            NotifyOfPropertyChange("CanStopMeasurement");
        }

        public void StopMeasurement()
        {
            // The timer stops first so that no tick reads signals after the sensor has stopped.
            _dispatcherTimer.Stop();
            _sensor.StopMeasurement();

            NotifyOfPropertyChange("CanStartMeasurement");
            NotifyOfPropertyChange("CanStopMeasurement");
        }

        /// <summary>
        /// Stops polling and de-initialises the sensor; the sensor's StopMeasurement is not called
        /// here.
        /// </summary>
        public void Close()
        {
            _dispatcherTimer.Stop();
            _sensor.DeInit();
        }
    }
}
