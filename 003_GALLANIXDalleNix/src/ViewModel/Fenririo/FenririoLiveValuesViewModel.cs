/*
 * Builds live-value rows for channels 0 and 1 of a sensor and refreshes them on demand.
 * CreateSignals fills Signals0 and Signals1 with 16 rows each, looking up every row's signals by
 * name in that channel's signal set. All changes to the collections are queued onto the UI thread.
 * Update asks each row to refresh its values.
 */
using Gallanix.Equipment;
using GALLANIX.DalleNix.Model;
using GALLANIX.DalleNix.Model.Velrora;
using GALLANIX.DalleNix.Model.Fenririo;
using Gallanix.Logging;
using SignalManagement;
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using System.Runtime.CompilerServices;
using GALLANIX.DalleNix.ViewModel.Fenririo;
using System.Collections.ObjectModel;

namespace GALLANIX.DalleNix.ViewModel.Fenririo
{
    public class FenririoLiveValuesViewModel : Screen, ILiveValuesViewModel
    {
        #region Constructors

        public FenririoLiveValuesViewModel(FenririoSensor sensor)
        {
            _sensor = sensor;
        }

        #endregion

        public void CreateSignals()
        {
            // Clearing is queued on the UI thread like the adds below, because views bind to this
            // collection.
            Execute.OnUIThreadAsync(async () => _values0.Clear());
            List<ISignal> signals = _sensor.GetSignals(0).ToList();
            for (int i = 0; i < 16; ++i)
            {
                List<ISignal> values = new List<ISignal>();
                // FirstOrDefault gives null when no signal has the name, so a row's list can hold
                // null where a signal is missing.
                values.Add(signals.FirstOrDefault(n => n.Name == $"AdcSample0_{i}"));
                values.Add(signals.FirstOrDefault(n => n.Name == $"OscIn0_{i}"));
                // Only row 0 carries the channel-wide PWM, temperature, F_res and A_res signals.
                // That gives row 0 six entries, against two for rows 1 to 15.
                if(i == 0)
                {
                    values.Add(signals.FirstOrDefault(n => n.Name == $"PWM0"));
                    values.Add(signals.FirstOrDefault(n => n.Name == $"Temperature0"));
                    values.Add(signals.FirstOrDefault(n => n.Name == $"F_res0"));
                    values.Add(signals.FirstOrDefault(n => n.Name == $"A_res0"));
                }
                // The queued lambda may run after the loop has moved on. Copying i into index
                // gives each row its own number; capturing i itself could give every row 16.
                int index = i;
                // name and info are not assigned in this class, so every row receives null for
                // both.
                Execute.OnUIThreadAsync(async () => _values0.Add(new ScanListEntryValuesViewModel(index, name, info, values)));
            }


            Execute.OnUIThreadAsync(async () => _values1.Clear());
            signals = _sensor.GetSignals(1).ToList();
            for (int i = 0; i < 16; ++i)
            {
                List<ISignal> values = new List<ISignal>();
                values.Add(signals.FirstOrDefault(n => n.Name == $"AdcSample1_{i}"));
                values.Add(signals.FirstOrDefault(n => n.Name == $"OscIn1_{i}"));
                if (i == 0)
                {
                    values.Add(signals.FirstOrDefault(n => n.Name == $"PWM1"));
                    values.Add(signals.FirstOrDefault(n => n.Name == $"Temperature1"));
                    values.Add(signals.FirstOrDefault(n => n.Name == $"F_res1"));
                    values.Add(signals.FirstOrDefault(n => n.Name == $"A_res1"));
                }
                int index = i;
                // This repeats the channel 0 construction with names ending in 1; for example, row
                // 3 uses AdcSample1_3 and OscIn1_3.
                Execute.OnUIThreadAsync(async () => _values1.Add(new ScanListEntryValuesViewModel(index, name, info, values)));
            }
        }

        public ObservableCollection<ScanListEntryValuesViewModel> Signals0
        {
            get { return _values0; }
        }

        public ObservableCollection<ScanListEntryValuesViewModel> Signals1
        {
            get { return _values1; }
        }

        public void Update()
        {
            foreach (var value in _values0)
            {
                value.Update();
            }
            foreach (var value in _values1)
            {
                value.Update();
            }
        }

        #region Fields

        private readonly FenririoSensor _sensor;

        private string name, info;

        private ObservableCollection<ScanListEntryValuesViewModel> _values0 = new ObservableCollection<ScanListEntryValuesViewModel>();
        private ObservableCollection<ScanListEntryValuesViewModel> _values1 = new ObservableCollection<ScanListEntryValuesViewModel>();

        #endregion
    }
}
