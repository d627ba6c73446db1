/*
 * Publishes this machine's signal values and alarm states to RabbitMQ as JSON, once per configured
 * interval, on a background task. Configure loads the XAML configuration and may call Start; Start
 * connects, declares two fanout exchanges named after the machine and begins the loop; Close stops
 * the loop and closes the channel and connection. Running only reflects whether a publish task is
 * held, so Close and any publish failure both end the loop by clearing that reference. The
 * configuration properties read through the loaded object, so Configure must run before them.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using Caliburn.Micro;
using RabbitMQ.Client;
using SignalManagement;

namespace RemoteMonitoring
{
    public class RemoteMonitor : IRemoteMonitor
    {
        IModel _channel;
        IConnection _connection;
        RemoteMonitorConfiguration _configuration;
        Task _publishTask;
        SignalImageSerializer serializer = new SignalImageSerializer();

        public int Interval
        {
            get { return _configuration.Interval;}
            set { _configuration.Interval = value; }
        }

        public bool Autostart
        {
            get { return _configuration.Autostart;}
            set { _configuration.Autostart = value; }
        }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// True between a successful Start and the next Close; a failed connect in Start leaves it
        /// false.
        /// </summary>
        public bool Running => _publishTask != null;

        public string Server
        {
            get { return _configuration.Server; }
            set { _configuration.Server = value; }
        }

        /// <summary>
        /// Matches the exchange name Start declares, so a RemoteReceiver given this value receives
        /// the signal images.
        /// </summary>
        public string Channel
        {
            get { return Environment.MachineName; }
        }


        /// <summary>
        /// A publish failure records the message and shuts the monitor down instead of retrying;
        /// the loop then finds no task and ends.
        /// </summary>
        void Publish(string exchange, string data)
        {
            try
            {
                _channel.BasicPublish(exchange, "",
                    false, null,
                    Encoding.UTF8.GetBytes(data));
            }
            catch (Exception exception)
            {
                ErrorMessage = exception.Message;
                Close();
            }
        }

        public void Start()
        {
            if (!Running)
            {
                
                try
                {
                    _signalManager = IoC.Get<ISignalManager>();
                    var service = new RabbitMqService();
                    _connection = service.GetRabbitMqConnection(_configuration.Server);
                    _channel = _connection.CreateModel();
                    // Both exchanges are fanout, so the empty routing key used by Publish reaches
                    // every bound queue; the ":Alarms" suffix must match the name RemoteReceiver
                    // binds to.
                    _channel.ExchangeDeclare(Environment.MachineName, "fanout");
                    _channel.ExchangeDeclare(Environment.MachineName + ":Alarms", "fanout");


                    // Reset here because Close leaves it true.
                    _exit = false;
                    _publishTask = new Task(PublishTask);
                    _publishTask.Start();
                }
                catch (Exception exception)
                {
                    MessageBox.Show("Could not connect to visu server " + _configuration.Server+": "+exception.Message);
                }
            }
        }

        private string _remoteMonitorConfigurationFile;
        private ISignalManager _signalManager;

        public void Configure(string remoteMonitorConfigurationFile)
        {
            _remoteMonitorConfigurationFile = remoteMonitorConfigurationFile;
            _configuration = RemoteMonitorConfiguration.Load(remoteMonitorConfigurationFile);
            if (_configuration.Autostart)
            {
                Start();
            }
        }

        public void SaveConfiguration()
        {
            RemoteMonitorConfiguration.Save(_remoteMonitorConfigurationFile, _configuration);
        }

        bool _exit = false;
        void PublishTask()
        {
            // Comparing with the current task's id stops this loop once Close clears _publishTask
            // or a later Start replaces it.
            while (!_exit && Task.CurrentId == _publishTask?.Id)
            {
                try
                {
                    int time = 0;

                    PublishSignals();
                    PublishAlarms();

                    // Sleeps in 20 ms steps up to Interval: 1000 gives 50 sleeps, 30 gives two
                    // sleeps (40 ms), and zero or a negative value publishes again without
                    // waiting.
                    while (time < Interval)
                    {
                        Thread.Sleep(20);
                        time += 20;
                    }
                }
                catch (Exception)
                {
                    Close();
                }
            }

        }

        private void PublishAlarms()
        {
            var alarmImage = new AlarmImage();
            foreach (var malarm in IoC.Get<SignalObserver>().Alarms)
            {
                alarmImage.Add(malarm.Key,malarm.Value);

            }

            var alarmImageJson = new AlarmImageSerializer().Serialize(alarmImage); 

            Publish(Environment.MachineName+":Alarms",alarmImageJson);
        }

        private void PublishSignals()
        {
            var image = new SignalImage();
            foreach (var signal in _signalManager.Signals)
            {
                // Only the first signal with a given full name is sent, and block signals are left
                // out; a value Convert.ToSingle cannot handle throws, and the loop then closes the
                // monitor.
                if (!image.ContainsKey(signal.FullName))
                {
                    if (!(signal is IBlockSignal))
                    {
                        image.Add(signal.FullName, Convert.ToSingle(signal.GetValue()));
                    }
                }
            }

            var signalImageJson = serializer.Serialize(image);

            Publish(Environment.MachineName, signalImageJson);
        }

        public void Close()
        {
            if (Running)
            {
                try
                {
                    _exit = true;
                    // Waits at most 100 ms for the loop, which may still be sleeping, before
                    // dropping the task and closing the channel and connection.
                    _publishTask.Wait(100);
                    _publishTask = null;
                    _channel.Close();
                    _connection.Close();
                }
                catch (Exception)
                {
                    // Even if closing fails, the task is cleared so Running becomes false.
                    _publishTask = null;
                }
            }
        }
    }
}
