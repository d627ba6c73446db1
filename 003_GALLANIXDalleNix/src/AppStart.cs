namespace GALLANIX.DalleNix
{
    using System.IO;
    using Caliburn.Micro;
    using GALLANIX.DalleNix.Model;
    using GALLANIX.DalleNix.Properties;
    using RemoteMonitoring;
    using SignalManagement;

    /// <summary>
    /// The program's start without WPF: the container with the one instance of each service the
    /// code fetches through IoC.Get, and the shell.
    /// </summary>
    public partial class AppStart
    {
        public SimpleContainer Container { get; } = new SimpleContainer();

        public AppStart()
        {
            Container.Singleton<ISignalManager, SignalManager>();
            Container.Instance(new ConfigurationManager(new DirectoryInfo(Settings.Default.ConfigurationDirectory)));
            Container.Singleton<IEventAggregator, EventAggregator>();
            Container.Singleton<IWindowManager, WindowManager>();
            Container.Singleton<IRemoteMonitor, RemoteMonitor>();
            Container.Singleton<SignalObserver>();

            IoC.GetInstance = Container.GetInstance;
            IoC.GetAllInstances = service => Container.GetAllInstances(service);
            IoC.BuildUp = Container.BuildUp;
        }
    }
}
