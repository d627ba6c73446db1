/*
 * Tests the signal-management classes without hardware: SignalManager registration, Measurement
 * logs with block signals written to separate CSV files, TimeTrigger ticks and SignalObserver
 * alarms. Each test builds its own sources and signals and writes logs to a fresh temporary
 * directory. Work done on other threads is awaited by polling with WaitFor, and log files are read
 * through ReadLines while they may still be open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SignalManagement;
using Xunit;

namespace Tests.SignalManagement
{
    /// <summary>A device as the parts make them: a named source of signals.</summary>
    internal class TestSource : ISignalSource
    {
        public TestSource(string name, params ISignal[] signals) { Name = name; Signals = signals.ToList(); }
        public List<ISignal> Signals { get; }
        public string Name { get; }
        public IEnumerable<ISignal> GetSignals() => Signals;
    }

    /// <summary>
    /// A string signal that also carries an Index; the measurement test expects that index at the
    /// end of the block file name, as in _Scope_Wave_1.csv.
    /// </summary>
    internal class TestBlockSignal : Signal<string>, IBlockSignal
    {
        public TestBlockSignal(string device, string name) : base(device, name) { }
        public int Index { get; set; }
    }

    internal class CountingSink : ITriggerSink
    {
        /// <summary>
        /// Incremented with Interlocked because Trigger runs on the trigger's thread while the test
        /// thread reads the count.
        /// </summary>
        public int Count;
        public void Trigger() => Interlocked.Increment(ref Count);
    }

    public class SignalManagementTests
    {
        private static string NewDirectory()
        {
            // A GUID in the name gives each test its own empty directory, so Single() can only
            // find that test's log.
            var dir = Path.Combine(Path.GetTempPath(), "sm_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Polls every 20 ms until the condition holds or time runs out, then checks once more so
        /// the result reflects the final state; it returns false on timeout instead of throwing,
        /// for use in Assert.True.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition() && DateTime.Now < end) Thread.Sleep(20);
            return condition();
        }

        [Fact]
        public void SignalManager_RegistersSourcesAndTriggers()
        {
            var manager = new SignalManager();
            var changes = 0;
            manager.SignalsChangedEvent += (s, e) => changes++;
            var temperature = new Signal<double>("Chamber", "Temp");
            var source = new TestSource("Chamber", temperature, new Signal<int>("Chamber", "Mode"));
            // The manager is expected to list this trigger with a "System:" prefix, so "20ms" is
            // looked up as "System:20ms".
            var trigger = new TimeTrigger(TimeSpan.FromMilliseconds(20), "20ms");
            var sink = new CountingSink();

            manager.RegisterSignalSource(source);
            manager.RegisterTriggerSource(trigger);

            Assert.Same(temperature, manager.Signals.First(s => s.FullName == "Chamber:Temp"));
            Assert.Null(manager.Signals.FirstOrDefault(s => s.FullName == "Chamber:Humidity"));
            var registered = manager.TriggerSources.Single(t => t.TriggerSourceName == "System:20ms");
            registered.Subscribe(sink);
            registered.StartTrigger();
            Assert.True(WaitFor(() => sink.Count > 0));
            registered.StopTrigger();

            manager.UnregisterSignalSource(source);
            Assert.Empty(manager.Signals);
            // One change event each for registering the source, registering the trigger and
            // unregistering the source.
            Assert.Equal(3, changes);
        }

        [Fact]
        public void Measurement_WritesARowPerTriggerAndBlocksToCsv()
        {
            var manager = new SignalManager();
            var temperature = new Signal<double>("Chamber", "Temp");
            var mode = new Signal<int>("Chamber", "Mode");
            var status = new Signal<string>("Chamber", "Status");
            // The block signal gets no column in the header or rows; it is written to its own CSV
            // file instead.
            var wave = new TestBlockSignal("Scope", "Wave");
            manager.RegisterSignalSource(new TestSource("Chamber", temperature, mode, status));
            manager.RegisterSignalSource(new TestSource("Scope", wave));
            var directory = NewDirectory();

            var measurement = new Measurement("run") { LoggingDirectory = directory, IncludeDeviceNames = true };
            measurement.Metadata.Add("Comment:\tnone");
            foreach (var name in new[] { "Chamber:Temp", "Chamber:Mode", "Chamber:Status", "Scope:Wave" })
            {
                measurement.AddSignal(manager.Signals.First(s => s.FullName == name));
            }
            manager.AddMeasurement(measurement);
            // StartLogging creates the log file at once, named after the measurement plus a
            // suffix, so it can be found before any trigger.
            manager.StartLogging("run");

            var file = Directory.GetFiles(directory, "run_*.txt").Single();
            temperature.AddValue(21.5);
            mode.AddValue(3);
            wave.AddValue("1;2;3");
            wave.Index = 1;
            // Each Trigger appends one row, so with the metadata line and the header the file
            // reaches three lines; writing happens on another thread, hence the wait.
            measurement.Trigger();
            Assert.True(WaitFor(() => ReadLines(file).Length == 3));
            // Only temperature and status change, so the second row is expected to repeat the
            // mode's last value, 3.
            temperature.AddValue(22.5);
            status.AddValue("OPEN");
            measurement.Trigger();
            Assert.True(WaitFor(() => ReadLines(file).Length == 4));
            manager.StopLogging();

            var lines = ReadLines(file);
            Assert.Equal("*\tComment:\tnone", lines[0]);
            // With IncludeDeviceNames the header uses full names, each column, the last one too,
            // is followed by a tab, and Scope:Wave has no column.
            Assert.Equal("Time(ms)\tChamber:Temp\tChamber:Mode\tChamber:Status\t", lines[1]);
            Assert.EndsWith("\t21.5\t3\t\t", lines[2]); // a string signal without a value gives an empty cell
            Assert.EndsWith("\t22.5\t3\tOPEN\t", lines[3]);
            // Block files go to a directory named like the log file without its ".txt" extension.
            var blockDirectory = file.Substring(0, file.Length - 4);
            Assert.True(WaitFor(() => Directory.GetFiles(blockDirectory, "*.csv").Length == 1));
            var block = Directory.GetFiles(blockDirectory, "*.csv").Single();
            Assert.EndsWith("_Scope_Wave_1.csv", block);
            Assert.Equal("1;2;3", File.ReadAllText(block));
        }

        [Fact]
        public void Measurement_HeaderWithoutDeviceNames_AndSecondStartWithinASecondFails()
        {
            var directory = NewDirectory();
            var measurement = new Measurement("twice") { LoggingDirectory = directory };
            measurement.AddSignal(new Signal<double>("Chamber", "Temp"));
            measurement.Start();
            var file = Directory.GetFiles(directory, "twice_*.txt").Single();

            // A second measurement with the same name in the same directory, started within the
            // same second, is expected to fail with IOException.
            Assert.Throws<IOException>(() => new Measurement("twice") { LoggingDirectory = directory }.Start());
            measurement.Stop();
            // Without a trigger the file holds only the header after Stop, and without
            // IncludeDeviceNames the column is the bare signal name.
            Assert.True(WaitFor(() => ReadLines(file).Length == 1));
            Assert.Equal("Time(ms)\tTemp\t", ReadLines(file)[0]);
        }

        [Fact]
        public void TimeTrigger_CallsSubscribersAtItsIntervalUntilStopped()
        {
            var trigger = new TimeTrigger(TimeSpan.FromMilliseconds(50), "50ms");
            var sink = new CountingSink();
            var removed = new CountingSink();
            trigger.Subscribe(sink);
            trigger.Subscribe(removed);
            trigger.Unsubscribe(removed);

            var started = DateTime.Now;
            trigger.StartTrigger();
            // The bound below requires at least 180 ms for four 50 ms ticks, so the first tick is
            // expected only after one interval, not at start.
            Assert.True(WaitFor(() => sink.Count >= 4));
            var elapsed = DateTime.Now - started;
            trigger.StopTrigger();
            var counted = sink.Count;
            // After StopTrigger the count must not move during 200 ms, which is four intervals of
            // a timer still running.
            Thread.Sleep(200);

            Assert.True(elapsed >= TimeSpan.FromMilliseconds(180), elapsed.ToString());
            Assert.Equal(counted, sink.Count);
            Assert.Equal(0, removed.Count);
            Assert.Equal("System:50ms", trigger.TriggerSourceName);
            Assert.Throws<ArgumentException>(() => new TimeTrigger(TimeSpan.Zero, "0ms"));
        }

        [Fact]
        public void SignalObserver_SetsAndClearsAlarmsAtTheLimits()
        {
            var manager = new SignalManager();
            var temperature = new Signal<double>("Chamber", "Temp");
            var level = new Signal<int>("Tank", "Level");
            var text = new Signal<string>("Tank", "State");
            manager.RegisterSignalSource(new TestSource("Chamber", temperature));
            manager.RegisterSignalSource(new TestSource("Tank", level, text));
            var observers = new ValueObservers
            {
                new ValueObserver { SignalName = "Chamber:Temp", Condition = Condition.Greater, Value = 30 },
                new ValueObserver { SignalName = "Tank:Level", Condition = Condition.Smaller, Value = 10 },
                new ValueObserver { SignalName = "Tank:State", Condition = Condition.Greater, Value = 1 },
                new ValueObserver { SignalName = "Missing:Signal", Condition = Condition.Greater, Value = 0 },
            };
            var observer = new SignalObserver();
            observer.Configure(manager, observers);

            temperature.AddValue(35.0);
            level.AddValue(5);
            text.AddValue("2");
            observer.Evaluate();
            // 35 > 30 and 5 < 10 set alarms, the string "2" is read as the number 2 > 1, and the
            // observer of a missing signal still has an entry, which stays false.
            Assert.True(observer.Alarms["Chamber:Temp"]);
            Assert.True(observer.Alarms["Tank:Level"]);
            Assert.True(observer.Alarms["Tank:State"]);
            Assert.False(observer.Alarms["Missing:Signal"]);

            // Values exactly at the limits clear the alarms: the comparisons are strict, so 30 is
            // not greater than 30 and 10 is not smaller than 10.
            temperature.AddValue(30.0);
            level.AddValue(10);
            text.AddValue("not a number");
            observer.Evaluate();
            Assert.False(observer.Alarms["Chamber:Temp"]);
            Assert.False(observer.Alarms["Tank:Level"]);
            // A string that cannot be read as a number leaves that alarm set as it was.
            Assert.True(observer.Alarms["Tank:State"]);

            Assert.Throws<ArgumentException>(() => new SignalObserver().Configure(manager, new ValueObservers { observers[0], observers[0] }));
        }

        private static string[] ReadLines(string file)
        {
            // FileShare.ReadWrite lets the log be read while the measurement still holds it open
            // for writing.
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                // Splitting on '\n' and dropping empty entries keeps the trailing newline from
                // adding a line, so counts match the lines written.
                return reader.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }
    }
}
