/*
 * Contract for a monitor that publishes its values to a server at an interval, with its settings
 * loaded and saved separately.
 */
namespace RemoteMonitoring
{
    public interface IRemoteMonitor
    {
        bool Autostart { get;  set; }
        string ErrorMessage { get; set; }
        int Interval { get; set; }
        bool Running { get; }
        string Server { get; set; }

        string Channel { get; }

        void Close();
        void Start();
        void Configure(string rc);
        void SaveConfiguration();
    }
}
