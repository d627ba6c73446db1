/*
 * Checks the program's start, built once through SharedStart. IoC hands out the container's single
 * instances of the program's services. A value published on the event aggregator reaches a signal
 * that a Measurement then logs to a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using GALLANIX.DalleNix.Properties;
using RemoteMonitoring;
using SignalManagement;
using Xunit;

namespace Tests.Start
{
    [Collection(SharedStart.Collection)]
    public class StartTests
    {
        [Fact]
        public void Container_GivesTheProgramOneInstanceOfEachService()
        {
            // Reading Start builds the AppStart the first time any test in the run needs it.
            var container = SharedStart.Start.Container;

            // IoC returns the same instance as the container, which shows that IoC resolves from
            // this container.
            Assert.Same(container.GetInstance<ISignalManager>(), IoC.Get<ISignalManager>());
            Assert.IsType<SignalManager>(IoC.Get<ISignalManager>());
            Assert.Same(IoC.Get<IEventAggregator>(), IoC.Get<IEventAggregator>());
            Assert.Same(IoC.Get<IWindowManager>(), IoC.Get<IWindowManager>());
            Assert.IsType<RemoteMonitor>(IoC.Get<IRemoteMonitor>());
            Assert.Same(IoC.Get<IRemoteMonitor>(), IoC.Get<IRemoteMonitor>());
            Assert.Same(IoC.Get<SignalObserver>(), IoC.Get<SignalObserver>());
            Assert.Same(IoC.Get<ConfigurationManager>(), IoC.Get<ConfigurationManager>());
            Assert.Equal(new DirectoryInfo(Settings.Default.ConfigurationDirectory).FullName,
                IoC.Get<ConfigurationManager>().ConfigurationDirectory.FullName);
        }

        [Fact]
        public async Task DeviceSignals_ReachTheSignalManagerAMeasurementReads()
        {
            var start = SharedStart.Start;
            // The test never registers the device; it relies on construction doing that, since the
            // signal is looked up in manager.Signals by full name and unregistered in finally.
            var device = new GenericSignalDevice("StartTestPump", new List<string> { "Level" });
            var manager = IoC.Get<ISignalManager>();
            var directory = Path.Combine(Path.GetTempPath(), "start_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            try
            {
                // Sets StartTestPump:Level to 7 through the aggregator, as the program's other
                // parts would.
                await IoC.Get<IEventAggregator>().PublishOnCurrentThreadAsync(new SetSignalMessage { Name = "StartTestPump:Level", Value = 7 });

                var measurement = new Measurement("start") { LoggingDirectory = directory };
                measurement.AddSignal(manager.Signals.First(s => s.FullName == "StartTestPump:Level"));
                measurement.Start();
                measurement.Trigger();
                var end = DateTime.Now.AddSeconds(5);
                string file = null;
                while (DateTime.Now < end && (file = Directory.GetFiles(directory).FirstOrDefault()) == null) Thread.Sleep(20);
                Assert.NotNull(file);
                while (DateTime.Now < end && !ReadLines(file).Any(l => l.EndsWith("\t7\t"))) Thread.Sleep(20);
                measurement.Stop();
                Assert.Contains(ReadLines(file), l => l.EndsWith("\t7\t"));
            }
            finally
            {
                manager.UnregisterSignalSource(device);
            }
        }

        private static string[] ReadLines(string file)
        {
            // FileShare.ReadWrite lets the test read the file while the measurement still holds it
            // open for writing.
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                // Accepts both Windows and Unix line endings and drops empty lines.
                return reader.ReadToEnd().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            }
        }
    }
}
