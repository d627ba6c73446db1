/*
 * Builds one display row per scan list entry from the sensor's signal lists, plus a final row for
 * the sensor's common signals. Each row carries its position, a name looked up in the repository
 * and a short step mode tag. Update only refreshes the rows made by the most recent CreateSignals
 * call.
 */
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using Gallanix.Measurement.Model;
using System.Collections.ObjectModel;
using System.Linq;

namespace GALLANIX.DalleNix.ViewModel
{
    public class DuotecLiveValuesViewModel : Screen, ILiveValuesViewModel
    {
        private DuotecSensor _sensor;
        private ScanListEntryRepository _repository;

        public ObservableCollection<ScanListEntryValuesViewModel> Signals => _values;

        private ObservableCollection<ScanListEntryValuesViewModel> _values = new ObservableCollection<ScanListEntryValuesViewModel>();

        public DuotecLiveValuesViewModel(DuotecSensor sensor, ScanListEntryRepository repository)
        {
            DisplayName = "Sensor";

            _sensor = sensor;
            _repository = repository;
        }

        public void CreateSignals()
        {
            // Clearing first makes a repeated call rebuild the rows instead of appending
            // duplicates.
            _values.Clear();

            var signalLists = _sensor.GetSignalLists().ToList();
            // Signal list i is paired with scan list entry i, so the scan list needs at least as
            // many entries as there are signal lists.
            for (int i = 0; i < signalLists.Count; i++)
            {
                string name = _repository.FindName(_sensor.ScanList.Entries[i]);
                _values.Add(new ScanListEntryValuesViewModel(i, name, BuildInfo(_sensor.ScanList.Entries[i]), signalLists[i].GetSignals().ToList()));
            }

            // The common row takes the next index after the entries and has no tag. For example,
            // with 4 signal lists the rows are 0 to 3 and then this row at 4.
            _values.Add(new ScanListEntryValuesViewModel(signalLists.Count, "T / K1 / K3", "", _sensor.CommonSignalList.GetSignals().ToList()));
        }

        /// <summary>
        /// Short tag for the row: "DYN", "FIX", or H/S plus the linked entry. Non-Daltavex entries
        /// get an empty tag.
        /// </summary>
        private string BuildInfo(ScanListEntry2 entry)
        {
            string info = "";
            if (entry.MeasurementType == MeasurementType.Daltavex)
            {
                var options = entry.Options as DaltavexOptions;
                var parameters = entry.Parameters as DaltavexParameters;
                if (options.StepMode == StepMode.Dynamic)
                {
                    info = "DYN";
                }
                else if (options.StepMode == StepMode.Fixed)
                {
                    info = "FIX";
                }
                else if (options.StepMode == StepMode.LinkHard)
                {
                    // The link index is padded to two digits, so a hard link to entry 3 shows
                    // "H03".
                    info = $"H{parameters.LinkIndex:00}";
                }
                else if (options.StepMode == StepMode.LinkSoft)
                {
                    info = $"S{parameters.LinkIndex:00}";
                }
            }
            return info;
        }

        public void Update()
        {
            foreach (var value in _values)
            {
                value.Update();
            }
        }
    }
}
