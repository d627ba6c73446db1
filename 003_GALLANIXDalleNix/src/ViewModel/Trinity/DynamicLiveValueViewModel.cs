/*
 * Shows live values for every signal of a Trinity application as a bound list of signal view
 * models; CreateSignals builds the list from the application and Update refreshes each entry.
 */
using Caliburn.Micro;
using SignalManagement;
using System.Collections.ObjectModel;
using GALLANIX.DalleNix.Model;
using GALLANIX.DalleNix.Model.Trinity;
using System.Windows;

namespace GALLANIX.DalleNix.ViewModel.Trinity
{
    public class DynamicLiveValueViewModel : Screen, ILiveValuesViewModel
    {
        ITrinityApplication _application;
        ObservableCollection<SignalValueViewModel> _signals = new ObservableCollection<SignalValueViewModel>();
        public ObservableCollection<SignalValueViewModel> Signals => _signals;

        public DynamicLiveValueViewModel(GALLANIX.DalleNix.Model.Trinity.ITrinityApplication application)
        {
            _application = application;
            
        }

        /// <summary>
        /// Appends without clearing the list first, so a second call adds every signal again.
        /// </summary>
        public void CreateSignals()
        {
            foreach (var signal in _application.GetSignals())
            {
               _signals.Add(new SignalValueViewModel(signal));
            }
        }
        /// <summary>
        /// Only refreshes entries already in the list; before CreateSignals the list is empty and
        /// nothing happens.
        /// </summary>
        public void Update()
        {
            foreach (var signalViewModel in Signals)
            {
                signalViewModel.Refresh();
            }
        }
    }
}
