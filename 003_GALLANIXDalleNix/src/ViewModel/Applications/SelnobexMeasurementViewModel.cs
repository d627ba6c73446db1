/*
 * Binds live results from a Selnobex application to a tabbed view and starts or stops either the
 * raw or the application measurement, depending on the selected tab. The constructor installs four
 * callbacks on the application, and each callback sets a notifying property. Raw batches are split
 * by button number into three collections on the UI thread; the other three callbacks assign on
 * the thread that calls them. IsMeasuring tracks the running state for the view.
 */
using GALLANIX.DalleNix.Model.Applications.Selnobex;
using Caliburn.Micro;
using System.Linq;

namespace GALLANIX.DalleNix.ViewModel.Applications
{

    public class SelnobexMeasurementViewModel : Screen
    {
        private SelnobexApplication _sensor;
        /// <summary>
        /// One collection per button number 0, 1 and 2, each rebuilt on every raw batch.
        /// </summary>
        private BindableCollection<RawData> _rawDatas1;
        private BindableCollection<RawData> _rawDatas2;
        private BindableCollection<RawData> _rawDatas3;
        private BindableCollection<AppData> _appDatas;
        private RawData _rawData;
        private AppData _appData;
        private bool _isMeasuring = false;
        private int _selectedTabIndex = 0;

        public SelnobexConfiguration Configuration { get; }
        public BindableCollection<RawData> RawDatas1
        {
            get { return _rawDatas1; }
            set
            {
                _rawDatas1 = value;
                NotifyOfPropertyChange(() => RawDatas1);
            }
        }

        public BindableCollection<RawData> RawDatas2
        {
            get { return _rawDatas2; }
            set
            {
                _rawDatas2 = value;
                NotifyOfPropertyChange(() => RawDatas2);
            }
        }
        public BindableCollection<RawData> RawDatas3
        {
            get { return _rawDatas3; }
            set
            {
                _rawDatas3 = value;
                NotifyOfPropertyChange(() => RawDatas3);
            }
        }

        public BindableCollection<AppData> AppDatas
        {
            get { return _appDatas; }
            set
            {
                _appDatas = value;
                NotifyOfPropertyChange(() => AppDatas);
            }
        }

        public RawData RawData
        {
            get { return _rawData; }
            set
            {
                _rawData = value;
                NotifyOfPropertyChange(() => RawData);
            }
        }

        public AppData AppData
        {
            get { return _appData; }
            set
            {
                _appData = value;
                NotifyOfPropertyChange(() => AppData);
            }
        }


        public bool IsMeasuring
        {
            get { return _isMeasuring; }
            set
            {
                _isMeasuring = value;
                NotifyOfPropertyChange(() => IsMeasuring);
            }
        }

        public int SelectedTabIndex
        {
            get { return _selectedTabIndex; }
            set
            {
                _selectedTabIndex = value;
                NotifyOfPropertyChange(() => SelectedTabIndex);
            }
        }

        public SelnobexMeasurementViewModel(SelnobexApplication sensor)
        {
            _sensor = sensor;
            // This is a direct cast, so it throws InvalidCastException if the user configuration
            // is not a SelnobexConfiguration.
            Configuration = (SelnobexConfiguration)_sensor.UserConfiguration;
            // These are plain assignments, so they replace any handler the application already
            // had; only the most recently constructed view model receives data.
            _sensor.RawDataReceived = OnRawDataMessage;
            _sensor.TemperatureReceived = OnTemperatureMessage;
            _sensor.AppDataReceived = OnAppDataMessage;
            _sensor.AppTemperatureReceived = OnAppTemperatureMessage;
        }

        private void OnRawDataMessage(BindableCollection<RawData> message)
        {
            //send to UI thread
            Execute.OnUIThread(() =>
            {
                // Each collection is a new object holding the filtered items, so the view rebinds
                // to fresh lists. Items with button numbers other than 0, 1 or 2 are dropped, and
                // an empty batch gives three empty collections. For example, a batch with buttons
                // 0, 2, 2 puts one item in RawDatas1, none in RawDatas2 and two in RawDatas3.
                RawDatas1 = new BindableCollection<RawData>(message.Where(p => p.ButtonNumber == 0));
                RawDatas2 = new BindableCollection<RawData>(message.Where(p => p.ButtonNumber == 1));
                RawDatas3 = new BindableCollection<RawData>(message.Where(p => p.ButtonNumber == 2));
            });
        }

        private void OnTemperatureMessage(RawData message)
        {
            // Unlike the raw batch, this callback and the app callbacks assign without
            // marshalling, so change notifications are raised on whatever thread the application
            // calls from.
            RawData = message;
        }

        private void OnAppDataMessage(BindableCollection<AppData> message)
        {
            // The incoming collection itself is stored, not a copy.
            AppDatas = message;
        }

        private void OnAppTemperatureMessage(AppData message)
        {
            AppData = message;
        }

        /// <summary>
        /// Tab index 0 means raw measurement; any other index selects the application measurement.
        /// </summary>
        public void StartCommon()
        {
            // Start based on selected tab
            if (SelectedTabIndex == 0)
            {
                StartMeasurement();
            }
            else
            {
                StartAppMeasurement();
            }
        }

        /// <summary>
        /// Chooses by the tab index at the time of this call; nothing records which measurement
        /// StartCommon started.
        /// </summary>
        public void StopCommon()
        {
            // Stop based on selected tab
            if (SelectedTabIndex == 0)
            {
                StopMeasurement();
            }
            else
            {
                StopAppMeasurement();
            }
            
        }

        private void StartMeasurement()
        {
            // IsMeasuring is set before the start call and cleared after the stop call, so it
            // stays true for the whole duration of either application call.
            IsMeasuring = true;
            _sensor.StartMeasurement();
        }

        private void StopMeasurement()
        {
            _sensor.StopMeasurement();
            IsMeasuring = false;
        }

        private void StartAppMeasurement()
        {
            IsMeasuring = true;
            _sensor.StartAppMeasurement();
        }

        private void StopAppMeasurement()
        {
            _sensor.StopAppMeasurement();
            IsMeasuring = false;
        }
    }
}
