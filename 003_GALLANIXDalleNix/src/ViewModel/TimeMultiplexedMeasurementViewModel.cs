/*
 * Runs a round-robin schedule over the signal sources marked for use, so that one device measures
 * at a time. Start launches AutomaticTask as a thread-pool task that loops through the used
 * measurements. For each one, RunMeasurement switches off the others on different devices, waits
 * one second, activates it and holds for its MeasureTime. Stop only clears the flag the loop
 * checks. The list is built from the signal manager's activatable sources and is rebuilt by
 * RefreshDevices only while no run is active.
 */
using Caliburn.Micro;
using SignalManagement;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GALLANIX.DalleNix.ViewModel
{
    public class TimeMultiplexedMeasurementViewModel : Screen
    {
        private bool _automaticRunning;

        public void Start()
        {
            // The task is not kept; the loop ends only when Stop clears _automaticRunning.
            var automaticTask = Task.Factory.StartNew(AutomaticTask);
        }

        public void Stop()
        {
            _automaticRunning = false;
        }

        private void AutomaticTask()
        {
            // Only the Active flags are cleared here; the sources themselves are switched off by
            // RunMeasurement.
            foreach (var measurement in Measurements)
            {
                measurement.Active = false;
            }

            _automaticRunning = true;

            NotifyOfPropertyChange("CanStart");
            NotifyOfPropertyChange("CanStop");

            while (_automaticRunning)
            {
                foreach (var measurement in Measurements.Where(m => m.Use))
                {
                    // The flag is checked only between measurements, so after Stop the current
                    // measurement still finishes its one-second pause and its full MeasureTime.
                    if (!_automaticRunning) break;
                    RunMeasurement(measurement);
                }
            }

            _automaticRunning = false;

            // After stopping, every used source is switched on again.
            foreach (var measurement in Measurements.Where(m => m.Use))
            {
                measurement.Activate();
            }

            NotifyOfPropertyChange("CanStart");
            NotifyOfPropertyChange("CanStop");
        }

        private void RunMeasurement(TimeMultiplexedMeasurement timeMultiplexedMeasurement)
        {
            // Measurements on the same device as the chosen one are left alone. For example, A
            // with MeasureTime 10 and B with 5 on different devices give rounds of 1 + 10 + 1 + 5
            // = 17 seconds.
            foreach (var measurement in Measurements.Where(m => m.Use && m.DeviceName != timeMultiplexedMeasurement.DeviceName))
            {
                measurement.Deactivate();
            }

            Thread.Sleep(1000);

            timeMultiplexedMeasurement.Activate();
           
            Thread.Sleep(timeMultiplexedMeasurement.MeasureTime * 1000);
        }

        public bool CanStart => !_automaticRunning;

        public bool CanStop => _automaticRunning;

        public ObservableCollection<TimeMultiplexedMeasurement> Measurements { get; set; }

        public string Name => DisplayName;

        public TimeMultiplexedMeasurementViewModel()
        {
            DisplayName = "Measurement";
            
            Measurements = new ObservableCollection<TimeMultiplexedMeasurement>();

            foreach (var activateable in IoC.Get<ISignalManager>().SignalSources.OfType<IActivatable>())
            {
                Measurements.Add(new TimeMultiplexedMeasurement(activateable));
            }
        }

        public void RefreshDevices()
        {
            // Rebuilding is refused during a run, because the background loop is enumerating
            // Measurements.
            if(_automaticRunning) return;

            Measurements.Clear();

            foreach (var activateable in IoC.Get<ISignalManager>().SignalSources.OfType<IActivatable>())
            {
                Measurements.Add(new TimeMultiplexedMeasurement(activateable));
            }
        }
    }
}
