/*
 * Gives serial-driver tests a scripted partner. The constructor starts socat, polls with
 * Bench.Until until both link paths exist, opens the peer end and starts a background reader. The
 * reader collects bytes until a 50 ms read timeout, treats that pause as the end of a burst, cuts
 * the burst into commands with the regex and answers each one in turn. Commands are stored under a
 * lock shared with the Received snapshot. Dispose undoes the setup in reverse order: thread, port,
 * socat, directory. Bench adds polling waits and lookup of signal values by name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Caliburn.Micro;
using SignalManagement;

namespace Tests.Gallanix
{
    /// <summary>
    /// A serial instrument on a socat pty pair: the code opens PortName, the peer reads the other end,
    /// cuts what arrives into commands by a pattern and writes Answer's reply (null: none).
    /// </summary>
    public sealed class InstrumentPeer : IDisposable
    {
        /// <summary>
        /// Eight hex digits of a fresh GUID make the directory unique per instance, so concurrent
        /// peers never share link paths.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "peer" + Guid.NewGuid().ToString("N").Substring(0, 8));
        private readonly Process _socat;
        private readonly SerialPort _port;
        private readonly Thread _thread;
        private volatile bool _stop;
        private readonly List<string> _received = new List<string>();

        public InstrumentPeer(string commandPattern, Func<string, string> answer)
        {
            Directory.CreateDirectory(_dir);
            PortName = Path.Combine(_dir, "dev");
            var peer = Path.Combine(_dir, "peer");
            _socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={PortName} pty,raw,echo=0,link={peer}") { UseShellExecute = false });
            // socat creates the links some time after it starts, so the port is opened only once
            // both exist.
            Bench.Until(() => File.Exists(PortName) && File.Exists(peer));
            // The 50 ms ReadTimeout is the framing rule: a 50 ms gap with no bytes ends a burst
            // and triggers the parsing in the catch block.
            _port = new SerialPort(peer, 9600) { ReadTimeout = 50 };
            _port.Open();
            _thread = new Thread(() =>
            {
                var buffer = new StringBuilder();
                while (!_stop)
                {
                    try
                    {
                        buffer.Append((char)_port.ReadByte());
                    }
                    catch (TimeoutException)
                    {
                        // Matching runs only on a pause, and the buffer is cleared afterwards.
                        // Text that no match covers is dropped, and a command whose bytes straddle
                        // a pause is seen as two pieces.
                        foreach (Match m in Regex.Matches(buffer.ToString(), commandPattern))
                        {
                            // The command is recorded before answer runs, so Received holds it
                            // even when the reply is null.
                            lock (_received) _received.Add(m.Value);
                            var reply = answer(m.Value);
                            if (reply != null) _port.Write(reply);
                        }
                        buffer.Clear();
                    }
                }
            }) { IsBackground = true };
            _thread.Start();
        }

        public string PortName { get; }

        public List<string> Received
        {
            // Returns a copy taken under the lock, so callers can enumerate it while the reader
            // thread keeps adding.
            get { lock (_received) return new List<string>(_received); }
        }

        public void Dispose()
        {
            // The loop notices _stop only after its current read returns or times out (about 50
            // ms). Join waits at most 1 s, and the port is closed afterwards.
            _stop = true;
            _thread.Join(1000);
            _port.Close();
            if (!_socat.HasExited) _socat.Kill();
            Directory.Delete(_dir, true);
        }
    }

    public static class Bench
    {
        /// <summary>Caliburn's IoC with the signal manager, as the program's start gives it.</summary>
        public static void UseSignalManager() => _ = Tests.Start.SharedStart.Start;

        /// <summary>
        /// Polls every 20 ms. It returns true as soon as the condition holds and false once more
        /// than the limit has elapsed, so the default 5000 ms allows roughly 250 checks.
        /// </summary>
        public static bool Until(Func<bool> condition, int milliseconds = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// Returns the value of the first signal with that name, or null when none matches. Callers
        /// compare the boxed value with Equals.
        /// </summary>
        public static object Value(ISignalSource source, string signal)
        {
            foreach (var s in source.GetSignals())
                if (s.Name == signal) return s.GetValue();
            return null;
        }
    }
}
