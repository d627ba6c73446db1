/*
 * Drives the main window of a tool that connects sensors and lab instruments and runs measurements
 * over their signals. The constructor loads configurations, registers trigger sources, builds
 * configured devices and fills the menus. Menu commands then call Create methods that open a
 * connection, wrap the device in a view model and add it to a device or sensor collection. In most
 * cases an Update on each MeasurementViewModel follows, so its signal list matches the devices
 * present. _usedComPorts is shared by the menu builders, the Create methods and Remove, and keeps
 * the ports it lists out of the port menus. Visualizations share one reusable slot.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using Caliburn.Micro;
using ClimateContoller;
using GALLANIX.DalleNix.Model;
using GALLANIX.DalleNix.Model.Applications.SynoliaDebug;
using GALLANIX.DalleNix.Model.Velrora;
using GALLANIX.DalleNix.Model.Fenririo;
using GALLANIX.DalleNix.Model.Renvenia;
using GALLANIX.DalleNix.Model.GarraRa;
using GALLANIX.DalleNix.Model.Structures;
using GALLANIX.DalleNix.Model.TouchThroughMetal;
using GALLANIX.DalleNix.Properties;
using GALLANIX.DalleNix.ViewModel.Applications;
using GALLANIX.DalleNix.ViewModel.Devices;
using GALLANIX.DalleNix.ViewModel.Velrora;
using GALLANIX.DalleNix.ViewModel.Fenririo;
using GALLANIX.DalleNix.ViewModel.Renvenia;
using GALLANIX.DalleNix.ViewModel.GarraRa;
using GALLANIX.DalleNix.ViewModel.Testbenches;
using GALLANIX.DalleNix.ViewModel.Visualizations;
using Gallanix.Components.Keyence;
using Gallanix.Components.Keysight;
using Gallanix.Components.RS;
using Gallanix.Equipment.Hameg;
using Gallanix.Equipment.Korad;
using Gallanix.Equipment.LevelControl;
using Gallanix.Equipment.Rigol;
using Gallanix.Equipment.USB6001;
using Gallanix.Equipment.JalsaRa;
using Gallanix.Framework.Xcp.Protocol;
using Gallanix.Framework.Xcp.Transport;
using Gallanix.Logging;
using DorbeVia;
using LinearSlideController.MDrive;
using MDriveLib.Drive;
using NModbus;
using RemoteMonitoring;
using SignalManagement;
using UniversalRobots;

namespace GALLANIX.DalleNix.ViewModel
{
    public class ShellViewModel : Screen, IShellViewModel
    {
        #region fields

        /// <summary>
        /// Port names claimed by open devices. UpdateSensorMenuItems and AddSensorMenuItem subtract
        /// this list from the system's port names, so a claimed port vanishes from every port menu
        /// on the next rebuild. Entries come from the sensor menu commands and from CreateSlide and
        /// the other two creators fed by the instrument port menus. Remove, the visualization
        /// teardowns and a failed CreateDaltavexSensor take them out again. List.Remove drops only
        /// the first matching entry.
        /// </summary>
        private readonly List<string> _usedComPorts = new List<string>();
        /// <summary>
        /// Sensor tiles in the order they are displayed. The SensorScreensMenu getter rebuilds this
        /// from _sensorscreensmenu on every read, and MoveItem reorders it in place.
        /// </summary>
        private BindableCollection<Screen> _sensorscreens = new BindableCollection<Screen>();
        /// <summary>
        /// Every registered sensor tile, in the order it was added. The display order lives in
        /// _sensorscreens, not here.
        /// </summary>
        private BindableCollection<Screen> _sensorscreensmenu = new BindableCollection<Screen>();
        /// <summary>
        /// Auxiliary counterparts of the two sensor lists. _auxillaryscreensmenu holds every
        /// registered instrument, measurement and tool tile. _auxillaryscreens holds the display
        /// order that the AuxillaryScreensMenu getter merges into.
        /// </summary>
        private BindableCollection<Screen> _auxillaryscreensmenu = new BindableCollection<Screen>();
        private BindableCollection<Screen> _auxillaryscreens = new BindableCollection<Screen>();
        /// <summary>
        /// Grid widths for the two tile areas, both starting at two columns. The row counts stay 0
        /// until the matching Columns setter runs and computes them.
        /// </summary>
        private int _columnssensor = 2;
        private int _columnsaux = 2;
        /// <summary>
        /// Holds only the XCP protocol created last. CortecFactory, CreateTTMSensor,
        /// SynoliaSensorDebug and CreateSensor each overwrite it with their own. CreateSensor
        /// relies on it still pointing at the protocol it just started when it calls Deinit on
        /// failure.
        /// </summary>
        private XcpProtocol _xcp;
        private Screen _daltavexSensorViewModel;
        private Screen _selectedMeasurement;
        private Screen _selectedDevice;
        private bool _isDetecting;
        private bool _isAutoStartWindowVisible;

        private int _rowssensor;
        private int _rowsaux;
        private RemoteMonitor monitor;
        /// <summary>
        /// Counter behind the default names given by CreateMeasurement. It only grows, so a default
        /// name is not handed out again after its measurement is removed.
        /// </summary>
        private int _measurementIndex;
        /// <summary>
        /// Ticks every 500 ms on the dispatcher it was created on. Each tick refreshes the clock,
        /// the running times of the measurements and the selected device.
        /// </summary>
        private DispatcherTimer _refreshTimer;
        private Screen _visualization;
        /// <summary>
        /// One logger for the whole class, created by the static initializer when the type is first
        /// used.
        /// </summary>
        private static ILogger Logger = Logger<ShellViewModel>.Create();
        #endregion

        #region Properties
        /// <summary>
        /// The device tile the user has selected. When it implements ILiveUpdateable, the refresh
        /// timer calls its Update on every tick, so only the selected device gets these live
        /// updates.
        /// </summary>
        public Screen SelectedDevice
        {
            get
            {
                return _selectedDevice;
            }
            set
            {
                _selectedDevice = value;
                NotifyOfPropertyChange("SelectedDevice");
            }
        }

        #region AutoDetection

        public bool IsDetecting
        {
            get { return _isDetecting; }
            set
            {
                _isDetecting = value;
                NotifyOfPropertyChange(() => IsDetecting);
            }
        }


        /// <summary>
        /// Bound visibility of the auto-detect window. AutoDetectStart shows it;
        /// CloseAutoDetectWindow and AutoConnect hide it.
        /// </summary>
        public bool IsAutoStartWindowVisible
        {
            get { return _isAutoStartWindowVisible; }
            set
            {
                _isAutoStartWindowVisible = value;
                NotifyOfPropertyChange(() => IsAutoStartWindowVisible);
            }
        }

        /// <summary>
        /// Ports found by the auto-detect scan, each with the name of the device reported on it and
        /// a CanConnect flag the user toggles. The property has no initializer, so the loops over
        /// it need it assigned first. Replacing it raises no change notification.
        /// </summary>
        public ObservableCollection<ComPortData> USBDevices { get; set; }

        #endregion

        /// <summary>
        /// Instruments and auxiliary devices; sensor tiles go to DaltavexSensorViewModels instead.
        /// </summary>
        public ObservableCollection<Screen> DeviceViewModels { get; set; } = new ObservableCollection<Screen>();


        /// <summary>
        /// Sensor tiles from connected sensors and debug applications. Remove and the visualization
        /// teardowns take tiles out of it. Closing stops the measurements of its
        /// DaltavexSensorViewModel entries.
        /// </summary>
        public ObservableCollection<Screen> DaltavexSensorViewModels { get; set; } =
            new ObservableCollection<Screen>();


        /// <summary>
        /// Holds MeasurementViewModels and the one TimeMultiplexedMeasurementViewModel; code that
        /// updates measurements skips entries that are not MeasurementViewModel.
        /// </summary>
        public ObservableCollection<Screen> MeasurementViewModels { get; set; } =
            new ObservableCollection<Screen>();

        public BindableCollection<Screen> SensorScreens
        {
            get { return _sensorscreens; }
            set
            {
                _sensorscreens = value;
                NotifyOfPropertyChange(() => SensorScreens);
            }
        }

        public BindableCollection<Screen> SensorScreensMenu
        {
            get
            {
                // Reading this property has a side effect. It replaces SensorScreens with a new
                // collection that keeps the current display order and appends every registered
                // tile not yet shown. Enumerable.Union with default equality keeps any tile from
                // appearing twice. Example: displayed [A, C] and registered [A, B, C] give
                // displayed [A, C, B]. A tile added to the returned list reaches SensorScreens
                // only on the next read. The setter replaces the menu list without touching
                // SensorScreens.
                SensorScreens =
                    new BindableCollection<Screen>(
                        SensorScreens.Union(_sensorscreensmenu).ToList());
                return _sensorscreensmenu;
            }
            set
            {
                _sensorscreensmenu = value;
                NotifyOfPropertyChange(() => SensorScreensMenu);
            }
        }


        public BindableCollection<Screen> AuxillaryScreensMenu
        {
            get
            {
                // Same merge for the auxiliary area. Each read appends newly registered tiles to
                // AuxillaryScreens in registration order and raises its change notification. A
                // tile added to the returned list is shown only after the next read.
                AuxillaryScreens =
                    new BindableCollection<Screen>(
                        AuxillaryScreens.Union(_auxillaryscreensmenu).ToList());
                return _auxillaryscreensmenu;
            }
            set
            {
                _auxillaryscreensmenu = value;
                NotifyOfPropertyChange(() => AuxillaryScreensMenu);
            }
        }

        public BindableCollection<Screen> AuxillaryScreens
        {
            get { return _auxillaryscreens; }
            set
            {
                _auxillaryscreens = value;
                NotifyOfPropertyChange(() => AuxillaryScreens);
            }
        }

        public Screen SelectedMeasurement
        {
            get { return _selectedMeasurement; }
            set
            {
                _selectedMeasurement = value;
                NotifyOfPropertyChange("SelectedMeasurement");
            }
        }

        public ObservableCollection<MenuItem> SensorComPorts { get; set; } = new ObservableCollection<MenuItem>();

        public ObservableCollection<MenuItem> GarvedexSensorComPorts { get; set; } =
            new ObservableCollection<MenuItem>();

        public ObservableCollection<MenuItem> BradavelSensorComPorts { get; set; } =
            new ObservableCollection<MenuItem>();

        public ObservableCollection<MenuItem> CallavikComPorts { get; set; } =
            new ObservableCollection<MenuItem>();

        public ObservableCollection<MenuItem> RangingComPorts { get; set; } =
            new ObservableCollection<MenuItem>();

        public ObservableCollection<MenuItem> TalraroSensorComPorts { get; set; } =
            new ObservableCollection<MenuItem>();

        /// <summary>
        /// This list and the sensor and balance port lists beside it are cleared and refilled by
        /// UpdateSensorMenuItems, with one entry per free port. Each entry's command opens its
        /// device on that port.
        /// </summary>
        public ObservableCollection<MenuItem> SlideComPorts { get; set; } =
            new ObservableCollection<MenuItem>();

        public ObservableCollection<MenuItem> SensirionComPorts { get; set; } = new ObservableCollection<MenuItem>();
        public ObservableCollection<MenuItem> KernComPorts { get; set; } = new ObservableCollection<MenuItem>();
        public ObservableCollection<MenuItem> FillLeveDaqs { get; set; } = new ObservableCollection<MenuItem>();
        /// <summary>
        /// Filled once in the constructor, with one entry per climate chamber type.
        /// </summary>
        public ObservableCollection<MenuItem> ClimateChambers { get; set; } = new ObservableCollection<MenuItem>();
        /// <summary>
        /// Filled by LoadEvaluations. The fixed entries come first, followed by one entry per
        /// stored visualization configuration.
        /// </summary>
        public ObservableCollection<MenuItem> Visualizations { get; set; } = new ObservableCollection<MenuItem>();
        public bool DevicesEnabled { get; set; } = true;
        public bool SettingsEnabled { get; set; } = true;
        /// <summary>
        /// Top-level sensor menu, rebuilt by UpdateSensorMenuItems through AddSensorMenuItem.
        /// Entries appear in the order of those calls.
        /// </summary>
        public ObservableCollection<MenuItem> SensorMenuItems { get; set; } = new ObservableCollection<MenuItem>();

        public int ColumnsSensor
        {
            get { return _columnssensor; }
            set
            {
                _columnssensor = value;
                // Rows are the tile count divided by the column count, rounded up. Example: 5
                // sensor tiles in 3 columns give (4 / 3) + 1 = 2 rows. With no tiles, -1 / 3
                // truncates to 0, which gives 1 row. Reading SensorScreensMenu here also runs its
                // merge. A column count of 0 throws DivideByZeroException.
                RowsSensor = ((SensorScreensMenu.Count - 1) / _columnssensor) + 1;

                NotifyOfPropertyChange(() => ColumnsSensor);
            }
        }


        public int RowsSensor
        {
            get { return _rowssensor; }
            set
            {
                _rowssensor = value;
                NotifyOfPropertyChange(() => RowsSensor);
            }
        }

        public int ColumnsAux
        {
            get { return _columnsaux; }
            set
            {
                _columnsaux = value;
                // Same rounded-up row count for the auxiliary area. Example: 7 tiles in 2 columns
                // give (6 / 2) + 1 = 4 rows.
                RowsAux = ((AuxillaryScreensMenu.Count - 1) / _columnsaux) + 1;
                NotifyOfPropertyChange(() => ColumnsAux);
            }
        }

        public int RowsAux
        {
            get { return _rowsaux; }
            set
            {
                _rowsaux = value;
                NotifyOfPropertyChange(() => RowsAux);
            }
        }

        /// <summary>
        /// Computed on every read from the local clock, in the current culture's long time format.
        /// The view re-reads it only when the refresh timer raises the change.
        /// </summary>
        public string Time
        {
            get { return DateTime.Now.ToLongTimeString(); }
        }

        #endregion

        #region Constructor

        public ShellViewModel()
        {
            try
            {
                // The window title carries the executing assembly's version. If reading it throws,
                // the title falls back to the plain product name.
                Assembly assembly = Assembly.GetExecutingAssembly();

                DisplayName = $"GALLANIX Sensor Toolsuite - v{assembly.GetName().Version}";
            }
            catch
            {
                DisplayName = "GALLANIX Sensor Toolsuite";
            }

            Logger.Info("ShellViewModel created");

            // Three periodic trigger sources, at 0.1 s, 1 s and 10 s. They are registered with the
            // signal manager before any device is built, so measurements can offer them. The 0.1 s
            // source is also handed to LoadDevices for the endurance test benches.
            var _triggerSource = new TimeTrigger(TimeSpan.FromMilliseconds(100), "0.1s");
            var _trigger1s = new TimeTrigger(TimeSpan.FromSeconds(1), "1s");
            var _trigger10s = new TimeTrigger(TimeSpan.FromSeconds(10), "10s");

            // Configurations are loaded first, because LoadDevices, LoadEvaluations and the
            // instrument creators all read them through GetConfigurations.
            IoC.Get<ConfigurationManager>().LoadConfigurations();

            IoC.Get<ISignalManager>()
                .RegisterTriggerSource(_triggerSource);
            IoC.Get<ISignalManager>()
                .RegisterTriggerSource(_trigger1s);
            IoC.Get<ISignalManager>()
                .RegisterTriggerSource(_trigger10s);

            // LoadDevices has to run before CreatePipettingTestbench at the end of the
            // constructor, which looks for a robot that LoadDevices may have created.
            LoadDevices(_triggerSource);
            RefreshComports();
            // The serial chamber entry always opens COM1. An exception while opening the port is
            // not caught anywhere in this class.
            ClimateChambers.Add(new MenuItem()
            {
                Header = "Vötsch",
                DelegateCommand = new DelegateCommand(() => { CreateVoetschClimateChamber("COM1"); })
            });
            // The Espec chamber is reached over TCP at the address the prompt asks for.
            ClimateChambers.Add(new MenuItem()
            {
                Header = "Espec",
                DelegateCommand = new DelegateCommand(() =>
                {
                    // QueryIp returns null when the dialog is cancelled, and then no chamber is
                    // created.
                    var address = QueryIp();
                    if (address != null)
                    {
                        CreateEspecClimateChamber(address);
                    }
                })
            });

            LoadEvaluations();
            // The timer is started before the rest of the setup. DispatcherTimer ticks are queued
            // on its dispatcher, so when this runs on the UI thread the first tick cannot fire
            // until the constructor returns.
            _refreshTimer = new DispatcherTimer();
            _refreshTimer.Interval = TimeSpan.FromMilliseconds(500);
            _refreshTimer.Tick += _refreshTimer_Tick;
            _refreshTimer.Start();
            InitCalculatedSignals();

            // The calculated-signal step above checks its file with FileInfo.Exists, which is
            // false when the directory is missing. That step is therefore skipped rather than
            // failing before these directories exist.
            if (!Directory.Exists(Settings.Default.ConfigurationDirectory))
            {
                Directory.CreateDirectory(Settings.Default.ConfigurationDirectory);
            }

            if (!Directory.Exists(Settings.Default.LoggingDirectory))
            {
                Directory.CreateDirectory(Settings.Default.LoggingDirectory);
            }

            // Each saved generic device definition is recreated with its name and signal list
            // through the same path as the dialog-driven creator.
            FileInfo genericDeviceConfigFile =
                new FileInfo(Path.Combine(Settings.Default.ConfigurationDirectory, "GenericDevices.xml"));
            if (genericDeviceConfigFile.Exists)
            {
                foreach (var item in GenericDeviceList.Load(genericDeviceConfigFile.FullName))
                {
                    CreateGenericDevice(item.Name, item.GenericSignalList);
                }
            }

            // Remote monitoring and the value observers are configured only when their files
            // exist; otherwise these calls are skipped.
            string monitorFile = Path.Combine(Settings.Default.ConfigurationDirectory, "RemoteMonitor.xml");
            if (File.Exists(monitorFile))
            {
                IoC.Get<IRemoteMonitor>().Configure(monitorFile);
            }

            FileInfo observerConfigFile =
                new FileInfo(Path.Combine(Settings.Default.ConfigurationDirectory, "Observers.xml"));
            if (observerConfigFile.Exists)
            {
                IoC.Get<SignalObserver>().Configure(IoC.Get<ISignalManager>(),
                    ValueObservers.Load(observerConfigFile.FullName));
            }


            // Also builds SensorMenuItems: Auto Detect and the sensors connected by port.
            UpdateSensorMenuItems();

            // This constructor starts only the 0.1 s source, and only after every device and menu
            // is in place.
            _triggerSource.StartTrigger();
            // Runs last, so any robot created by LoadDevices is already in DeviceViewModels.
            CreatePipettingTestbench();
        }

        #endregion

        #region PipettingTestbench

        private void CreatePipettingTestbench()
        {
            Robot robot = null;

            // Takes the first RobotViewModel. With several robots configured, only the first gets
            // a testbench; with none, the method adds nothing.
            var rvm = DeviceViewModels.OfType<RobotViewModel>().FirstOrDefault();
            if (rvm != null)
                robot = rvm.Robot;

            if (robot != null)
            {
                var pipettingTestbenchViewModel =
                    new PipettingTestbenchViewModel(robot);
                DeviceViewModels.Add(pipettingTestbenchViewModel);
                AuxillaryScreensMenu.Add(pipettingTestbenchViewModel);

                // Each MeasurementViewModel re-reads the available signal sources so that the new
                // device can be selected in it. The as-cast skips the time-multiplexed entry,
                // which is not a MeasurementViewModel. The same refresh follows most additions in
                // this class.
                foreach (var screen in MeasurementViewModels)
                {
                    (screen as MeasurementViewModel)?.Update();
                }
            }
        }

        #endregion

        #region DevicesOnLoad

        private void LoadDevices(TimeTrigger trigger0_1s)
        {
            #region LevelController

            // Each block below builds one device per stored configuration of its type. A failure
            // in one configuration shows a message and the loop moves on, so one unreachable
            // instrument stops neither the other devices nor the constructor.
            foreach (var configuration in IoC.Get<ConfigurationManager>().GetConfigurations<LevelControllerConfiguration>())
            {
                try
                {
                    // Init runs before the tile is added, so a device whose Init throws never
                    // appears in any collection.
                    var fillLevelViewModel = new FillLevelViewModel(new LevelController(configuration));
                    fillLevelViewModel.Init();
                    DeviceViewModels.Add(fillLevelViewModel);
                    AuxillaryScreensMenu.Add(fillLevelViewModel);
                    foreach (var screen in MeasurementViewModels)
                    {
                        (screen as MeasurementViewModel)?.Update();
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show(
                        $"Error creating device from configuration {configuration}: {e.Message}");
                }
            }

            #endregion
            #region EnduranceTestBench

            foreach (var configuration in IoC.Get<ConfigurationManager>()
                         .GetConfigurations<EnduranceTestBenchConfiguration>())
            {
                try
                {
                    var enduranceTestBench = new EnduranceTestBench(configuration);
                    // The bench is subscribed to the 0.1 s trigger passed in by the constructor,
                    // which starts that trigger only after all devices exist.
                    trigger0_1s.Subscribe(enduranceTestBench);
                    var enduranceTestBenchViewModel = new EnduranceTestBenchViewModel(enduranceTestBench);
                    DeviceViewModels.Add(enduranceTestBenchViewModel);
                    AuxillaryScreensMenu.Add(enduranceTestBenchViewModel);
                    foreach (var screen in MeasurementViewModels)
                    {
                        (screen as MeasurementViewModel)?.Update();
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show(
                        $"Error creating device from configuration {configuration}: {e.Message}");
                }
            }

            #endregion
            #region USB 6001

            foreach (var configuration in IoC.Get<ConfigurationManager>().GetConfigurations<USB6001DeviceConfiguration>())
            {
                try
                {
                    var usb6001Device = new USB6001Device(configuration);
                }
                catch (Exception e)
                {
                    MessageBox.Show(
                        $"Error creating device from configuration {configuration}: {e.Message}");
                }
            }

            #endregion

            #region HMS3010

            foreach (var configuration in IoC.Get<ConfigurationManager>().GetConfigurations<HMS3010Configuration>())
            {
                try
                {
                    // The next blocks follow one pattern: build the instrument from its
                    // configuration, wrap it in its view model, add it to DeviceViewModels and the
                    // auxiliary menu, then refresh the measurements.
                    var device = new HMS3010ViewModel(new HMS3010(configuration));
                    DeviceViewModels.Add(device);
                    AuxillaryScreensMenu.Add(device);
                    foreach (var screen in MeasurementViewModels)
                    {
                        (screen as MeasurementViewModel)?.Update();
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show(
                        $"Error creating device from configuration {configuration}: {e.Message}");
                }
            }

            #endregion

            #region KA3005P

            foreach (var configuration in IoC.Get<ConfigurationManager>().GetConfigurations<KA3005PConfiguration>())
            {
                try
                {
                    var device = new KA3005PViewModel(new KA3005P(configuration));
                    DeviceViewModels.Add(device);
                    AuxillaryScreensMenu.Add(device);
                    foreach (var screen in MeasurementViewModels)
                    {
                        (screen as MeasurementViewModel)?.Update();
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show(
                        $"Error creating device from configuration {configuration}: {e.Message}");
                }
            }

            #endregion

            #region DP832Configuration

            foreach (var configuration in IoC.Get<ConfigurationManager>().GetConfigurations<DP832Configuration>())
            {
                try
                {
                    var device = new DP832ViewModel(new DP832(configuration));
                    DeviceViewModels.Add(device);
                    AuxillaryScreensMenu.Add(device);
                    foreach (var screen in MeasurementViewModels)
                    {
                        (screen as MeasurementViewModel)?.Update();
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show(
                        $"Error creating device from configuration {configuration}: {e.Message}");
                }
            }

            #endregion

            #region HMS8123Configuration

            foreach (var configuration in IoC.Get<ConfigurationManager>().GetConfigurations<HMS8123Configuration>())
            {
                try
                {
                    var device = new HMS8123ViewModel(new HMS8123(configuration));
                    DeviceViewModels.Add(device);
                    AuxillaryScreensMenu.Add(device);
                    foreach (var screen in MeasurementViewModels)
                    {
                        (screen as MeasurementViewModel)?.Update();
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show(
                        $"Error creating device from configuration {configuration}: {e.Message}");
                }
            }

            #endregion

            #region DorbeViaConfiguration

            foreach (var configuration in IoC.Get<ConfigurationManager>().GetConfigurations<DorbeViaConfiguration>())
            {
                try
                {
                    // The cast repeats the loop's type. DeviceType selects the module, by exact
                    // string match. A type matching none of the three strings creates nothing and
                    // shows no message.
                    var c = configuration as DorbeViaConfiguration;
                    {
                        if (c.DeviceType == "ET2261")
                        {
                            // The ET creators catch and show their own connection errors, so the
                            // catch below sees only errors raised before they run. An empty
                            // IpAddress makes them prompt the user for an address.
                            CreateET2261(c.IpAddress);
                        }

                        if (c.DeviceType == "ET7226")
                        {
                            CreateET7226(c.IpAddress);
                        }

                        if (c.DeviceType == "ET2255")
                        {
                            CreateET2255(c.IpAddress);
                        }
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show(
                        $"Error creating device from configuration {configuration}: {e.Message}");
                }
            }

            #endregion

            #region RobotConfiguration

            foreach (var configuration in IoC.Get<ConfigurationManager>().GetConfigurations<RobotConfiguration>())
            {
                try
                {
                    // Robots are built last. CreatePipettingTestbench later picks the first
                    // RobotViewModel from DeviceViewModels.
                    var device = new RobotViewModel(new Robot(configuration));
                    DeviceViewModels.Add(device);
                    AuxillaryScreensMenu.Add(device);
                    foreach (var screen in MeasurementViewModels)
                    {
                        (screen as MeasurementViewModel)?.Update();
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show(
                        $"Error creating device from configuration {configuration}: {e.Message}");
                }
            }

            #endregion
        }

        #endregion

        /// <summary>
        /// Opens the remote-monitoring configuration as a modal dialog and blocks until it closes.
        /// </summary>
        public void ConfigureMonitoring()
        {
            IoC.Get<IWindowManager>().ShowDialog(new RemoteMonitorConfigurationViewModel());
        }

        public void CreateTimeMultiplexedMeasurement()
        {
            // At most one time-multiplexed measurement exists, and the check compares exact types.
            // The first call inserts it at index 0 so it leads the list. Later calls only ask the
            // existing one to refresh its devices.
            if (MeasurementViewModels.All(m => m.GetType() != typeof(TimeMultiplexedMeasurementViewModel)))
            {
                var tmm = new TimeMultiplexedMeasurementViewModel();
                MeasurementViewModels.Insert(0, tmm);
            }
            else
            {
                if (MeasurementViewModels.OfType<TimeMultiplexedMeasurementViewModel>().Any())
                {
                    MeasurementViewModels.OfType<TimeMultiplexedMeasurementViewModel>().First().RefreshDevices();
                }
            }
        }

        private void InitCalculatedSignals()
        {
            // Calculated signals are built only when the definition file exists. The resulting
            // device is added like any other auxiliary device and refreshes the measurements.
            var calcSignalFile = new FileInfo(Path.Combine(Settings.Default.ConfigurationDirectory, @"calculatedsignals.xml"));
            if (calcSignalFile.Exists)
            {
                CalculatedSignalDeviceViewModel cdvm =
                    new CalculatedSignalDeviceViewModel(
                        new CalculatedSignalDevice(CalculatedSignalDefinitions.Load(calcSignalFile.FullName)));
                DeviceViewModels.Add(cdvm);
                AuxillaryScreensMenu.Add(cdvm);
                foreach (var screen in MeasurementViewModels)
                {
                    (screen as MeasurementViewModel)?.Update();
                }
            }
        }

        private void _refreshTimer_Tick(object sender, EventArgs e)
        {
            // Time has no backing field, so raising the change is what makes the clock label read
            // a new value.
            NotifyOfPropertyChange(() => Time);

            // Raised on every screen in the list, including the time-multiplexed one. The property
            // name is taken from MeasurementViewModel.
            foreach (Screen screen in MeasurementViewModels)
            {
                screen.NotifyOfPropertyChange(nameof(MeasurementViewModel.TimeRunning));
            }

            // Only the selected device is polled, every 500 ms, and only when it implements
            // ILiveUpdateable.
            if (SelectedDevice != null && SelectedDevice is ILiveUpdateable)
            {
                ((ILiveUpdateable)SelectedDevice).Update();
            }
        }

        #region ClimateChamber

        private void CreateVoetschClimateChamber(string comPort)
        {
            // Runs at 115200 baud with a carriage return as line end. The port is opened here and
            // handed to the controller, which is registered as a signal source before the view
            // model exists, so the measurement refresh below can list it.
            var serialPort = new SerialPort(comPort, 115200) { NewLine = "\r" };
            serialPort.Open();
            var voetsche = new ClimateContoller.Voetsch(serialPort);
            IoC.Get<ISignalManager>().RegisterSignalSource(voetsche);
            var climateChamberViewModel = new ClimateChamberViewModel(voetsche);
            climateChamberViewModel.Connection = comPort;
            DeviceViewModels.Add(climateChamberViewModel);
            AuxillaryScreensMenu.Add(climateChamberViewModel);
            foreach (var screen in MeasurementViewModels)
            {
                (screen as MeasurementViewModel)?.Update();
            }
        }

        /// <summary>
        /// Every chamber created over TCP, kept so Closing can close each one on exit.
        /// </summary>
        private List<Espec> _especs = new List<Espec>();

        private void CreateEspecClimateChamber(string address)
        {
            // Connect runs before the protocol and controller are built. If it throws, nothing is
            // registered, added or kept in the list.
            IEspecTransport transport = new EspecTcpTransport(address);
            transport.Connect();
            var protocol = new ClimateContoller.EspecProtocol(transport);
            var espec = new ClimateContoller.Espec(protocol);
            _especs.Add(espec);
            IoC.Get<ISignalManager>().RegisterSignalSource(espec);
            var climateChamberViewModel = new ClimateChamberViewModel(espec);
            climateChamberViewModel.Connection = address;
            DeviceViewModels.Add(climateChamberViewModel);
            AuxillaryScreensMenu.Add(climateChamberViewModel);
            foreach (var screen in MeasurementViewModels)
            {
                (screen as MeasurementViewModel)?.Update();
            }
        }

        #endregion

        #region SensorViewmodel Methods

        private void UpdateSensorMenuItems()
        {
            SlideComPorts.Clear();
            SensirionComPorts.Clear();
            KernComPorts.Clear();

            // Free ports are the system's port names minus _usedComPorts. Example: system ports
            // COM3, COM4 and COM5 with COM4 claimed give entries for COM3 and COM5 only.
            List<string> ports = SerialPort.GetPortNames().ToList();
            ports.RemoveAll(c => _usedComPorts.Contains(c));


            // The foreach variable is fresh on each iteration, so each command's lambda opens its
            // own port. These three creators claim the port themselves when they succeed.
            foreach (var comPort in ports)
            {
                SlideComPorts.Add(new MenuItem()
                {
                    Header = comPort,
                    DelegateCommand = new DelegateCommand(() => { CreateSlide(comPort); }),
                    CommandParameter = comPort
                });

                SensirionComPorts.Add(new MenuItem()
                {
                    Header = comPort,
                    DelegateCommand = new DelegateCommand(() => { CreateSensirionDevice(comPort); }),
                    CommandParameter = comPort
                });

                KernComPorts.Add(new MenuItem()
                {
                    Header = comPort,
                    DelegateCommand = new DelegateCommand(() => { CreateKernDevice(comPort); }),
                    CommandParameter = comPort
                });
            }

            // Auto Detect, then one entry per sensor that is connected by port (a sub-item per free port).
            SensorMenuItems.Clear();

            // Menu order follows these calls. Each AddSensorMenuItem queries the port names again,
            // so the sub-items match the free ports at this moment. A port plugged in later
            // appears only after the next rebuild.
            AddSensorMenuItem("Auto Detect", AutoDetectStart);
            AddSensorMenuItem("Bradavel", CreateBradavelSensor);
            AddSensorMenuItem("Bubble", CreateBubbleSensor);
            AddSensorMenuItem("Callavik", CreateCallavikSensor);
            AddSensorMenuItem("CorTec", CreateCorTecSensor);
            AddSensorMenuItem("Cortec STM32", CreateCortecSTM32Sensor);
            AddSensorMenuItem("DOA", CreateDOA);
            AddSensorMenuItem("Dorravel Zaldedex", CreateDorravelZaldedexSensor);
            AddSensorMenuItem("Fenririo Debug", CreateFenririoDebugSensor);
            AddSensorMenuItem("Garvedex", CreateStandardGarvedexSensor);
            AddSensorMenuItem("Garvedex Callavik", CreateCallavikGarvedexSensor);
            AddSensorMenuItem("MagnetBox", CreateMagnetBox);
            AddSensorMenuItem("Ranging", CreateRangingSensor);
            AddSensorMenuItem("Synolia Debug", SynoliaSensorDebug);
            AddSensorMenuItem("Talraro", CreateTalraroSensor);
            AddSensorMenuItem("Touch Through Metal", CreateTTMSensor);
            AddSensorMenuItem("Velrora", CreateVelroraSensor);
        }

        public void CreateSettingsView()
        {
            SettingsViewModel settingsView = new SettingsViewModel();
            // A new view model is built on every call but added only where no settings tile exists
            // yet, so repeated clicks leave a single tile. The second add puts it into the
            // displayed list at once, instead of waiting for the next menu read. Union then keeps
            // it from appearing twice.
            if (!AuxillaryScreensMenu.OfType<SettingsViewModel>().Any())
            {
                AuxillaryScreensMenu.Add(settingsView);
            }

            if (!AuxillaryScreens.OfType<SettingsViewModel>().Any())
            {
                AuxillaryScreens.Add(settingsView);
            }
        }

        public void CreateHelpView()
        {
            // Same once-only handling as CreateSettingsView, applied to the help tile.
            HelpViewModel helpView = new HelpViewModel();
            if (!AuxillaryScreensMenu.OfType<HelpViewModel>().Any())
            {
                AuxillaryScreensMenu.Add(helpView);
            }

            if (!AuxillaryScreens.OfType<HelpViewModel>().Any())
            {
                AuxillaryScreens.Add(helpView);
            }
        }

        /// <summary>
        /// Sensor tiles go to DaltavexSensorViewModels and the sensor menu. An exception from the
        /// sensor constructor propagates to the caller.
        /// </summary>
        private void CreateVelroraSensor(string comport)
        {
            var velrora = new VelroraViewModel(new VelroraSensor(comport));
            DaltavexSensorViewModels.Add(velrora);
            SensorScreensMenu.Add(velrora);
            foreach (var screen in MeasurementViewModels)
            {
                (screen as MeasurementViewModel)?.Update();
            }
        }

        private void CreateFenririoSensor(string comport)
        {
            var fenririo =
                new FenririoViewModel(new FenririoSensor(comport));
            DaltavexSensorViewModels.Add(fenririo);
            SensorScreensMenu.Add(fenririo);
            foreach (var screen in MeasurementViewModels)
            {
                (screen as MeasurementViewModel)?.Update();
            }
        }

        private void CreateFenririoDebugSensor(string comport)
        {
            FenririoDebugSensor fds = new FenririoDebugSensor(comport);
            var fenririo =
                new FenririoDebugViewModel(fds);
            DaltavexSensorViewModels.Add(fenririo);
            SensorScreensMenu.Add(fenririo);
            foreach (var screen in MeasurementViewModels)
            {
                (screen as MeasurementViewModel)?.Update();
            }
        }

        private void CreateRenveniaSensor(string comport)
        {
            var renvenia =
                new RenveniaViewModel(new RenveniaSensor(comport));
            DaltavexSensorViewModels.Add(renvenia);
            SensorScreensMenu.Add(renvenia);
            foreach (var screen in MeasurementViewModels)
            {
                (screen as MeasurementViewModel)?.Update();
            }
        }

        private void CreateApparatebau(string comport)
        {
            // Init runs before the view model exists. An exception from it propagates to the
            // caller with nothing added. In the auto-connect loops, that ends the loop for the
            // remaining ports.
            var apparatebau = new Apparatebau(comport);
            apparatebau.Init();
            var apparateViewModel = new ApparatebauViewModel(apparatebau);
            DaltavexSensorViewModels.Add(apparateViewModel);
            SensorScreensMenu.Add(apparateViewModel);
            foreach (var screen in MeasurementViewModels)
            {
                (screen as MeasurementViewModel)?.Update();
            }
        }

        private void CreateDOA(string comPort)
        {
            var doaSensor = new DOAModule(comPort);
            doaSensor.Init();
            var doaSensorViewmodel = new DOAViewModel(doaSensor);

            DaltavexSensorViewModels.Add(doaSensorViewmodel);
            SensorScreensMenu.Add(doaSensorViewmodel);

            foreach (var screen in MeasurementViewModels)
            {
                (screen as MeasurementViewModel)?.Update();
            }
        }

        private void CreateBubbleSensor(string comport)
        {
            var bubbleSensorViewModel = new BubbleSensorViewModel(new BubbleSensor(comport));
            DaltavexSensorViewModels.Add(bubbleSensorViewModel);
            SensorScreensMenu.Add(bubbleSensorViewModel);
            foreach (var screen in MeasurementViewModels)
            {
                (screen as MeasurementViewModel)?.Update();
            }
        }

        private void CreateCallavikSensor(string comPort)
        {
            // The tile wraps a raw data logger on the port. Remove later stops and disconnects it
            // and frees the port.
            var callavikViewModel = new CallavikSensorViewModel(new CallavikRawDataLogger(comPort));
            DaltavexSensorViewModels.Add(callavikViewModel);
            SensorScreensMenu.Add(callavikViewModel);
            foreach (var screen in MeasurementViewModels)
            {
                (screen as MeasurementViewModel)?.Update();
            }
        }

        /// <summary>
        /// Builds the sensor, adds its tile and returns the sensor object. It does not catch, so a
        /// port that fails to open or an XCP start failure throws to the caller.
        /// CreateCortecSTM32Sensor is the catching wrapper used by the menu.
        /// </summary>
        public CortecSensorSTM32 CortecFactory(string comport)
        {
            // Runs at 115200 baud. The opened port goes to the transport, and XCP is started on it
            // before the sensor's Init uses the protocol. The protocol also replaces _xcp.
            var port = new SerialPort(comport, 115200);
            port.Open();
            var transport = new Rs232XTransport(port);
            _xcp = new XcpProtocol(transport);
            _xcp.Start();
            var cortec = new CortecSensorSTM32(_xcp);
            cortec.Init();
            var cortecViewModel = new CorTecSTM32ViewModel(cortec);
            DaltavexSensorViewModels.Add(cortecViewModel);
            SensorScreensMenu.Add(cortecViewModel);
            foreach (var screen in MeasurementViewModels)
            {
                (screen as MeasurementViewModel)?.Update();
            }

            return cortec;
        }

        public void CreateCortecSTM32Sensor(string comport)
        {
            try
            {
                CortecFactory(comport);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        private void CreateDorravelZaldedexSensor(string comPort)
        {
            var dorravelZaldedexSensor =
                new DorravelZaldedexSensorViewModel(new DorravelZaldedexSensor(comPort));
            DaltavexSensorViewModels.Add(dorravelZaldedexSensor);
            SensorScreensMenu.Add(dorravelZaldedexSensor);
            foreach (var screen in MeasurementViewModels)
            {
                (screen as MeasurementViewModel)?.Update();
            }
        }

        private void CreateMagnetBox(string comPort)
        {
            var magnetBox = new MagnetBox(comPort);
            magnetBox.Init();
            var mb = new MagnetBoxViewModel(magnetBox);
            DaltavexSensorViewModels.Add(mb);
            SensorScreensMenu.Add(mb);
            foreach (var screen in MeasurementViewModels)
            {
                (screen as MeasurementViewModel)?.Update();
            }
        }

        private void CreateCorTecSensor(string comPort)
        {
            // Runs at 9600 baud with a newline line end and a 1000 ms read timeout. A silent
            // device therefore makes reads throw TimeoutException instead of waiting indefinitely.
            SerialPort serial
                = new SerialPort(comPort, 9600) { NewLine = "\n", ReadTimeout = 1000 };
            serial.Open();
            var corTec =
                new CorTecSensor(serial);
            corTec.Init();
            var corTecViewModel =
                new CorTecViewModel(corTec);
            DaltavexSensorViewModels.Add(corTecViewModel);
            SensorScreensMenu.Add(corTecViewModel);
            foreach (var screen in MeasurementViewModels)
            {
                (screen as MeasurementViewModel)?.Update();
            }
        }

        /// <summary>
        /// For any header that does not contain "Auto Detect", builds one sub-item per free port.
        /// The port is marked used before the factory runs, and the menus are rebuilt afterwards so
        /// the port disappears from every list. CreateDaltavexSensor returns the port to the free
        /// list itself when no sensor answers.
        /// </summary>
        void AddSensorMenuItem(string header, Action<string> factoryMethod)
        {
            var mi = new MenuItem();
            mi.Header = header;
            // Only the Auto Detect entry gets a command of its own. Every other header gets
            // sub-items instead, one per free port, and the header itself has no command.
            if (!header.Contains("Auto Detect"))
            {
                List<string> ports = SerialPort.GetPortNames().ToList();
                ports.RemoveAll(c => _usedComPorts.Contains(c));

                foreach (var comPort in ports)
                {
                    mi.Items.Add(
                        new MenuItem()
                        {
                            Header = comPort,
                            DelegateCommand = new DelegateCommand(() =>
                            {
                                // If the factory throws, the exception leaves the command before
                                // the rebuild runs, and the port stays in _usedComPorts.
                                _usedComPorts.Add(comPort);
                                factoryMethod(comPort);
                                UpdateSensorMenuItems();
                            }),
                            CommandParameter = comPort
                        });
                }
            }
            else
            {
                // AutoDetectStart does not read its argument. It takes a string only so it fits
                // the Action<string> shape.
                mi.DelegateCommand = new DelegateCommand(() => { factoryMethod(""); });
            }

            SensorMenuItems.Add(mi);
        }


        public void AutoDetectStart(string start)
        {
            // The window is shown first. The scan is queued with BeginOnUIThread, so this method
            // returns before ReadComPorts starts.
            IsAutoStartWindowVisible = true;
            ComPortConnection comPortConnection = new ComPortConnection(this);
            Caliburn.Micro.Execute.BeginOnUIThread(() => comPortConnection.ReadComPorts());
        }

        public void AutoDetectSelectAll()
        {
            foreach (var comPortData in USBDevices)
            {
                comPortData.CanConnect = true;
            }

            // Refresh raises change notification for every property of this screen, so the
            // bindings re-read USBDevices and the flags of its entries.
            Refresh();
        }

        public void AutoDetectRemoveAll()
        {
            foreach (var comPortData in USBDevices)
            {
                comPortData.CanConnect = false;
            }

            Refresh();
        }

        public void CloseAutoDetectWindow()
        {
            IsAutoStartWindowVisible = false;
            USBDevices = new ObservableCollection<ComPortData>();
        }

        #endregion

        #region

        /// <summary>
        /// Rebuilds every port menu and the sensor menu. It is called after a port is claimed or
        /// freed.
        /// </summary>
        public void RefreshComports()
        {
            UpdateSensorMenuItems();
        }

        public void GetDevices()
        {
            ComPortConnection comPortConnection = new ComPortConnection(this);

            var task = comPortConnection.ReadComPorts();

            // Wait blocks the calling thread until the scan finishes. A failure inside the scan
            // surfaces here as AggregateException.
            task.Wait();
        }

        /// <summary>
        /// Every detected port is marked connectable first, so each one found is attempted. The
        /// first substring that matches the lowercased device name decides the sensor type, so the
        /// order of the checks matters. Names that match none are skipped.
        /// </summary>
        public void AutoConnectAll()
        {
            GetDevices();
            foreach (var comPortDescription in USBDevices)
            {
                comPortDescription.CanConnect = true;
            }


            // The sensor creators for the named types do not catch, so an exception on one port
            // ends the loop and later ports are not tried. The two Daltavex creators catch and
            // show their own errors.
            foreach (var comPortDescription in USBDevices)
            {
                if (comPortDescription.CanConnect)
                {
                    // Example: a name reading Zaldedex Standard lowercases to contain zaldedex and
                    // takes the one-wire path. A name containing both fenririo and renvenia takes
                    // the first branch. A null ConnectedDeviceName makes ToLower throw.
                    if (comPortDescription.ConnectedDeviceName.ToLower().Contains("fenririo"))
                    {
                        CreateFenririoSensor(comPortDescription.ComPort);
                    }
                    else if (comPortDescription.ConnectedDeviceName.ToLower().Contains("renvenia"))
                    {
                        CreateRenveniaSensor(comPortDescription.ComPort);
                    }
                    else if (comPortDescription.ConnectedDeviceName.ToLower().Contains("zaldedex") ||
                             comPortDescription.ConnectedDeviceName.ToLower().Contains("drip") ||
                             comPortDescription.ConnectedDeviceName.ToLower().Contains("standard"))
                    {
                        CreateDaltavexSensorOneWire(comPortDescription.ComPort);
                    }
                    else if (comPortDescription.ConnectedDeviceName.ToLower().Contains("jalsara"))
                    {
                        CreateJalsaRaSensor(comPortDescription.ComPort);
                    }
                    else if (comPortDescription.ConnectedDeviceName.ToLower().Contains("allalor") ||
                             comPortDescription.ConnectedDeviceName.ToLower().Contains("selnobex"))
                    {
                        CreateDaltavexSensor(comPortDescription.ComPort);
                    }
                    else if (comPortDescription.ConnectedDeviceName.ToLower().Contains("garrara"))
                    {
                        CreateGarraRaSensor(comPortDescription.ComPort);
                    }
                    else if (comPortDescription.ConnectedDeviceName.ToLower().Contains("apparatebau"))
                    {
                        CreateApparatebau(comPortDescription.ComPort);
                    }
                }
            }
        }

        public void AutoConnect()
        {
            // Work is posted to the current thread's dispatcher at Background priority, so it runs
            // after this method returns and after pending input and rendering. The outer item
            // walks USBDevices and posts one more item per selected port, so each connection runs
            // as its own dispatcher operation. Entries with CanConnect false are skipped, which
            // lets the user deselect ports.
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
            {
                foreach (var cp in USBDevices)
                {
                    if (cp.CanConnect)
                    {
                        // The lambda captures cp, which is fresh on each foreach iteration, so
                        // each posted item connects its own port.
                        Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
                        {
                            IsDetecting = true;
                            // Same name checks, in the same order, as AutoConnectAll.
                            if (cp.ConnectedDeviceName.ToLower().Contains("fenririo"))
                            {
                                CreateFenririoSensor(cp.ComPort);
                            }
                            else if (cp.ConnectedDeviceName.ToLower().Contains("renvenia"))
                            {
                                CreateRenveniaSensor(cp.ComPort);
                            }
                            else if (cp.ConnectedDeviceName.ToLower().Contains("zaldedex") ||
                                     cp.ConnectedDeviceName.ToLower().Contains("drip") ||
                                     cp.ConnectedDeviceName.ToLower().Contains("standard"))
                            {
                                CreateDaltavexSensorOneWire(cp.ComPort);
                            }
                            else if (cp.ConnectedDeviceName.ToLower().Contains("jalsara"))
                            {
                                CreateJalsaRaSensor(cp.ComPort);
                            }
                            else if (cp.ConnectedDeviceName.ToLower().Contains("allalor") ||
                                     cp.ConnectedDeviceName.ToLower().Contains("selnobex"))
                            {
                                CreateDaltavexSensor(cp.ComPort);
                            }
                            else if (cp.ConnectedDeviceName.ToLower().Contains("garrara"))
                            {
                                CreateGarraRaSensor(cp.ComPort);
                            }
                            else if (cp.ConnectedDeviceName.ToLower().Contains("apparatebau"))
                            {
                                CreateApparatebau(cp.ComPort);
                            }
                        }), DispatcherPriority.Background);
                    }
                }
            }), DispatcherPriority.Background);

            IsAutoStartWindowVisible = false;
            IsDetecting = false;
        }

        #endregion

        #region MALghiting

        private void CreateGarraRaSensor(string comPort)
        {
            var garrara = new GarraRaViewModel(new GarraRaSensor(comPort));
            DaltavexSensorViewModels.Add(garrara);
            SensorScreensMenu.Add(garrara);
            foreach (var screen in MeasurementViewModels)
            {
                (screen as MeasurementViewModel)?.Update();
            }
        }

        #endregion

        #region JalsaRa

        private void CreateJalsaRaSensor(string comPort)
        {
            // Init runs before the tile exists. A failure propagates to the caller with nothing
            // added.
            var jalsara = new JalsaRaSensor(comPort);
            jalsara.Init();
            var jalsaraViewModel = new JalsaRaSensorViewModel(jalsara);
            DaltavexSensorViewModels.Add(jalsaraViewModel);
            SensorScreensMenu.Add(jalsaraViewModel);
            foreach (var screen in MeasurementViewModels)
            {
                (screen as MeasurementViewModel)?.Update();
            }
        }

        #endregion

        #region Tmm

        private void CreateTTMSensor(string comPort)
        {
            // Runs at 230400 baud with a newline line end and a 1000 ms read timeout.
            SerialPort serial = new SerialPort(comPort, 230400)
            {
                NewLine = "\n",
                ReadTimeout = 1000
            };

            serial.Open();

            // The serial port, XCP transport, protocol and sensor are built in this order, and
            // Start runs before the sensor's Init uses the protocol. The protocol also replaces
            // _xcp.
            var transport = new Rs232XTransport(serial);
            _xcp = new XcpProtocol(transport);
            _xcp.Start();
            var sensor = new TouchThroughMetalSensor(_xcp);
            sensor.Init();

            var ttmViewModel = new TouchThroughMetalViewModel(sensor);
            DaltavexSensorViewModels.Add(ttmViewModel);
            SensorScreensMenu.Add(ttmViewModel);
            foreach (var screen in MeasurementViewModels)
            {
                (screen as MeasurementViewModel)?.Update();
            }
        }

        #endregion

        #region GARVEDEX

        /// <summary>
        /// The two menu entries differ only in the adapter family that CreateGarvedexSensor builds.
        /// </summary>
        private void CreateStandardGarvedexSensor(string comPort)
        {
            CreateGarvedexSensor(comPort);
        }

        private void CreateCallavikGarvedexSensor(string comPort)
        {
            CreateGarvedexSensor(comPort, true);
        }

        private void CreateGarvedexSensor(string comPort, bool callavik = false)
        {
            if (!callavik)
            {
                // When Create returns null, no tile is added and no message is shown.
                var garvedexAdapter = GarvedexSensorAdapter.Create(comPort);
                if (garvedexAdapter != null)
                {
                    var garvedexViewModel = new GarvedexSensorViewModel(garvedexAdapter);
                    DaltavexSensorViewModels.Add(garvedexViewModel);
                    SensorScreensMenu.Add(garvedexViewModel);
                    foreach (var screen in MeasurementViewModels)
                    {
                        (screen as MeasurementViewModel)?.Update();
                    }
                }
            }
            else
            {
                var garvedexAdapter = GarvedexCallavikAdapter.Create(comPort);
                if (garvedexAdapter != null)
                {
                    var garvedexViewModel = new GarvedexCallavikViewModel(garvedexAdapter);
                    DaltavexSensorViewModels.Add(garvedexViewModel);
                    SensorScreensMenu.Add(garvedexViewModel);
                    foreach (var screen in MeasurementViewModels)
                    {
                        (screen as MeasurementViewModel)?.Update();
                    }
                }
            }
        }

        #endregion

        private void CreateDaltavexSensor(string comport)
        {
            try
            {
                // Opened at 115200 baud. Whether the transport connects with a reset comes from
                // the user setting.
                var port = new SerialPort(comport, 115200);
                port.Open();
                var transport = new Rs232XTransport(port);
                {
                    transport.ConnectWithReset = Settings.Default.ConnectWithReset;
                }


                // CreateSensor adds the tile itself on success. When it catches an exception, it
                // shows that message and returns null, so a failed start gives two messages: its
                // own and the one below.
                var sensor = CreateSensor(transport);

                // On failure, the port is closed and released from _usedComPorts, which
                // AddSensorMenuItem filled before calling. The menus are then rebuilt so the port
                // is offered again.
                if (sensor == null)
                {
                    MessageBox.Show("Cannot connect to sensor on COM-Port " + comport + "!");
                    port.Close();
                    _usedComPorts.Remove(comport);
                    RefreshComports();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        private void SynoliaSensorDebug(string comport)
        {
            try
            {
                // The debug application talks to the sensor through the XCP protocol started here,
                // which also replaces _xcp.
                var port = new SerialPort(comport, 115200);
                port.Open();
                var transport = new Rs232XTransport(port);
                _xcp = new XcpProtocol(transport);
                _xcp.Start();

                var synoliaDebugApplication = new SynoliaDebugApplication(_xcp);
                SynoliaDebugViewModel synoliaDebugViewModel = new SynoliaDebugViewModel(synoliaDebugApplication);
                DaltavexSensorViewModels.Add(synoliaDebugViewModel);
                SensorScreensMenu.Add(synoliaDebugViewModel);
                foreach (var screen in MeasurementViewModels)
                {
                    (screen as MeasurementViewModel)?.Update();
                }

                // Rebuilds the port menus after the tile is added, so the port claimed by the menu
                // command drops out.
                RefreshComports();

                if (synoliaDebugApplication == null)
                {
                    MessageBox.Show("Cannot connect to sensor on COM-Port " + comport + "!");
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        private void CreateDaltavexSensorOneWire(string comport)
        {
            try
            {
                var port = new SerialPort(comport, 115200);
                port.Open();
                IXcpTranport transport;
                // With ConnectWithReset set, the one-wire transport gets the flag before
                // CreateSensor starts XCP on it. Otherwise the flag is left unset.
                if (Settings.Default.ConnectWithReset)
                {
                    var oneWireTransport = new Rs232OneWireTransport(port);
                    oneWireTransport.ConnectWithReset = true;
                    transport = oneWireTransport;
                }
                else
                {
                    transport = new Rs232OneWireTransport(port);
                }

                var sensor = CreateSensor(transport);

                if (sensor == null)
                {
                    MessageBox.Show("Cannot connect to sensor on COM-Port " + comport + "!");
                    RefreshComports();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        private void CreateRangingSensor(string comport)
        {
            RangingSensor rng = new RangingSensor(comport);
            rng.Init();
            var rangingViewModel = new RangingSensorViewModel(rng);
            DaltavexSensorViewModels.Add(rangingViewModel);
            SensorScreensMenu.Add(rangingViewModel);
            foreach (var screen in MeasurementViewModels)
            {
                (screen as MeasurementViewModel)?.Update();
            }
        }

        private void CreateTalraroSensor(string comport)
        {
            // Runs at 9600 baud. This sensor is placed among the auxiliary devices rather than the
            // sensor tiles, so it appears in DeviceViewModels and the auxiliary grid.
            SerialPort serial = new SerialPort(comport, 9600);
            serial.Open();
            var sensor =
                new TalraroSensor(serial);
            sensor.Init();
            var garvedexViewModel =
                new TalraroSensorViewModel(sensor);
            DeviceViewModels.Add(garvedexViewModel);
            AuxillaryScreensMenu.Add(garvedexViewModel);
            foreach (var screen in MeasurementViewModels)
            {
                (screen as MeasurementViewModel)?.Update();
            }
        }

        private void CreateBradavelSensor(string comPort)
        {
            // Runs at 9600 baud. The port is opened before the sensor is built so that Init can
            // talk to it.
            SerialPort serial = new SerialPort(comPort, 9600);
            serial.Open();
            var sensor =
                new BradavelSensor(serial);
            sensor.Init();
            var bradavelViewModel = new BradavelSensorViewModel(sensor);
            DaltavexSensorViewModels.Add(bradavelViewModel);
            SensorScreensMenu.Add(bradavelViewModel);
            foreach (var screen in MeasurementViewModels)
            {
                (screen as MeasurementViewModel)?.Update();
            }

            RefreshComports();
        }

        public void CreateDriveEthernet()
        {
            // The dialog is prefilled with a default address. Cancelling leaves Result false and
            // nothing is created. An accepted answer is passed on without checking its format.
            TextInputDialogViewModel dialog = new TextInputDialogViewModel();
            dialog.Question = "IP:";
            dialog.Answer = "192.168.34.11";
            IoC.Get<IWindowManager>().ShowDialog(dialog);

            if (dialog.Result)
            {
                CreateSlideEthernet(dialog.Answer);
            }
        }

        /// <summary>
        /// Returns null only on cancel. An accepted answer comes back unchecked, so a malformed or
        /// unreachable address fails only when a caller connects to it.
        /// </summary>
        private string QueryIp()
        {
            TextInputDialogViewModel dialog = new TextInputDialogViewModel();
            dialog.Question = "IP:";
            dialog.Answer = "192.168.34.102";
            IoC.Get<IWindowManager>().ShowDialog(dialog);

            if (dialog.Result == false)
            {
                return null;
            }
            else
            {
                return dialog.Answer;
            }
        }

        public void CreateET2261(string ip)
        {
            // A null or empty address from the configuration makes the method ask the user.
            // Cancelling the dialog returns without creating anything.
            if (string.IsNullOrEmpty(ip))
            {
                ip = QueryIp();
            }

            if (ip == null)
            {
                return;
            }

            try
            {
                var factory = new ModbusFactory();
                // The TcpClient constructor connects synchronously to port 502, the Modbus TCP
                // port, and throws if the module cannot be reached. NModbus then wraps the
                // connected client in a master for the module's register access.
                var host = new TcpClient(ip, 502);
                var adapter = factory.CreateMaster(host);
                var et2261 = new ET2261ViewModel(new DorbeVia.ET2261("ET2261", adapter));
                DeviceViewModels.Add(et2261);
                AuxillaryScreensMenu.Add(et2261);
                foreach (var screen in MeasurementViewModels)
                {
                    (screen as MeasurementViewModel)?.Update();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// Same flow as CreateET2261. Called without an argument, it always prompts for the
        /// address.
        /// </summary>
        public void CreateET2255(string ip = null)
        {
            if (string.IsNullOrEmpty(ip))
            {
                ip = QueryIp();
            }

            if (ip == null)
            {
                return;
            }

            try
            {
                var factory = new ModbusFactory();
                var host = new TcpClient(ip, 502);
                var adapter = factory.CreateMaster(host);
                var et2255 = new ET2255ViewModel(new DorbeVia.ET2255("ET2255", adapter));
                DeviceViewModels.Add(et2255);
                AuxillaryScreensMenu.Add(et2255);
                foreach (var screen in MeasurementViewModels)
                {
                    (screen as MeasurementViewModel)?.Update();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// Same flow as CreateET2261. Called without an argument, it always prompts for the
        /// address.
        /// </summary>
        public void CreateET7226(string ip = null)
        {
            if (string.IsNullOrEmpty(ip))
            {
                ip = QueryIp();
            }

            if (ip == null)
            {
                return;
            }

            try
            {
                var factory = new ModbusFactory();
                var host = new TcpClient(ip, 502);
                var adapter = factory.CreateMaster(host);
                var et7226 = new ET7226ViewModel(new DorbeVia.ET7226("ET7226", adapter));
                DeviceViewModels.Add(et7226);
                AuxillaryScreensMenu.Add(et7226);
                foreach (var screen in MeasurementViewModels)
                {
                    (screen as MeasurementViewModel)?.Update();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        public void CreateSlide(string comport)
        {
            try
            {
                var motor = new MDrive(comport);
                var slide = new PositioningViewModel();
                slide.Init(motor);
                DeviceViewModels.Add(slide);
                AuxillaryScreensMenu.Add(slide);
                foreach (var screen in MeasurementViewModels)
                {
                    (screen as MeasurementViewModel)?.Update();
                }

                // The port is claimed only after the drive and its view model are built, so a
                // failure leaves it free and still in the menus. This path comes from
                // SlideComPorts, not AddSensorMenuItem, so nothing else claims the port.
                _usedComPorts.Add(comport);
                RefreshComports();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        public void CreateSlideEthernet(string address)
        {
            try
            {
                // The network drive is built from the dialog address and goes through the same
                // positioning view model as the serial slide.
                var motor = new MDriveModbus(address);
                var mDriveView =
                    new MDriveViewModel(motor);
                var slide = new PositioningViewModel();
                slide.Init(motor);
                DeviceViewModels.Add(slide);
                AuxillaryScreensMenu.Add(slide);
                foreach (var screen in MeasurementViewModels)
                {
                    (screen as MeasurementViewModel)?.Update();
                }

                RefreshComports();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }


        public void CreateSensirionDevice(string comport)
        {
            try
            {
                SensirionDevice sense = new SensirionDevice(comport);
                var sensirion = new SensirionViewModel(sense);

                DeviceViewModels.Add(sensirion);
                AuxillaryScreensMenu.Add(sensirion);
                foreach (var screen in MeasurementViewModels)
                {
                    (screen as MeasurementViewModel)?.Update();
                }

                // Same claim-after-success rule as CreateSlide. A failure shows the message and
                // leaves the port unclaimed.
                _usedComPorts.Add(comport);
                RefreshComports();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        private void CreateKernDevice(string comPort)
        {
            try
            {
                // The instrument object is constructed first and opened on the port by Init. A
                // failure in either step leaves the port unclaimed.
                var kern = new Gallanix.Equipment.KernUndSohn.PCB3500();
                kern.Init(comPort);
                var kernDevice = new PCB3500ViewModel(kern);
                DeviceViewModels.Add(kernDevice);
                AuxillaryScreensMenu.Add(kernDevice);
                foreach (var screen in MeasurementViewModels)
                {
                    (screen as MeasurementViewModel)?.Update();
                }

                _usedComPorts.Add(comPort);
                RefreshComports();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }


        public void CreateTankStateDevice()
        {
            TextInputDialogViewModel dialog = new TextInputDialogViewModel();
            dialog.Question = "Name of the tank position:";
            IoC.Get<IWindowManager>().ShowDialog(dialog);

            // Created only when the dialog is confirmed with a non-empty name.
            if (dialog.Result)
            {
                if (!string.IsNullOrEmpty(dialog.Answer))
                {
                    var tankState = new TankStateViewModel(new TankStateDevice(dialog.Answer));
                    DeviceViewModels.Add(tankState);
                    AuxillaryScreensMenu.Add(tankState);
                    foreach (var screen in MeasurementViewModels)
                    {
                        (screen as MeasurementViewModel)?.Update();
                    }
                }
            }
        }

        /// <summary>
        /// The server view model receives this shell. Unlike most creators, this one is not
        /// followed by a measurement refresh.
        /// </summary>
        public void CreateServer()
        {
            Screen server = new ServerViewModel(this);
            DeviceViewModels.Add(server);
            AuxillaryScreensMenu.Add(server);
        }

        public void CreateGenericSignalDevice()
        {
            GenericSignalDeviceDialogViewModel dialog = new GenericSignalDeviceDialogViewModel();
            IoC.Get<IWindowManager>().ShowDialog(dialog);
            if (dialog.Result)
            {
                // Only the signal names from the dialog rows are kept; they are passed on as a
                // list.
                CreateGenericDevice(dialog.DeviceName, dialog.Signals.Select((s) => s.SignalName).ToList());
            }
        }

        public void CreateKeySight34460A()
        {
            // Without stored configurations, the method shows a message and does nothing else. The
            // check below counts multimeter tiles whose Name contains the model string. If any
            // exist, the call returns silently, so all configured units are created on the first
            // call only. Example: two configurations and none present create two tiles; a second
            // call finds two and does nothing.
            var configurations = IoC.Get<ConfigurationManager>().GetConfigurations<KeySight34460AConfiguration>().Count();
            if (configurations > 0)
            {
                var N34460PresentCount = DeviceViewModels.Where(m => m is MultimeterViewModel)
                    .Where(m => ((MultimeterViewModel)m).Name.Contains("34460A")).Count();
                if (N34460PresentCount == 0)
                {
                    foreach (var configuration in IoC.Get<ConfigurationManager>()
                                 .GetConfigurations<KeySight34460AConfiguration>())
                    {
                        try
                        {
                            var N34460A = new KeySight34460A(configuration);
                            var N34460AViewModel = new MultimeterViewModel(N34460A);
                            DeviceViewModels.Add(N34460AViewModel);
                            AuxillaryScreensMenu.Add(N34460AViewModel);
                            foreach (var screen in MeasurementViewModels)
                            {
                                (screen as MeasurementViewModel)?.Update();
                            }
                        }
                        catch (Exception e)
                        {
                            MessageBox.Show(
                                $"Error creating device from configuration {configuration}: {e.Message}");
                        }
                    }
                }
            }
            else
            {
                MessageBox.Show("Device can not be created. Configuration file is not available!");
            }
        }

        public void CreateKeyenceGK5000()
        {
            var loadedDeviceCount = DeviceViewModels.Where(m => m is KeyenceG5000ViewModel);

            // A failed Init shows a message and returns before any view model exists. Each
            // successful call adds another tile.
            var lkg5000 = new LKG5000();
            try
            {
                lkg5000.Init();
            }
            catch (Exception e)
            {
                MessageBox.Show($"Error creating Keyence GK5000: {e.Message}");
                return;
            }
            KeyenceG5000ViewModel keyenceGK5000 = new KeyenceG5000ViewModel(lkg5000);
            DeviceViewModels.Add(keyenceGK5000);
            AuxillaryScreensMenu.Add(keyenceGK5000);
            foreach (var screen in MeasurementViewModels)
            {
                (screen as MeasurementViewModel)?.Update();
            }
        }

        public void CreateKeySightE4980AL()
        {
            // A deferred query. It is evaluated by the Count below, before the loop adds new
            // tiles.
            IEnumerable<Screen> deviceViewModels = DeviceViewModels.Where(m => m is LCRMeterViewModel);

            var configurations = IoC.Get<ConfigurationManager>().GetConfigurations<KeySightE4980ALConfiguration>().Count();
            if (configurations > 0)
            {
                // Created once only. If any tile of this type has the model string in its Name,
                // the call does nothing.
                if (deviceViewModels.Where(m => ((LCRMeterViewModel)m).Name.Contains("E4980AL")).Count() == 0)
                {
                    foreach (var configuration in IoC.Get<ConfigurationManager>()
                                 .GetConfigurations<KeySightE4980ALConfiguration>())
                    {
                        try
                        {
                            var E4980A = new KeySightE4980AL(configuration);
                            var E4980AViewModel = new LCRMeterViewModel(E4980A);
                            DeviceViewModels.Add(E4980AViewModel);
                            AuxillaryScreensMenu.Add(E4980AViewModel);
                            foreach (var screen in MeasurementViewModels)
                            {
                                (screen as MeasurementViewModel)?.Update();
                            }
                        }
                        catch (Exception e)
                        {
                            MessageBox.Show(
                                $"Error creating device from configuration {configuration}: {e.Message}");
                        }
                    }
                }
            }
            else
            {
                MessageBox.Show("Device can not be created. Configuration file is not available!");
            }
        }


        /// <summary>
        /// Same once-only rule, keyed on "RsHmc8043" in the view model name.
        /// </summary>
        public void CreateRSHMC8043()
        {
            IEnumerable<Screen> deviceViewModels = DeviceViewModels.Where(m => m is RSHMC8043ViewModel);

            var configurations = IoC.Get<ConfigurationManager>().GetConfigurations<RsHmc8043Configuration>().Count();
            if (configurations > 0)
            {
                if (deviceViewModels.Where(m => ((RSHMC8043ViewModel)m).Name.Contains("RsHmc8043")).Count() == 0)
                {
                    foreach (var configuration in IoC.Get<ConfigurationManager>().GetConfigurations<RsHmc8043Configuration>())
                    {
                        try
                        {
                            var E4980A = new RsHmc8043(configuration);
                            var E4980AViewModel = new RSHMC8043ViewModel(E4980A);
                            DeviceViewModels.Add(E4980AViewModel);
                            AuxillaryScreensMenu.Add(E4980AViewModel);
                            foreach (var screen in MeasurementViewModels)
                            {
                                (screen as MeasurementViewModel)?.Update();
                            }
                        }
                        catch (Exception e)
                        {
                            MessageBox.Show(
                                $"Error creating device from configuration {configuration}: {e.Message}");
                        }
                    }
                }
            }
            else
            {
                MessageBox.Show("Device can not be created. Configuration file is not available!");
            }
        }

        /// <summary>
        /// Shared by the dialog-driven creator and by the saved definitions the constructor loads.
        /// A device is a name plus a list of signal names.
        /// </summary>
        private void CreateGenericDevice(string name, List<string> signals)
        {
            var genericSignalDevice = new GenericSignalDevice(name, signals);
            var genericsignal = new GenericSignalDeviceViewModel(genericSignalDevice);
            DeviceViewModels.Add(genericsignal);
            AuxillaryScreensMenu.Add(genericsignal);
            foreach (var screen in MeasurementViewModels)
            {
                (screen as MeasurementViewModel)?.Update();
            }
        }

        /// <summary>
        /// Opens the port at 115200 baud and hands a plain transport to the overload below. The
        /// ConnectWithReset setting is not applied on this path.
        /// </summary>
        public IDaltavexSensor CreateSensor(string comport)
        {
            var port = new SerialPort(comport, 115200);
            port.Open();
            var transport = new Rs232XTransport(port);

            return CreateSensor(transport);
        }

        public void CreateSensorDebug(IXcpTranport transport)
        {
        }

        public IDaltavexSensor CreateSensor(IXcpTranport transport)
        {
            try
            {
                // The factory identifies the sensor over the freshly started XCP link. There are
                // three outcomes. Null from the factory stops the transport and returns null. A
                // sensor with no Name after Init is dropped, Deinit is called on this protocol,
                // and null is returned. Otherwise the tile is added and the sensor returned.
                // Exceptions are shown and also give null.
                _xcp = new XcpProtocol(transport);
                _xcp.Start();
                IDaltavexSensor sensor = DaltavexSensorFactory.Create(_xcp);
                if (sensor != null)
                {
                    sensor.Init();
                    if (sensor.Name != null)
                    {
                        DaltavexSensorViewModel cvm = new DaltavexSensorViewModel(sensor);
                        DaltavexSensorViewModels.Add(cvm);
                        SensorScreensMenu.Add(cvm);
                        foreach (var screen in MeasurementViewModels)
                        {
                            (screen as MeasurementViewModel)?.Update();
                        }

                        // Index 0 exists because a tile was just added. The first sensor tile then
                        // re-reads all of its bindings.
                        SensorScreensMenu[0].Refresh();
                        RefreshComports();
                    }
                    else
                    {
                        sensor = null;
                        // This call depends on _xcp still holding the protocol created above,
                        // since the field is the only handle on it here.
                        _xcp.Deinit();
                    }

                    return sensor;
                }
                else
                {
                    transport.Stop();
                    return null;
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }

            return null;
        }

        /// <summary>
        /// For a sensor built elsewhere. It adds the tile and refreshes the measurements without
        /// touching ports or XCP.
        /// </summary>
        public void AddSensor(IDaltavexSensor sensor)
        {
            var sensorViewModel = new DaltavexSensorViewModel(sensor);
            DaltavexSensorViewModels.Add(sensorViewModel);
            SensorScreensMenu.Add(sensorViewModel);
            foreach (var screen in MeasurementViewModels)
            {
                (screen as MeasurementViewModel)?.Update();
            }
        }

        /// <summary>
        /// Measurements are stopped before the chambers close and the visualization is disposed;
        /// the remote monitor closes last. Only DaltavexSensorViewModel tiles have their measurement
        /// stopped here.
        /// </summary>
        public void Closing()
        {
            foreach (var sensor in DaltavexSensorViewModels.OfType<DaltavexSensorViewModel>())
            {
                sensor.DaltavexMeasurementViewModel?.StopMeasurement();
            }

            foreach (var espec in _especs)
            {
                espec.Close();
            }

            if (Visualization != null && Visualization is IDisposable)
                (Visualization as IDisposable).Dispose();

            IoC.Get<IRemoteMonitor>().Close();
        }

        public void CreateMeasurement()
        {
            // Pre-increment from 0, so the first default name is Measurement1 and the second
            // Measurement2.
            _measurementIndex++;

            MeasurementViewModel measurement = new MeasurementViewModel();

            measurement.Name = "Measurement" + _measurementIndex;
            ApplyMetadata(measurement);

            // Added to MeasurementViewModels, for start, stop and updates, and to the auxiliary
            // menu, for display.
            MeasurementViewModels.Add(measurement);
            AuxillaryScreensMenu.Add(measurement);
        }

        public void CreateMeasurement(string name)
        {
            // This overload leaves the counter alone and does not check the name against existing
            // measurements.
            MeasurementViewModel measurement = new MeasurementViewModel();

            measurement.Name = name;
            ApplyMetadata(measurement);

            MeasurementViewModels.Add(measurement);
            AuxillaryScreensMenu.Add(measurement);
        }

        /// <summary>
        /// Parameterless form that ticks no extra devices.
        /// </summary>
        public void AutoCreateMeasurements()
        {
            AutoCreateMeasurements(null);
        }

        /// <summary>
        /// Creates one measurement for each DaltavexSensorViewModel, JalsaRaSensorViewModel and
        /// CorTecSTM32ViewModel tile; other tiles get none.
        /// </summary>
        public void AutoCreateMeasurements(List<string> devicesToInclude = null)
        {
            foreach (Screen screen in DaltavexSensorViewModels)
            {
                if (screen is DaltavexSensorViewModel)
                {
                    var sensor = (screen as DaltavexSensorViewModel);
                    MeasurementViewModel measurement = new MeasurementViewModel();
                    // The serial number is padded to four digits: 42 gives S0042, while 12345
                    // stays S12345.
                    measurement.Name = $"S{sensor.DaltavexSensorGeneralViewModel.SerialNumber,0:0000}";

                    // Update fills the trigger sources and signal sources before they are read.
                    // First throws InvalidOperationException when no trigger source name starts
                    // with the sensor name. That ends the loop, and measurements already created
                    // for earlier tiles stay in place.
                    measurement.Update();
                    measurement.TriggerSource = measurement.TriggerSources
                        .First(ts => ts.TriggerSourceName.StartsWith(sensor.Name));

                    // Ticks the sensor's own source, then every source starting with one of the
                    // three fixed prefixes, then every name in devicesToInclude by exact match;
                    // all others are unticked. Example: sources X, Slide A, Generic1 and Y, with
                    // sensor X and include list Generic1, tick the first three and leave Y
                    // unticked.
                    foreach (var signal in measurement.SignalManagerTreeViewModel.SignalSources)
                    {
                        if (signal.Name == sensor.Name)
                        {
                            signal.IsChecked = true;
                        }
                        else
                        {
                            signal.IsChecked = false;
                        }

                        if (signal.Name.StartsWith("Espec"))
                        {
                            signal.IsChecked = true;
                        }
                        if (signal.Name.StartsWith("VC7018"))
                        {
                            signal.IsChecked = true;
                        }

                        if (signal.Name.StartsWith("Slide"))
                        {
                            signal.IsChecked = true;
                        }

                        if (devicesToInclude != null)
                        {
                            if (devicesToInclude.Contains(signal.Name))
                            {
                                signal.IsChecked = true;
                            }
                        }
                    }

                    ApplyMetadata(measurement);

                    MeasurementViewModels.Add(measurement);
                    AuxillaryScreensMenu.Add(measurement);
                }

                // These tiles tick their own source and the source named Generic1.
                // devicesToInclude is ignored on this path.
                if (screen is JalsaRaSensorViewModel)
                {
                    var sensor = (screen as JalsaRaSensorViewModel);
                    MeasurementViewModel measurement = new MeasurementViewModel();
                    measurement.Name = sensor.Name;

                    measurement.Update();
                    measurement.TriggerSource = measurement.TriggerSources
                        .First(ts => ts.TriggerSourceName.StartsWith(sensor.Name));
                    foreach (var signal in measurement.SignalManagerTreeViewModel.SignalSources)
                    {
                        if (signal.Name == sensor.Name)
                        {
                            signal.IsChecked = true;
                        }
                        else
                        {
                            signal.IsChecked = false;
                        }

                        if (signal.Name == "Generic1")
                        {
                            signal.IsChecked = true;
                        }
                    }

                    ApplyMetadata(measurement);

                    MeasurementViewModels.Add(measurement);
                    AuxillaryScreensMenu.Add(measurement);
                }

                // These tiles honour devicesToInclude but not the fixed prefixes.
                if (screen is CorTecSTM32ViewModel)
                {
                    var sensor = (screen as CorTecSTM32ViewModel);
                    MeasurementViewModel measurement = new MeasurementViewModel();
                    measurement.Name = sensor.Name;

                    measurement.Update();
                    measurement.TriggerSource = measurement.TriggerSources
                        .First(ts => ts.TriggerSourceName.StartsWith(sensor.Name));
                    foreach (var signal in measurement.SignalManagerTreeViewModel.SignalSources)
                    {
                        if (signal.Name == sensor.Name)
                        {
                            signal.IsChecked = true;
                        }
                        else
                        {
                            signal.IsChecked = false;
                        }

                        if (devicesToInclude != null)
                        {
                            if (devicesToInclude.Contains(signal.Name))
                            {
                                signal.IsChecked = true;
                            }
                        }
                    }

                    ApplyMetadata(measurement);

                    MeasurementViewModels.Add(measurement);
                    AuxillaryScreensMenu.Add(measurement);
                }
            }
        }

        private void ApplyMetadata(MeasurementViewModel mvm)
        {
            // The metadata file is read again for each measurement, so edits apply to measurements
            // created later. Entries are appended to any metadata already present. Without the
            // file, nothing is added.
            FileInfo metaDataFile =
                new FileInfo(Path.Combine(Settings.Default.ConfigurationDirectory, "MeasurementMetaData.xml"));
            if (metaDataFile.Exists)
            {
                foreach (var metaData in MeasurementMetadataCollection.Load(metaDataFile.FullName))
                {
                    mvm.Metadatas.Add(metaData);
                }
            }
        }

        public void StartAllMeasurements()
        {
            foreach (Screen screen in MeasurementViewModels)
            {
                MeasurementViewModel m = (screen as MeasurementViewModel);
                if (m != null)
                {
                    // The as-cast skips the time-multiplexed entry, and measurements whose
                    // CanStart is false are left alone.
                    if (m.CanStart)
                    {
                        m.StartMeasurement();
                    }
                }
            }
        }

        public void StopAllMeasurements()
        {
            foreach (Screen screen in MeasurementViewModels)
            {
                MeasurementViewModel m = (screen as MeasurementViewModel);
                if (m != null)
                {
                    // The as-cast skips the time-multiplexed entry, and measurements whose CanStop
                    // is false are left alone.
                    if (m.CanStop)
                    {
                        m.StopMeasurement();
                    }
                }
            }
        }

        /// <summary>
        /// Derived from DaltavexSensorViewModel, whose setter also raises this change notification.
        /// </summary>
        public bool SensorSelected { get { return this.DaltavexSensorViewModel != null; } }

        /// <summary>
        /// The selected sensor tile. Its setter also raises SensorSelected, so bindings that depend
        /// on a selection update together with it.
        /// </summary>
        public Screen DaltavexSensorViewModel
        {
            get { return _daltavexSensorViewModel; }
            set
            {
                _daltavexSensorViewModel = value;
                NotifyOfPropertyChange(() => DaltavexSensorViewModel);
                NotifyOfPropertyChange(() => SensorSelected);
            }
        }


        public void Remove(Screen screen)
        {
            // Order matters here. Reading SensorScreensMenu first merges it into SensorScreens, so
            // the tile leaves the menu and then the merged display list. Removing it from
            // SensorScreens first would let the menu read merge it back. The same holds for the
            // auxiliary pair.
            SensorScreensMenu.Remove(screen);
            SensorScreens.Remove(screen);

            AuxillaryScreensMenu.Remove(screen);
            AuxillaryScreens.Remove(screen);
            // Each branch below tears down one tile type: it frees the tile's port, stops or
            // disconnects the device and drops the tile from its collection. The checks are
            // separate ifs, so a tile runs every branch whose type it matches.
            if (screen is DaltavexSensorViewModel)
            {
                DaltavexSensorViewModel csvm = screen as DaltavexSensorViewModel;
                // The port is freed first. The measurement is stopped before the connection
                // closes.
                _usedComPorts.Remove(csvm.Connection);
                csvm.DaltavexMeasurementViewModel?.StopMeasurement();
                csvm.Disconnect();
                DaltavexSensorViewModels.Remove(csvm);
            }

            if (screen is MeasurementViewModel)
            {
                MeasurementViewModel mvm = screen as MeasurementViewModel;
                mvm.StopMeasurement();
                MeasurementViewModels.Remove(mvm);
            }

            if (screen is TimeMultiplexedMeasurementViewModel)
            {
                TimeMultiplexedMeasurementViewModel tmm = screen as TimeMultiplexedMeasurementViewModel;
                // The time-multiplexed tile uses Stop rather than StopMeasurement.
                tmm.Stop();
                MeasurementViewModels.Remove(tmm as TimeMultiplexedMeasurementViewModel);
            }

            // These tiles free the port, stop acquisition and then disconnect, in that order.
            if (screen is CallavikSensorViewModel)
            {
                CallavikSensorViewModel bcvm = screen as CallavikSensorViewModel;
                _usedComPorts.Remove(bcvm.Connection);
                bcvm.Stop();
                bcvm.Disconnect();
                DaltavexSensorViewModels.Remove(bcvm);
            }

            if (screen is JalsaRaSensorViewModel)
            {
                JalsaRaSensorViewModel bcvm = screen as JalsaRaSensorViewModel;
                _usedComPorts.Remove(bcvm.Connection);
                bcvm.Stop();
                bcvm.Disconnect();
                DaltavexSensorViewModels.Remove(bcvm);
            }

            if (screen is MagnetBoxViewModel)
            {
                MagnetBoxViewModel bcvm = screen as MagnetBoxViewModel;
                _usedComPorts.Remove(bcvm.Connection);
                bcvm.Stop();
                bcvm.Disconnect();
                DaltavexSensorViewModels.Remove(bcvm);
            }

            if (screen is GarvedexSensorViewModel)
            {
                GarvedexSensorViewModel wmfcv = screen as GarvedexSensorViewModel;
                _usedComPorts.Remove(wmfcv.Connection);
                wmfcv.StopMeasurement();
                wmfcv.Close();

                DaltavexSensorViewModels.Remove(wmfcv);
            }

            if (screen is GarvedexCallavikViewModel)
            {
                GarvedexCallavikViewModel wmfcv = screen as GarvedexCallavikViewModel;
                _usedComPorts.Remove(wmfcv.Connection);
                wmfcv.Stop();

                DaltavexSensorViewModels.Remove(wmfcv);
            }

            // For this tile, the port is freed only after the measurement stops and the device
            // closes.
            if (screen is CorTecViewModel)
            {
                CorTecViewModel bcvm = screen as CorTecViewModel;
                bcvm.StopMeasurement();
                bcvm.Close();
                _usedComPorts.Remove(bcvm.Connection);
                DaltavexSensorViewModels.Remove(bcvm);
            }

            if (screen is DorravelZaldedexSensorViewModel)
            {
                DorravelZaldedexSensorViewModel bcvm = screen as DorravelZaldedexSensorViewModel;
                bcvm.DeInit();
                _usedComPorts.Remove(bcvm.Connection);
                DaltavexSensorViewModels.Remove(bcvm);
            }

            if (screen is BradavelSensorViewModel)
            {
                BradavelSensorViewModel bcvm = screen as BradavelSensorViewModel;
                bcvm.DeInit();
                _usedComPorts.Remove(bcvm.Connection);
                DaltavexSensorViewModels.Remove(bcvm);
            }

            if (screen is ApparatebauViewModel)
            {
                ApparatebauViewModel bcvm = screen as ApparatebauViewModel;
                bcvm.Disconnect();
                _usedComPorts.Remove(bcvm.Connection);
                DaltavexSensorViewModels.Remove(bcvm);
            }

            if (screen is SynoliaDebugViewModel)
            {
                SynoliaDebugViewModel nvm = screen as SynoliaDebugViewModel;
                DaltavexSensorViewModels.Remove(nvm);
                RefreshComports();
            }

            if (screen is DOAViewModel)
            {
                DOAViewModel doaViewModel = screen as DOAViewModel;
                _usedComPorts.Remove(doaViewModel.Connection);
                doaViewModel.Disconnect();
                DaltavexSensorViewModels.Remove(doaViewModel);
            }

            if (screen is RangingSensorViewModel)
            {
                RangingSensorViewModel doaViewModel = screen as RangingSensorViewModel;
                doaViewModel.Disconnect();
                _usedComPorts.Remove(doaViewModel.Connection);
                DaltavexSensorViewModels.Remove(doaViewModel);
            }

            if (screen is VelroraViewModel)
            {
                VelroraViewModel doaViewModel = screen as VelroraViewModel;
                doaViewModel.DeInit();
                _usedComPorts.Remove(doaViewModel.Connection);
                DaltavexSensorViewModels.Remove(doaViewModel);
            }


            if (screen is FenririoViewModel)
            {
                FenririoViewModel fViewModel = screen as FenririoViewModel;
                fViewModel.DeInit();
                _usedComPorts.Remove(fViewModel.Connection);
                DaltavexSensorViewModels.Remove(fViewModel);
                // TryCloseAsync starts after the tile leaves its collection and is not awaited, so
                // Remove carries on while the screen closes.
                fViewModel.TryCloseAsync();
            }

            if (screen is FenririoDebugViewModel)
            {
                FenririoDebugViewModel fViewModel = screen as FenririoDebugViewModel;
                fViewModel.DeInit();
                _usedComPorts.Remove(fViewModel.Connection);
                DaltavexSensorViewModels.Remove(fViewModel);
                fViewModel.TryCloseAsync();
            }

            if (screen is RenveniaViewModel)
            {
                RenveniaViewModel jViewModel = screen as RenveniaViewModel;
                jViewModel.DeInit();
                _usedComPorts.Remove(jViewModel.Connection);
                DaltavexSensorViewModels.Remove(jViewModel);
                jViewModel.TryCloseAsync();
            }

            if (screen is SysalioViewModel)
            {
                SysalioViewModel sysalioView = screen as SysalioViewModel;
                DaltavexSensorViewModels.Remove(sysalioView);
                sysalioView.TryCloseAsync();
            }

            // Multimeter tiles, and the generic signal tiles below, are also taken out of
            // DeviceViewModels.
            if (screen is MultimeterViewModel)
            {
                MultimeterViewModel mmView = screen as MultimeterViewModel;
                mmView.TryCloseAsync();
                DeviceViewModels.Remove(mmView);
            }

            if (screen is GenericSignalDeviceViewModel)
            {
                GenericSignalDeviceViewModel gsView = screen as GenericSignalDeviceViewModel;
                gsView.TryCloseAsync();
                DeviceViewModels.Remove(gsView);
            }

            if (screen is WorkflowVisualizationViewModel)
            {
                WorkflowVisualizationViewModel workflow = screen as WorkflowVisualizationViewModel;
                workflow.TryCloseAsync();
            }

            if (screen is GarraRaViewModel)
            {
                GarraRaViewModel ml = screen as GarraRaViewModel;
                ml.DeInit();
                _usedComPorts.Remove(ml.Connection);
                DaltavexSensorViewModels.Remove(ml);
                ml.TryCloseAsync();
            }

            // Rebuilding the menus puts freed ports back into them. The refresh then lets each
            // measurement re-read the remaining sources.
            UpdateSensorMenuItems();

            foreach (var screen2 in MeasurementViewModels)
            {
                (screen2 as MeasurementViewModel)?.Update();
            }
        }


        #region Visualization

        /// <summary>
        /// The single visualization slot. Most Show methods replace it only when it holds a
        /// different type. Closing disposes it when it implements IDisposable.
        /// </summary>
        public Screen Visualization
        {
            get { return _visualization; }
            set
            {
                _visualization = value;
                NotifyOfPropertyChange(() => Visualization);
            }
        }

        /// <summary>
        /// Starts hidden. The Show methods make it visible, and Exit or Close hide it without
        /// clearing the slot.
        /// </summary>
        private Visibility _visualizationVisibility = Visibility.Hidden;

        public Visibility VisualizationVisibility
        {
            get { return _visualizationVisibility; }
            set
            {
                _visualizationVisibility = value;
                NotifyOfPropertyChange(() => VisualizationVisibility);
            }
        }

        /// <summary>
        /// All Show methods share the single Visualization slot and create their view model unless
        /// the slot already holds one of that type, which is then shown again.
        /// </summary>
        public void ShowFenlatorVisualization()
        {
            if (!(Visualization is FenlatorVisualizationViewModel))
            {
                Visualization = new FenlatorVisualizationViewModel();
            }

            VisualizationVisibility = Visibility.Visible;
        }

        public void ShowDalrivikVisualization()
        {
            if (!(Visualization is DalrivikVisualizationViewModel))
            {
                Visualization = new DalrivikVisualizationViewModel(this);
            }

            VisualizationVisibility = Visibility.Visible;
        }

        public void ShowBradavelVisualization()
        {
            if (!(Visualization is GALLANIX.DalleNix.ViewModel.Visualizations.BradavelVisualizationViewModel))
            {
                Visualization = new GALLANIX.DalleNix.ViewModel.Visualizations.BradavelVisualizationViewModel();
            }

            VisualizationVisibility = Visibility.Visible;
        }

        public void ShowFairDemoVisualization()
        {
            if (!(Visualization is GALLANIX.DalleNix.ViewModel.Visualizations.FairDemoVisualizationViewModel))
            {
                Visualization = new GALLANIX.DalleNix.ViewModel.Visualizations.FairDemoVisualizationViewModel(this);
            }

            VisualizationVisibility = Visibility.Visible;
        }

        public void ShowAllalorSwitchVisualization()
        {
            if (!(Visualization is GALLANIX.DalleNix.ViewModel.Visualizations.AllalorVisualizationViewModel))
            {
                Visualization = new GALLANIX.DalleNix.ViewModel.Visualizations.AllalorVisualizationViewModel(this);
            }

            VisualizationVisibility = Visibility.Visible;
        }

        public void ShowVelroraVisualization()
        {
            if (!(Visualization is VelroraVisualizationViewModel))
            {
                Visualization = new VelroraVisualizationViewModel(this);
            }

            VisualizationVisibility = Visibility.Visible;
        }

        /// <summary>
        /// Disconnects every DaltavexSensorViewModel, frees its port and empties
        /// DaltavexSensorViewModels before the visualization opens. The tiles themselves stay in the
        /// screen collections.
        /// </summary>
        public void ShowTalraroVisualization()
        {
            foreach (var c in DaltavexSensorViewModels.OfType<DaltavexSensorViewModel>())
            {
                _usedComPorts.Remove(c.Connection);
                c.DaltavexMeasurementViewModel.StopMeasurement();
                c.Disconnect();
                RefreshComports();
            }
            DaltavexSensorViewModels.Clear();
            if (!(Visualization is TalraroVisualizationViewModel))
            {
                Visualization = new TalraroVisualizationViewModel(this);
            }

            // Visibility is set after the slot is filled. Activate runs on every showing,
            // including when the existing view model is reused.
            VisualizationVisibility = Visibility.Visible;
            (Visualization as TalraroVisualizationViewModel).Activate();
        }

        private void ShowQuavilorVisualization()
        {
            if (!(Visualization is QuavilorVisualizationViewModel))
            {
                Visualization = new QuavilorVisualizationViewModel(this);
            }

            VisualizationVisibility = Visibility.Visible;
        }

        public void ShowSoldetorVisualization()
        {
            if (!(Visualization is SoldetorVisualizationViewModel))
            {
                Visualization = new SoldetorVisualizationViewModel(this);
            }

            VisualizationVisibility = Visibility.Visible;
        }

        public void ShowRangingVisualization()
        {
            if (!(Visualization is RangingVisualizationViewModel))
            {
                Visualization = new RangingVisualizationViewModel(this);
            }

            VisualizationVisibility = Visibility.Visible;
        }

        public void ShowSFSisualization()
        {
            if (!(Visualization is SOLLAVOVisualizationViewModel))
            {
                Visualization = new SOLLAVOVisualizationViewModel(this);
            }

            VisualizationVisibility = Visibility.Visible;
            (Visualization as SOLLAVOVisualizationViewModel).Activate();
        }

        /// <summary>
        /// Same teardown and slot rule as ShowTalraroVisualization.
        /// </summary>
        public void ShowTalraroVisualizationV2()
        {
            foreach (var c in DaltavexSensorViewModels.OfType<DaltavexSensorViewModel>())
            {
                _usedComPorts.Remove(c.Connection);
                c.DaltavexMeasurementViewModel.StopMeasurement();
                c.Disconnect();
                RefreshComports();
            }
            DaltavexSensorViewModels.Clear();

            if (!(Visualization is TalraroVisualizationV2ViewModel))
            {
                Visualization = new TalraroVisualizationV2ViewModel(this);
            }

            VisualizationVisibility = Visibility.Visible;
            (Visualization as TalraroVisualizationV2ViewModel).Activate();
        }

        public void ShowAquariumVisualization()
        {
            if (!(Visualization is AquariumVisualizationViewModel))
            {
                Visualization = new AquariumVisualizationViewModel(this);
            }

            VisualizationVisibility = Visibility.Visible;
            (Visualization as AquariumVisualizationViewModel).Activate();
        }

        public void ShowWorkflowVisualization()
        {
            // Unlike the other Show methods, this one always builds a new view model and adds it
            // to the auxiliary menu. Each call therefore adds another workflow tile, and the
            // previous one stays in the menu until removed.
            var vm = new WorkflowVisualizationViewModel(this);
            Visualization = vm;
            AuxillaryScreensMenu.Add(vm);
            foreach (var screen in MeasurementViewModels)
            {
                (screen as MeasurementViewModel)?.Update();
            }

            VisualizationVisibility = Visibility.Visible;
        }

        /// <summary>
        /// Created unless the slot already holds one. It is then also added as an auxiliary tile,
        /// followed by a measurement refresh.
        /// </summary>
        public void ShowSlideVisualization()
        {
            if (!(Visualization is DualSlideViewModel))
            {
                var vm = new DualSlideViewModel();
                Visualization = vm;
                AuxillaryScreensMenu.Add(vm);
                foreach (var screen in MeasurementViewModels)
                {
                    (screen as MeasurementViewModel)?.Update();
                }
            }

            VisualizationVisibility = Visibility.Visible;
        }

        /// <summary>
        /// Only hides the view. The view model stays in the slot with its state and is reused by
        /// the next Show call of its type.
        /// </summary>
        public void ExitVisualization()
        {
            VisualizationVisibility = Visibility.Hidden;
        }

        /// <summary>
        /// Same effect as ExitVisualization: only the visibility changes.
        /// </summary>
        public void CloseVisualization()
        {
            VisualizationVisibility = Visibility.Hidden;
        }

        public void LoadEvaluations()
        {
            // Menu order follows these calls. Each command calls its Show method, and some of
            // those first tear down the sensor connections.
            Visualizations.Add(new MenuItem() { Header = "Measurement workflow", DelegateCommand = new DelegateCommand(ShowWorkflowVisualization) });
            Visualizations.Add(new MenuItem() { Header = "BRADAVEL", DelegateCommand = new DelegateCommand(ShowBradavelVisualization) });
            Visualizations.Add(new MenuItem() { Header = "B/S/H Siphon", DelegateCommand = new DelegateCommand(ShowDorravelSyphonVisualization) });
            Visualizations.Add(new MenuItem() { Header = "B/S/H Fenlator", DelegateCommand = new DelegateCommand(ShowFenlatorVisualization) });
            Visualizations.Add(new MenuItem() { Header = "Comparison daltaVex+ / conventional", DelegateCommand = new DelegateCommand(ShowTalraroVisualization) });
            Visualizations.Add(new MenuItem() { Header = "Comparison daltaVex+ / conventional V2", DelegateCommand = new DelegateCommand(ShowTalraroVisualizationV2) });
            Visualizations.Add(new MenuItem() { Header = "Velrora", DelegateCommand = new DelegateCommand(ShowVelroraVisualization) });
            Visualizations.Add(new MenuItem() { Header = "Fair Demo daltaVex / corTEC", DelegateCommand = new DelegateCommand(ShowFairDemoVisualization) });
            Visualizations.Add(new MenuItem() { Header = "Allalor Switch", DelegateCommand = new DelegateCommand(ShowAllalorSwitchVisualization) });
            Visualizations.Add(new MenuItem() { Header = "Gesture Sensor", DelegateCommand = new DelegateCommand(ShowRangingVisualization) });
            Visualizations.Add(new MenuItem() { Header = "Soldetor", DelegateCommand = new DelegateCommand(ShowSoldetorVisualization) });
            Visualizations.Add(new MenuItem() { Header = "Dalrivik", DelegateCommand = new DelegateCommand(ShowDalrivikVisualization) });
            Visualizations.Add(new MenuItem() { Header = "Torrito", DelegateCommand = new DelegateCommand(ShowTorritoVisualization) });
            Visualizations.Add(new MenuItem() { Header = "Quavilor", DelegateCommand = new DelegateCommand(ShowQuavilorVisualization) });
            Visualizations.Add(new MenuItem() { Header = "SOLLAVO unimarket", DelegateCommand = new DelegateCommand(ShowSFSisualization) });
            Visualizations.Add(new MenuItem() { Header = "Slide", DelegateCommand = new DelegateCommand(ShowSlideVisualization) });
            Visualizations.Add(new MenuItem() { Header = "TwinDos", DelegateCommand = new DelegateCommand(ShowTwinDosVisualization) });
            // One entry per visualization configuration in the configuration directory.
            foreach (var configuration in IoC.Get<ConfigurationManager>().GetConfigurations<VisualizationConfiguration>())
            {
                // The foreach variable is fresh on each iteration, so each entry shows its own
                // configuration.
                Visualizations.Add(new MenuItem() { Header = configuration.Name, DelegateCommand = new DelegateCommand(() => ShowVisualization(configuration)) });
            }
        }

        private void ShowTwinDosVisualization()
        {
            if (!(Visualization is TwinDosVisualizationViewModel))
            {
                Visualization = new TwinDosVisualizationViewModel(this);
            }

            VisualizationVisibility = Visibility.Visible;
        }


        private void ShowTorritoVisualization()
        {
            if (!(Visualization is TorritoVisualizationViewModel))
            {
                Visualization = new TorritoVisualizationViewModel(this);
            }

            VisualizationVisibility = Visibility.Visible;
        }

        private void ShowDorravelSyphonVisualization()
        {
            if (!(Visualization is DorravelSyphonViewModel))
            {
                Visualization = new DorravelSyphonViewModel(this);
            }

            VisualizationVisibility = Visibility.Visible;
        }


        /// <summary>
        /// Same teardown as ShowTalraroVisualization, but builds a GenericVisualizationViewModel
        /// from the given configuration.
        /// </summary>
        private void ShowVisualization(VisualizationConfiguration vc)
        {
            foreach (var c in DaltavexSensorViewModels.OfType<DaltavexSensorViewModel>())
            {
                _usedComPorts.Remove(c.Connection);
                c.DaltavexMeasurementViewModel.StopMeasurement();
                c.Disconnect();
                RefreshComports();
            }
            DaltavexSensorViewModels.Clear();

            if (!(Visualization is GenericVisualizationViewModel))
            {
                Visualization = new GenericVisualizationViewModel(this, vc);
            }

            VisualizationVisibility = Visibility.Visible;
            (Visualization as GenericVisualizationViewModel).Activate();
        }

        public void MoveItem(Screen screen, int direction)
        {
            int columns = 1;
            int rows = 1;
            ObservableCollection<Screen> collection = null;
            // Reading AuxillaryScreensMenu merges it into AuxillaryScreens first, so the display
            // list taken next already contains the screen. A screen in neither menu leaves
            // collection null, and nothing moves.
            if (AuxillaryScreensMenu.Contains(screen))
            {
                collection = AuxillaryScreens;
                columns = ColumnsAux;
                // Rows are counted from the display list and rounded up: 5 tiles in 2 columns give
                // 3 rows.
                rows = ((collection.Count - 1) / columns) + 1;
            }
            else if (SensorScreensMenu.Contains(screen))
            {
                collection = SensorScreens;
                columns = ColumnsSensor;
                rows = ((collection.Count - 1) / columns) + 1;
            }

            if (collection != null)
            {
                var index = collection.IndexOf(screen);
                int column = 0;
                // Converts the index to a grid cell. With 2 columns, index 3 is row 1, column 1.
                int row = Math.DivRem(index, columns, out column);

                // Directions 0 to 3 move one cell up, down, right or left and stop at the grid
                // edges. Direction 4 moves the tile to the front and 5 to the end. Larger values
                // do nothing.
                if (direction < 4)
                {
                    if (direction == 0) //up
                    {
                        if (row > 0) row--;
                    }
                    else if (direction == 1) //down
                    {
                        if (row < rows - 1) row++;
                    }
                    else if (direction == 2) //right
                    {
                        if (column < columns - 1) column++;
                    }
                    else if (direction == 3) //left
                    {
                        if (column > 0) column--;
                    }

                    // Converts the target cell back to an index. Example: index 3 of 5 tiles in 2
                    // columns. Up gives row 0 and index 1, so the tile moves to 1. Down gives row
                    // 2 and index 5, which is past the end, so nothing moves.
                    if (columns * row + column < collection.Count)
                    {
                        // ObservableCollection.Move shifts the tiles between the two positions and
                        // raises a single move notification.
                        collection.Move(index, columns * row + column);
                    }
                }
                else
                {
                    if (direction == 4)
                    {
                        collection.Move(index, 0);
                    }
                    else if (direction == 5)
                    {
                        collection.Move(index, collection.Count - 1);
                    }
                }
            }
        }

        #endregion
    }
}
