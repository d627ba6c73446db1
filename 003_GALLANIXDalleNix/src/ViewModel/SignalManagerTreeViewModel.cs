/*
 * Builds the signal tree and the flat value rows that views bind to. Update rebuilds the root list
 * with one SignalSourceViewModel per source in the signal manager. Each source node fills its
 * Children with SignalViewModel leaves that name the source node as their parent.
 * SignalValueViewModel exposes one signal's name and formatted value. ScanListEntryValuesViewModel
 * copies the formatted values of a fixed signal list into display slots each time Update is
 * called.
 */
namespace GALLANIX.DalleNix.ViewModel
{
    using System;
    using System.Collections.Generic;
    using Caliburn.Micro;
    using GALLANIX.DalleNix.Model.Fenririo;
    using SignalManagement;

    public class SignalManagerTreeViewModel : PropertyChangedBase
    {
        private readonly BindableCollection<SignalSourceViewModel> _signalSources = new BindableCollection<SignalSourceViewModel>();

        public void Update()
        {
            // Clearing first makes each call a full rebuild, so a source removed from the manager
            // disappears and none is listed twice.
            _signalSources.Clear();
            // The manager is resolved from the Caliburn IoC container on every call, so its
            // current source list is read each time.
            foreach (var signalSource in IoC.Get<ISignalManager>().SignalSources)
            {
                var treeViewItemViewModel = new SignalSourceViewModel(signalSource);
                _signalSources.Add(treeViewItemViewModel);
            }
        }

        public BindableCollection<SignalSourceViewModel> SignalSources => _signalSources;
    }

    public class SignalSourceViewModel : TreeViewItemViewModel
    {
        private readonly ISignalSource _signalSource;

        public SignalSourceViewModel(ISignalSource signalSource)
            : base(null, false)
        {
            // The base is given a null parent, which makes this a root node of the tree.
            _signalSource = signalSource;

            // A source whose name contains "Fenririo" must be a FenririoSensor, or the cast throws.
            // Its signals from group 0 come first, then those from group 1.
            if (_signalSource.Name.Contains("Fenririo") == true)
            {
                foreach (var signal in ((FenririoSensor)_signalSource).GetSignals(0))
                {
                    Children.Add(new SignalViewModel(signal, this));
                }
                foreach (var signal in ((FenririoSensor)_signalSource).GetSignals(1))
                {
                    Children.Add(new SignalViewModel(signal, this));
                }
            }
            else
            {
                // Sources without the name marker list their signals through the parameterless
                // GetSignals.
                foreach (var signal in _signalSource.GetSignals())
                {
                    Children.Add(new SignalViewModel(signal, this));
                }
            }

        }

        public string Name => _signalSource.Name;

        public ISignalSource Source => _signalSource;
    }

    public class SignalValueViewModel : PropertyChangedBase
    {
        private ISignal _signal;


        public SignalValueViewModel(ISignal signal)
        {
            _signal = signal;
        }


        public string Name => _signal.Name;


        public string Value => _signal.FormattedValue;

        public String Empty { get; set; }
    }

    public class ScanListEntryValuesViewModel : PropertyChangedBase
    {
        private readonly List<ISignal> _signals;

        public ScanListEntryValuesViewModel(int index, string name, string info, List<ISignal> signals)
        {
            // Nine slots are fixed here, so the signal list must hold at most nine entries. Slots
            // past the signal count stay empty strings.
            Values = new string[] { "", "", "", "", "", "", "", "", "" };
            Index = index.ToString();
            _signals = signals;
            Name = name;
            Info = info;
        }

        public void Update()
        {
            for (int i = 0; i < _signals.Count; i++)
            {
                // Slot i always shows signal i, so the column order follows the order of the list
                // passed to the constructor.
                Values[i] = _signals[i].FormattedValue;
            }
            // Writing into the array raises no change event, so Refresh notifies every property
            // and the view reads Values again.
            Refresh();
        }

        public string Index { get; private set; }

        public String Name { get; set; }

        public String Info { get; set; }

        public string[] Values { get; set; }

        public String Empty { get; set; }
    }

    public class SignalViewModel : TreeViewItemViewModel
    {
        private readonly ISignal _signal;


        public ISignal Signal => _signal;

        /// <summary>
        /// parentRegion is passed to the base as the tree parent, which ties each leaf to the
        /// source node that created it.
        /// </summary>
        public SignalViewModel(ISignal signal, SignalSourceViewModel parentRegion)
            : base(parentRegion, false)
        {
            _signal = signal;
        }

        public string Name => _signal.Name;
    }
}
