using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using RabbitMQ.Client;
using RabbitMQ.Client.Exceptions;
using RemoteMonitoring;
using SignalManagement;
using Xunit;

namespace Tests.RemoteMonitoring
{
    /// <summary>A device as the parts make them: a named source of signals.</summary>
    internal class Chamber : ISignalSource
    {
        public Signal<double> Temperature = new Signal<double>("Chamber", "T");
        public Signal<double> Humidity = new Signal<double>("Chamber", "H");
        public string Name => "Chamber";
        public IEnumerable<ISignal> GetSignals() => new ISignal[] { Temperature, Humidity };
    }

    /// <summary>Runs alone, after the parallel tests: these tests point Caliburn's IoC at their own container.</summary>
    [CollectionDefinition("RemoteMonitoring", DisableParallelization = true)]
    public class RemoteMonitoringCollection { }

    /// <summary>
    /// Needs the RabbitMQ server on this machine with the vhost and user RabbitMqService names
    /// (.ci/run sets them up). Caliburn's IoC is pointed at a SimpleContainer holding what
    /// RemoteMonitor fetches from it, and given back afterwards: the program's start holds the other
    /// tests' devices, and the monitor closes on the first value it cannot publish as a number.
    /// </summary>
    [Collection("RemoteMonitoring")]
    public class RemoteMonitoringTests : IDisposable
    {
        private readonly Func<Type, string, object> _previous = IoC.GetInstance;

        public void Dispose() => IoC.GetInstance = _previous;

        private static void UseProgram(ISignalManager manager, SignalObserver observer)
        {
            var container = new SimpleContainer();
            container.Instance(manager);
            container.Instance(observer);
            IoC.GetInstance = container.GetInstance;
        }

        private static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition() && DateTime.Now < end) Thread.Sleep(20);
            return condition();
        }

        private static void Set(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);

        /// <summary>
        /// Under Mono, Configure (RemoteMonitorConfiguration.Load: WPF's XamlReader) and Start
        /// (MessageBox in its catch) fail as a whole, so this does what they do: it hands the
        /// monitor its configuration, connects through RabbitMqService to the configured server,
        /// declares the two exchanges and runs the monitor's own PublishTask.
        /// </summary>
        private static RemoteMonitor Started(out IConnection connection)
        {
            var monitor = new RemoteMonitor();
            Set(monitor, "_configuration", new RemoteMonitorConfiguration { Server = "localhost", Interval = 50 });
            Set(monitor, "_signalManager", IoC.Get<ISignalManager>());
            connection = new RabbitMqService().GetRabbitMqConnection(monitor.Server);
            var channel = connection.CreateModel();
            channel.ExchangeDeclare(monitor.Channel, "fanout");
            channel.ExchangeDeclare(monitor.Channel + ":Alarms", "fanout");
            Set(monitor, "_connection", connection);
            Set(monitor, "_channel", channel);
            var publishTask = typeof(RemoteMonitor).GetMethod("PublishTask", BindingFlags.NonPublic | BindingFlags.Instance);
            var task = new Task(() => publishTask.Invoke(monitor, null)); // as Start: the loop runs while it is the monitor's task
            Set(monitor, "_publishTask", task);
            task.Start();
            return monitor;
        }

        [Fact]
        public void Monitor_PublishesSignalsAndAlarms_ReceiverRaisesThem()
        {
            ISignalManager manager = new SignalManager();
            var chamber = new Chamber();
            manager.RegisterSignalSource(chamber);
            chamber.Temperature.AddValue(31.5);
            chamber.Humidity.AddValue(48.25);
            var observer = new SignalObserver();
            observer.Configure(manager, new ValueObservers
            {
                new ValueObserver { SignalName = "Chamber:T", Condition = Condition.Greater, Value = 30 },
                new ValueObserver { SignalName = "Chamber:H", Condition = Condition.Smaller, Value = 10 },
            });
            UseProgram(manager, observer);

            var monitor = Started(out _);
            SignalImage data = null;
            AlarmImage alarms = null;
            var receiver = new RemoteReceiver("localhost", monitor.Channel)
            {
                DataArrived = image => data = image,
                AlarmsArrived = image => alarms = image,
            };
            try
            {
                Assert.True(WaitFor(() => data != null && alarms != null && alarms["Chamber:T"]));
                Assert.Equal(31.5f, data["Chamber:T"]);
                Assert.Equal(48.25f, data["Chamber:H"]);
                Assert.False(alarms["Chamber:H"]);

                chamber.Humidity.AddValue(5.0);
                Assert.True(WaitFor(() => data["Chamber:H"] == 5f && alarms["Chamber:H"]));
            }
            finally
            {
                monitor.Close();
                receiver.Stop();
            }
            Assert.False(monitor.Running);
        }

        [Fact]
        public void BrokerLost_MonitorStopsWithError_UnreachableBrokerThrows()
        {
            ISignalManager manager = new SignalManager();
            manager.RegisterSignalSource(new Chamber());
            UseProgram(manager, new SignalObserver());
            var monitor = Started(out var connection);

            connection.Close();
            Assert.True(WaitFor(() => !monitor.Running));
            Assert.NotNull(monitor.ErrorMessage);

            Assert.Throws<BrokerUnreachableException>(() => new RemoteReceiver("broker.invalid", monitor.Channel));
        }
    }
}
