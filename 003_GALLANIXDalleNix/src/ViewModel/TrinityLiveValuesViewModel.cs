/*
 * Builds one live-value view model for each scan list signal list supplied by the sensor. Each is
 * labelled with the repository name of the matching scan list entry and a short type tag from
 * BuildInfo, and a final view model is added for the sensor's common signal list. CreateSignals
 * must run before Update, which only forwards to the view models already in Signals.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using Gallanix.Measurement.Model;


namespace GALLANIX.DalleNix.ViewModel
{
    public class TrinityLiveValuesViewModel : Screen, ILiveValuesViewModel
    {
        private TrinitySensor _sensor;

        private ScanListEntryRepository _repository;

        /// <summary>
        /// Returns the same collection instance for the screen's lifetime; CreateSignals clears and
        /// refills it, so a bound view is told of each change through ObservableCollection
        /// notifications.
        /// </summary>
        public ObservableCollection<ScanListEntryValuesViewModel> Signals
        {
            get { return _values; }
        }

        ObservableCollection<ScanListEntryValuesViewModel> _values = new ObservableCollection<ScanListEntryValuesViewModel>();

        public TrinityLiveValuesViewModel(TrinitySensor sensor, ScanListEntryRepository repository)
        {
            _sensor = sensor;
            _repository = repository;
        }


        public void CreateSignals()
        {
            _values.Clear();
            var scanListSignalLists = _sensor.GetSignalLists().ToList();

            // Signal list i is paired with ScanList.Entries[i], so the scan list needs at least as
            // many entries as there are signal lists.
            for (int i = 0; i < scanListSignalLists.Count; i++)
            {
                string name = _repository.FindName(_sensor.ScanList.Entries[i]);
                _values.Add(new ScanListEntryValuesViewModel(
                    i, 
                    name, 
                    BuildInfo(_sensor.ScanList.Entries[i]),
                    scanListSignalLists[i].GetSignals().ToList()));
            }

            // The common list goes last, with an index equal to the signal list count: after lists
            // 0 to 3 it gets index 4.
            _values.Add(new ScanListEntryValuesViewModel(
                scanListSignalLists.Count,
                "T / K1 / K3",
                "",
                _sensor.CommonSignalList.GetSignals().ToList()));
        }


        /// <summary>
        /// A Daltavex entry must carry DaltavexOptions and DaltavexParameters. Link modes add a
        /// two-digit index, so 3 gives "CT H03". An unmatched step mode or measurement type gives
        /// an empty string.
        /// </summary>
        string BuildInfo(ScanListEntry2 entry)
        {
            var result = "";
            if (entry.MeasurementType == MeasurementType.Daltavex)
            {
                DaltavexOptions options = entry.Options as DaltavexOptions;
                DaltavexParameters parameters = entry.Parameters as DaltavexParameters;
                if (options.StepMode == StepMode.Dynamic)
                    result = "CT DYN";
                else if (options.StepMode == StepMode.Fix)
                    result = "CT FIX";
                else if (options.StepMode == StepMode.LinkHard)
                    result = $"CT H{parameters.LinkIndex:00}";
                else if (options.StepMode == StepMode.LinkSoft)
                    result = $"CT S{parameters.LinkIndex:00}";
            }
            else if (entry.MeasurementType == MeasurementType.Callavik)
            {
                return "CALLAVIK";
            }
            else if (entry.MeasurementType == MeasurementType.Cortec)
            {
                return "CORTEC";
            }
            return result;
        }


        public void Update()
        {
            // Calls Update on each view model in insertion order; before CreateSignals has filled
            // the collection, this does nothing.
            foreach (var value in _values)
            {
                value.Update();
            }
        }
    }
}
