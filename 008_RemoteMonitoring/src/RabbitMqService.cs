/*
 * Opens a RabbitMQ connection to the given host with fixed credentials and a fixed virtual host;
 * callers create their channels from it.
 */
using RabbitMQ.Client;

namespace RemoteMonitoring
{
    public class RabbitMqService
    {
        public IConnection GetRabbitMqConnection(string server)
        {
            var factory = new ConnectionFactory();
            factory.HostName = server;

            factory.UserName = "liveview";
            factory.Password = "<password>";
            factory.VirtualHost = "liveview";
            // CreateConnection throws if the broker cannot be reached; RemoteMonitor.Start catches
            // this and shows a message box.
            return factory.CreateConnection();

        }
    }
}
