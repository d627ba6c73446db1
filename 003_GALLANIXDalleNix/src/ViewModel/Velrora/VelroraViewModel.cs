/*
 * Controls a Velrora sensor from a view. Start and Stop drive the sensor and the running flag
 * behind CanStart and CanStop, and the scan list commands go straight to the sensor or open the
 * editor dialog. A SensorTriggerAdapter subscribed to the sensor calls the refresh handler on each
 * trigger, which updates the live-value rows on the UI thread once Start has created them.
 * VelroraLiveValuesViewModel builds 18 rows of nine signals each from the sensor's signal names.
 */
using GALLANIX.DalleNix.Model;
using GALLANIX.DalleNix.Model.Velrora;
using GALLANIX.DalleNix.ViewModel.Velrora;
using Gallanix.Logging;
using SignalManagement;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Caliburn.Micro;
using System.Runtime.CompilerServices;
using Execute = Caliburn.Micro.Execute;

namespace GALLANIX.DalleNix.ViewModel.Velrora
{
    public class VelroraViewModel : Caliburn.Micro.Screen
    {
        #region Fields

        private VelroraSensor _sensor;
        private DispatcherTimer _refreshTimer;
        private bool _running;
        public ISignalManager SignalManager;
        private SensorTriggerAdapter _adapter;
        private Screen _liveViewModel;

        #endregion

        #region Constructors

        public VelroraViewModel(VelroraSensor sensor)
        {
            _sensor = sensor;

            _adapter = new SensorTriggerAdapter();
            // The handler ignores its arguments, so a null sender and null args are enough. Each
            // sensor trigger therefore leads to a live-value update.
            _adapter.TriggerAction = () => _refreshTimer_Tick(null, null);
            sensor.Subscribe(_adapter);
        }

        #endregion

        #region Properties

        public string Name
        {
            get 
            { 
                return _sensor.Name; 
            }
        }

        public int Prescaler
        {
            get;
            set;
        }

        public string LoggingDirectory {  get; set; }

        public string Connection
        {
            get
            {
                return _sensor.Connection;
            }
        }

        public Screen VelroraLiveViewModel
        {
            get { return _liveViewModel; }
            set
            {
                // Skips the notification when the same view model is assigned again.
                if (Equals(value, _liveViewModel)) return;
                _liveViewModel = value;
                NotifyOfPropertyChange(() => VelroraLiveViewModel);
            }
        }

        #endregion

        #region Methods

        public void ScanlistEditor()
        {
            ScanlistEditorViewModel vm = new ScanlistEditorViewModel(_sensor);
            // Opens the editor modally on the same sensor, so a Load in the editor changes this
            // sensor's scan list directly.
            IoC.Get<IWindowManager>().ShowDialog(vm);
        }

        public void DownloadScanlist()
        {
            _sensor.DownloadScanlist();
        }

        public void UploadScanlist()
        {
            _sensor.UploadScanlist();
        }

        public void SaveScanlist()
        {
            _sensor.SaveScanList();
        }

        /// <summary>
        /// Start the Daltavex device.
        /// </summary>
        public void Start()
        {
            _running = true;
            _sensor.Start();

            // The live view is created only on the first Start. Later Starts after a Stop reuse
            // the same rows.
            CreateLiveValues();

            // Screen.Refresh raises change notification for every property, so bindings such as
            // Name and Connection are re-read.
            Refresh();

            // Caliburn.Micro uses CanStart and CanStop as guards for the Start and Stop actions,
            // so these notifications enable and disable the matching controls.
            NotifyOfPropertyChange(() => CanStart);
            NotifyOfPropertyChange(() => CanStop);
        }

        /// <summary>
        /// Stop the Daltavex device.
        /// </summary>
        public void Stop()
        {
            _running = false;
            _sensor.Stop();

            NotifyOfPropertyChange(() => CanStart);
            NotifyOfPropertyChange(() => CanStop);
        }

        public void DeInit()
        {
            // Only disconnects the sensor. _running is left unchanged, so CanStart and CanStop
            // keep their last values.
            _sensor.Disconnect();
        }

        #endregion

        private void CreateLiveValues()
        {
            if (VelroraLiveViewModel == null)
            {
                // Create view for live view.
                VelroraLiveViewModel = new VelroraLiveValuesViewModel(_sensor);
                (VelroraLiveViewModel as ILiveValuesViewModel)?.CreateSignals();
            }
        }

        private void _refreshTimer_Tick(object sender, EventArgs e)
        {
            // Before the first Start the live view is null, and the ?. makes a trigger do nothing.
            // The cast also gives null for a Screen that does not implement ILiveValuesViewModel.
            Execute.OnUIThreadAsync(async () => (VelroraLiveViewModel as ILiveValuesViewModel)?.Update());
        }

        public bool CanStart 
        { 
            get
            {
                return !_running;
            }
        }

        public bool CanStop
        {
            get
            {
                return _running;
            }
        }
    }
}

namespace GALLANIX.DalleNix.ViewModel.Velrora
{
    /// <summary>
    /// Holds one row per scan-list index. The rows are built by CreateSignals and refreshed by
    /// Update.
    /// </summary>
    public class VelroraLiveValuesViewModel : Screen, ILiveValuesViewModel
    {
        #region Constructors

        public VelroraLiveValuesViewModel(VelroraSensor sensor)
        {
            _sensor = sensor;
        }

        #endregion

        public void CreateSignals()
        {
            _values.Clear();
            List<ISignal> signals = _sensor.GetSignals().ToList();
            // Each of the 18 rows gathers nine signals: Adc, Stp and Cap for groups 0, 1 and 2 at
            // that index. Row 5, for example, holds Adc0_5, Stp0_5 and Cap0_5 through Cap2_5, with
            // null wherever a name is missing.
            for (int i = 0; i < 18; ++i)
            {
                List<ISignal> values = new List<ISignal>();
                values.Add(signals.FirstOrDefault(n => n.Name == $"Adc0_{i}"));
                values.Add(signals.FirstOrDefault(n => n.Name == $"Stp0_{i}"));
                values.Add(signals.FirstOrDefault(n => n.Name == $"Cap0_{i}"));
                values.Add(signals.FirstOrDefault(n => n.Name == $"Adc1_{i}"));
                values.Add(signals.FirstOrDefault(n => n.Name == $"Stp1_{i}"));
                values.Add(signals.FirstOrDefault(n => n.Name == $"Cap1_{i}"));
                values.Add(signals.FirstOrDefault(n => n.Name == $"Adc2_{i}"));
                values.Add(signals.FirstOrDefault(n => n.Name == $"Stp2_{i}"));
                values.Add(signals.FirstOrDefault(n => n.Name == $"Cap2_{i}"));
                // Rows are added directly rather than queued to the UI thread, and name and info
                // are passed as their default null.
                _values.Add(new ScanListEntryValuesViewModel(i, name, info, values));
            }
        }

        public ObservableCollection<ScanListEntryValuesViewModel> Signals
        {
            get { return _values; }
        }

        public void Update()
        {
            foreach(var value in _values)
            {
                value.Update();
            }
        }

        #region Fields

        private readonly VelroraSensor _sensor;

        private string name, info;

        private ObservableCollection<ScanListEntryValuesViewModel> _values = new ObservableCollection<ScanListEntryValuesViewModel>();
        

        #endregion
    }
}
