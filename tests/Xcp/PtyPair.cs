/*
 * Starts socat to link two raw pseudo-terminals under symbolic links in a fresh temporary
 * directory, and waits until both links exist. Dispose stops socat and removes the directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Tests.Xcp
{
    /// <summary>
    /// Test helper: two linked pseudo-terminals made by socat (raw, no echo). HostPort is the name
    /// the program opens as its serial port, DevicePort the one a stand-in device opens.
    /// </summary>
    public sealed class PtyPair : IDisposable
    {
        private readonly Process _socat;
        private readonly string _directory;

        public string HostPort { get; }
        public string DevicePort { get; }

        public PtyPair()
        {
            _directory = Path.Combine(Path.GetTempPath(), "pty-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_directory);
            HostPort = Path.Combine(_directory, "host");
            DevicePort = Path.Combine(_directory, "device");
            _socat = Process.Start(new ProcessStartInfo("socat",
                $"pty,raw,echo=0,link={HostPort} pty,raw,echo=0,link={DevicePort}")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            });
            // Polls every 20 ms for at most ten seconds; if socat exits first or time runs out, it
            // cleans up and throws, so no process is left behind.
            var deadline = DateTime.Now.AddSeconds(10);
            while (!(File.Exists(HostPort) && File.Exists(DevicePort)))
            {
                if (DateTime.Now > deadline || _socat.HasExited)
                {
                    Dispose();
                    throw new InvalidOperationException("socat did not make the pty pair");
                }

                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            // A failure to stop the process is swallowed, so the directory is still removed; a
            // failed delete is ignored as well.
            try
            {
                // Kills socat only while it still runs, then waits up to two seconds for it to
                // end.
                if (!_socat.HasExited)
                {
                    _socat.Kill();
                    _socat.WaitForExit(2000);
                }
            }
            catch (InvalidOperationException)
            {
            }

            try
            {
                Directory.Delete(_directory, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
