/*
 * Shows a configured visualization for up to two sensors, each evaluated by its own
 * GenericSensorVisualizationViewModel panel. The constructor builds the panels and a 250 ms timer
 * but does not start them. Activate starts both panels and the timer, and each tick asks every
 * present panel to update. An exception while building is shown in a message box; an exception
 * while updating also stops the refresh.
 */
using System;
using System.IO.Ports;

using Caliburn.Micro;
using System.Windows.Media.Imaging;
using System.Windows;
using System.IO;
using GALLANIX.DalleNix.Model;
using System.Windows.Threading;

namespace GALLANIX.DalleNix.ViewModel
{
    public class GenericVisualizationViewModel : Screen
    {
        private readonly ShellViewModel _shellViewModel;
        private readonly System.Windows.Threading.DispatcherTimer _refreshTimer;

        private DaltavexSensor _sensor1;
        private DaltavexSensor _sensor2;

        private SerialPort _comPort1;
        private SerialPort _comPort2;

        public GenericSensorVisualizationViewModel Sensor1ViewModel { get; set; }
        public GenericSensorVisualizationViewModel Sensor2ViewModel { get; set; }

        /// <summary>
        /// This is false also for a sensor that was configured but did not answer, because it
        /// follows the panel and not the configuration.
        /// </summary>
        public bool Sensor1Enabled
        {
            get { return (Sensor1ViewModel != null); }
        }

        public bool Sensor2Enabled
        {
            get { return (Sensor2ViewModel != null); }
        }

        public DaltavexSensor Sensor1 { get; set; }
        public DaltavexSensor Sensor2 { get; set; }

        public string Title { get; }

        public GenericVisualizationViewModel(ShellViewModel svm, VisualizationConfiguration configuration)
        {
            DisplayName = "Visualization";
            _shellViewModel = svm;
            Title = configuration.Name;

            try
            {
                _refreshTimer = new System.Windows.Threading.DispatcherTimer();
                _refreshTimer.Interval = TimeSpan.FromMilliseconds(250);
                _refreshTimer.Tick += _refreshTimer_Tick;

                // The shell connects each enabled sensor on its port (and shows its tile); its panel
                // evaluates it with the configuration's parameters. A sensor that does not answer
                // leaves its panel absent.
                if (configuration.Sensor1Enabled)
                {
                    // The cast throws when the shell returns a sensor of another type; the catch
                    // below then reports it, and no later sensor is set up.
                    Sensor1 = (DaltavexSensor)_shellViewModel.CreateSensor(configuration.Sensor1ComPort);
                    if (Sensor1 != null) Sensor1ViewModel = new GenericSensorVisualizationViewModel(Sensor1, configuration.Sensor1Parameters, configuration.Sensor1Visualization);
                }
                if (configuration.Sensor2Enabled)
                {
                    Sensor2 = (DaltavexSensor)_shellViewModel.CreateSensor(configuration.Sensor2ComPort);
                    if (Sensor2 != null) Sensor2ViewModel = new GenericSensorVisualizationViewModel(Sensor2, configuration.Sensor2Parameters, configuration.Sensor2Visualization);
                }

                // Measurements are auto-created and started only when a file named CT.dll exists
                // in the current working directory.
                if (System.IO.File.Exists(@"CT.dll"))
                {
                    _shellViewModel.AutoCreateMeasurements();
                    _shellViewModel.StartAllMeasurements();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        public void Activate()
        {
            // The null-conditional calls skip a sensor whose panel was never created.
            Sensor1ViewModel?.Start();
            Sensor2ViewModel?.Start();
            _refreshTimer.Start();
        }

        void _refreshTimer_Tick(object sender, EventArgs e)
        {
            UpdateVisualization();
        }

        private void UpdateVisualization()
        {
            try
            {
                Sensor1ViewModel?.Update();
                Sensor2ViewModel?.Update();
            }
            catch (Exception ex)
            {
                // The timer is stopped before the message box, so no further tick repeats the
                // failure while the box is open.
                _refreshTimer.Stop();
                MessageBox.Show("Es ist ist folgender Fehler aufgetreten: " + ex.Message + "\nDie Anwendung muss neu gestartet werden.");
            }
        }

        public BitmapImage Image { get; }

        public void Exit()
        {
            
        }
    }
}
