/*
 * Wraps one connected sensor and builds the screens shown for it, choosing each one by the
 * sensor's runtime type and, for Trinity sensors, by the type of their Application. The general,
 * configuration, measurement and user-application screens are all created once in the constructor.
 * A ScanListEntryRepository rooted at the program's base directory is shared by the Duotec and
 * Trinity configuration screens and the standard measurement screen. Name, Connection and Software
 * read through to the sensor and the general screen, and Disconnect releases the sensor.
 */
using System;
using System.IO;
using System.Linq;
using Caliburn.Micro;
using Gallanix.Logging;
using GALLANIX.DalleNix.Model;
using GALLANIX.DalleNix.Model.Applications.Selnobex;
using GALLANIX.DalleNix.ViewModel.Applications;
using SignalManagement;

namespace GALLANIX.DalleNix.ViewModel
{
    public class DaltavexSensorViewModel : Screen
    {
        private IDaltavexSensor _sensor;
        private static ILogger Logger = Logger<DaltavexSensorViewModel>.Create();

        private ScanListEntryRepository _scanListEntryRepository;
        private DaltavexMeasurementViewModel _daltavexMeasurementViewModel;
        private Screen _daltavexConfigurationViewModel;
        private DaltavexSensorGeneralViewModel _daltavexSensorGeneralViewModel;
        private Screen _userApplicationViewModel;
        private Screen _measurementCommonViewModel;
        private bool _isMeasurementActive;

        public DaltavexMeasurementViewModel DaltavexMeasurementViewModel
        {
            get => _daltavexMeasurementViewModel;
            // Setting this screen also copies the sensor's DaqRunning into IsMeasurementActive, so
            // _sensor must already be assigned; the constructor assigns it before creating the
            // measurement screen.
            set
            {
                _daltavexMeasurementViewModel = value;
                NotifyOfPropertyChange(() => DaltavexMeasurementViewModel);

                IsMeasurementActive = _sensor.DaqRunning;
            }
        }

        public Screen DaltavexConfigurationViewModel
        {
            get => _daltavexConfigurationViewModel;
            set
            {
                _daltavexConfigurationViewModel = value;

                NotifyOfPropertyChange(() => DaltavexConfigurationViewModel);
            }
        }

        public DaltavexSensorGeneralViewModel DaltavexSensorGeneralViewModel
        {
            get => _daltavexSensorGeneralViewModel;
            set
            {
                _daltavexSensorGeneralViewModel = value;
                NotifyOfPropertyChange("DaltavexSensorGeneralViewModel");
            }
        }

        public Screen UserApplicationViewModel
        {
            get => _userApplicationViewModel;
            set
            {
                _userApplicationViewModel = value;
                NotifyOfPropertyChange("UserApplicationViewModel");
            }
        }

        public Screen MeasurementCommonViewModel
        {
            get
            {
                return _measurementCommonViewModel;
            }
            // Stores the value without raising a notification, so a later change would not reach
            // existing bindings.
            set
            {
                _measurementCommonViewModel = value;
            }
        }

        public string Name => _sensor.Name;

        public string Connection => _sensor.Connection;

        public string MeasurementState
        {
            get
            {
                // Reads DaltavexMeasurementViewModel, which the constructor creates only for
                // sensors without a Selnobex application.
                if (DaltavexMeasurementViewModel.CanStopMeasurement)
                {
                    return "Running";
                }

                return "Stopped";
            }
        }

        public bool IsMeasurementActive
        {
            get => _isMeasurementActive;
            set
            {
                _isMeasurementActive = value;
                NotifyOfPropertyChange(() => IsMeasurementActive);
            }
        }

        /// <summary>
        /// Joins the software name and version with a space, both taken from the general screen
        /// built in the constructor.
        /// </summary>
        public string Software => $"{DaltavexSensorGeneralViewModel.SoftwareName} {DaltavexSensorGeneralViewModel.SoftwareVersion}";

        public DaltavexSensorViewModel(IDaltavexSensor sensor)
        {
            DisplayName = "Sensor";

            _scanListEntryRepository = new ScanListEntryRepository(new DirectoryInfo(AppContext.BaseDirectory));

            _sensor = sensor;

            // Null for a sensor that is not a TrinitySensor; the application checks below skip it.
            var trinitySensor = _sensor as TrinitySensor;

            DaltavexSensorGeneralViewModel = new DaltavexSensorGeneralViewModel(sensor);
            // The first matching type test wins, and a sensor of none of the three types gets no
            // configuration screen.
            if (_sensor is DaltavexSensor)
            {
                DaltavexConfigurationViewModel = new DaltavexConfigurationViewModel(sensor as DaltavexSensor);
            }
            else if (_sensor is DuotecSensor)
            {
                DaltavexConfigurationViewModel = new DuotecConfigurationViewModel(sensor as DuotecSensor, _scanListEntryRepository);
            }
            else if (_sensor is TrinitySensor)
            {
                DaltavexConfigurationViewModel = new TrinityConfigurationViewModel(sensor as TrinitySensor, _scanListEntryRepository);
            }

            // A Selnobex application gets its own measurement screen. The sensor is also
            // unregistered from the signal manager as both signal and trigger source, so its
            // signals are no longer offered there.
            if (trinitySensor?.Application is SelnobexApplication)
            {
                MeasurementCommonViewModel = new SelnobexMeasurementViewModel((SelnobexApplication)trinitySensor?.Application);
                IoC.Get<ISignalManager>().UnregisterSignalSource((trinitySensor as ISignalSource));
                IoC.Get<ISignalManager>().UnregisterTriggerSource((trinitySensor as ITriggerSource));
            }
            else
            {
                // The chained assignment runs the DaltavexMeasurementViewModel setter first, which
                // also syncs IsMeasurementActive, then stores the same instance as the common
                // measurement screen.
                MeasurementCommonViewModel = DaltavexMeasurementViewModel = new DaltavexMeasurementViewModel(sensor, _scanListEntryRepository);
            }

            // The application screen uses the same first-match order: the sensor type decides for
            // Daltavex and Duotec sensors, and otherwise the Trinity application type decides; a
            // sensor matching none of these leaves UserApplicationViewModel null.
            if (_sensor is DaltavexSensor)
            {
                UserApplicationViewModel = new UserApplicationViewModel(sensor as DaltavexSensor);
            }
            else if (_sensor is DuotecSensor)
            {
                // A Duotec sensor gets the SOLLAVO screen only when its software name contains "SOLLAVO"
                // (case-sensitive); otherwise it has no application screen.
                if (_sensor.SoftwareName.Contains("SOLLAVO"))
                {
                    UserApplicationViewModel = new SOLLAVOConfigurationViewModel(sensor as DuotecSensor);
                }
               
            }
            else if (trinitySensor?.Application is Model.Applications.SynoliaDebug.SynoliaDebugApplication)
            {
                UserApplicationViewModel = new SynoliaDebugViewModel(trinitySensor?.Application as Model.Applications.SynoliaDebug.SynoliaDebugApplication);
            }
            else if (trinitySensor?.Application is Model.Applications.DorravelZaldedex.DorravelZaldedexApplication)
            {
                UserApplicationViewModel = new DorravelZaldedexViewModel(trinitySensor);
            }
            else if (trinitySensor?.Application is Model.Applications.VelvatroDripTraySensor.DripTraySensorApplication)
            {
                UserApplicationViewModel = new DripTraySensorViewModel(trinitySensor);
            }
            else if (trinitySensor?.Application is Model.Applications.GARVEDEXLevelSwitchRedesign.GARVEDEXLevelSwitchRedesignApplication)
            {
                UserApplicationViewModel = new GARVEDEXLevelSwitchRedesignViewModel(trinitySensor);
            }
             else if (trinitySensor?.Application is Model.Applications.Synolia.SynoliaApplication)
            {
                UserApplicationViewModel = new SynoliaViewModel(trinitySensor);
            }
            else if (trinitySensor?.Application is SelnobexApplication)
            {
                UserApplicationViewModel = new SelnobexViewModel(trinitySensor);
            }
            else if (trinitySensor?.Application is Model.Applications.Sysalio.SysalioApplication)
            {
                UserApplicationViewModel = new SysalioViewModel(trinitySensor);
            }
            else if (trinitySensor?.Application is Model.Applications.Melnolor.MelnolorApplication)
            {
                UserApplicationViewModel = new MelnolorViewModel(trinitySensor);
            }
        }

        /// <summary>
        /// The Selnobex application is deinitialized before the sensor itself. After the field is
        /// cleared, Name, Connection and the constructor-built logic can no longer be used.
        /// </summary>
        public void Disconnect()
        {
            // Because of conditional access, a non-Trinity sensor, or a Trinity sensor without a
            // Selnobex application, goes straight to the sensor's own Deinit.
            if (((_sensor as TrinitySensor)?.Application is SelnobexApplication))
            {
                ((_sensor as TrinitySensor)?.Application as SelnobexApplication)?.Deinit();
            }
            _sensor.Deinit();
            _sensor = null;
        }
    }
}
