/*
 * Tests for the Espec and Voetsch climate chamber classes, run against fake chambers set up inside
 * the test. EspecPeer listens on loopback port 57732 and answers each command line from a reply
 * table. VoetschPeer starts socat to make a linked pty pair and answers "$01I" on the far end.
 * Each test registers the chamber as a signal source with a SignalManager and uses WaitFor to poll
 * signal values until the expected readings appear. While the chamber code keeps polling, a test
 * changes the peer's Replies or Reply, and it calls Close in finally before the peer is disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ClimateContoller;
using SignalManagement;
using Xunit;

namespace Tests.ClimateContoller
{
    /// <summary>Plays an Espec chamber on 127.0.0.1 at the code's port: one reply line per command line.</summary>
    internal sealed class EspecPeer : IDisposable
    {
        /// <summary>
        /// Keys are whole command lines without the line end. A command missing from the table
        /// throws KeyNotFoundException inside Serve, which ends the session, so the client gets no
        /// reply.
        /// </summary>
        public readonly ConcurrentDictionary<string, string> Replies = new ConcurrentDictionary<string, string>();
        public volatile bool SplitReplies; // each reply in two TCP segments, 100 ms apart
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 57732);

        public EspecPeer()
        {
            // ReuseAddress lets each test bind the same fixed port right after an earlier peer's
            // listener stopped.
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
            // Serve accepts a single client, so a second connection to one peer is never served.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            try
            {
                using (var client = _listener.AcceptTcpClient())
                using (var stream = client.GetStream())
                {
                    var reader = new StreamReader(stream);
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        var reply = System.Text.Encoding.ASCII.GetBytes(Replies[line] + "\r\n");
                        // With SplitReplies the first write is 3 bytes: "21.0,OFF\r\n" goes out as
                        // "21." and then "0,OFF\r\n" 100 ms later, so the client must keep reading
                        // up to the line end.
                        var first = SplitReplies ? 3 : reply.Length;
                        stream.Write(reply, 0, first);
                        if (first < reply.Length)
                        {
                            Thread.Sleep(100);
                            stream.Write(reply, first, reply.Length - first);
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        public void Dispose() => _listener.Stop();
    }

    public class EspecTests
    {
        /// <summary>
        /// Polls every 20 ms until the condition holds or the time is up, then evaluates it once
        /// more, so a condition that turns true at the deadline still passes.
        /// </summary>
        internal static bool WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition() && DateTime.Now < end) Thread.Sleep(20);
            return condition();
        }

        /// <summary>
        /// Takes the first signal with that full name. It throws if there is none or if the value
        /// is not a boxed double.
        /// </summary>
        internal static double Value(ISignalManager manager, string fullName) =>
            (double)manager.Signals.First(s => s.FullName == fullName).GetValue();

        /// <summary>
        /// The peer must already be listening, since Connect runs before the protocol is built.
        /// </summary>
        private static EspecProtocol Connected()
        {
            IEspecTransport transport = new EspecTcpTransport("127.0.0.1");
            transport.Connect();
            return new EspecProtocol(transport);
        }

        [Fact]
        public void Espec_OverTcp_ReadingsReachSignals()
        {
            using (var peer = new EspecPeer())
            {
                peer.Replies["ROM?"] = "P-3.10";
                peer.Replies["TYPE?"] = "SH-242";
                peer.Replies["MODE?"] = "RUN";
                peer.Replies["TEMP?"] = "23.5,25.0";
                peer.Replies["HUMI?"] = "45.5,50.0";
                var protocol = Connected();
                // & rather than && sends all three queries even when one returns false.
                Assert.True(protocol.MonitorRomVersion(out var rom) & protocol.MonitorChamberType(out var type) & protocol.MonitorMode(out var mode));
                Assert.Equal(new[] { "P-3.10", "SH-242", "RUN" }, new[] { rom, type, mode }.Select(s => s.Trim()));

                var espec = new Espec(protocol);
                var manager = new SignalManager();
                manager.RegisterSignalSource(espec);
                try
                {
                    // The remaining values are asserted only once H_Actual shows the peer's
                    // reading.
                    Assert.True(WaitFor(() => Value(manager, "Espec:H_Actual") == 45.5));
                    Assert.Equal(new[] { 23.5, 25.0, 50.0 },
                        new[] { "Espec:T_Actual", "Espec:T_Desired", "Espec:H_Desired" }.Select(n => Value(manager, n)));

                    peer.Replies["TEMP?"] = "-10.0,-12.5";
                    // Changing the reply mid-run shows that later polls pick up new values,
                    // negative ones included.
                    Assert.True(WaitFor(() => espec.DesiredTemperature == -12.5 && Value(manager, "Espec:T_Actual") == -10.0));
                }
                finally
                {
                    espec.Close();
                }
            }
        }

        [Fact]
        public void EspecProtocol_OffIsZero_ShortReplyFalse_BadNumberThrows()
        {
            using (var peer = new EspecPeer())
            {
                var protocol = Connected();
                peer.Replies["TEMP?"] = "21.0,OFF";
                peer.Replies["HUMI?"] = "NA:CHAMBER OFF";
                Assert.True(protocol.MonitorTemperature(out var actual, out var desired));
                // A desired value of "OFF" is read as 0.0.
                Assert.Equal((21.0, 0.0), (actual, desired));
                // "NA:CHAMBER OFF" is not a comma-separated pair, so the call returns false and
                // both outputs are 0.0.
                Assert.False(protocol.MonitorHumidity(out actual, out desired));
                Assert.Equal((0.0, 0.0), (actual, desired));

                peer.Replies["HUMI?"] = "4x.0,50.0";
                // A malformed number throws FormatException instead of returning false.
                Assert.Throws<FormatException>(() => protocol.MonitorHumidity(out actual, out desired));

                peer.SplitReplies = true; // the whole reply is read, and the next command gets its own
                // This call passes only if the two segments are joined into one reply. The second
                // call passes only if the line end was consumed, so the next reply is not mixed
                // with the last one.
                Assert.True(protocol.MonitorTemperature(out actual, out desired));
                Assert.Equal((21.0, 0.0), (actual, desired));
                Assert.True(protocol.MonitorTemperature(out actual, out desired));
                protocol.Close();
            }
        }

        [Fact]
        public void Espec_NoChamber_ConnectFails_BadOrNotReadyReplyKeepsLastReadings()
        {
            // No peer is listening yet, so the connection is refused; this has to run before the
            // peer below is created.
            Assert.Throws<SocketException>(() => new EspecTcpTransport("127.0.0.1").Connect());

            using (var peer = new EspecPeer())
            {
                peer.Replies["TEMP?"] = "ERR,25.0";
                peer.Replies["HUMI?"] = "40.0,60.0";
                var espec = new Espec(Connected());
                var manager = new SignalManager();
                manager.RegisterSignalSource(espec);
                try
                {
                    // During 400 ms several polls get "ERR,25.0" for TEMP?, and H_Actual stays at
                    // 0.0 even though HUMI? has a valid reply.
                    Thread.Sleep(400);
                    Assert.Equal(0.0, Value(manager, "Espec:H_Actual"));
                    peer.Replies["TEMP?"] = "20.0,25.0";
                    Assert.True(WaitFor(() => Value(manager, "Espec:H_Actual") == 40.0));
                    // Both replies become "NA:DATA NOT READY"; after 400 ms the last good
                    // readings, 20.0 and 40.0, must still be published.
                    peer.Replies["TEMP?"] = peer.Replies["HUMI?"] = "NA:DATA NOT READY";
                    Thread.Sleep(400);
                    Assert.Equal(new[] { 20.0, 40.0 }, new[] { "Espec:T_Actual", "Espec:H_Actual" }.Select(n => Value(manager, n)));
                }
                finally
                {
                    espec.Close();
                }
            }
        }
    }

    /// <summary>Plays a Voetsch chamber on the far end of a socat pty pair.</summary>
    internal sealed class VoetschPeer : IDisposable
    {
        public volatile string Reply;
        /// <summary>
        /// Each peer gets a unique temp path, so the links of tests running at once do not collide.
        /// </summary>
        public readonly string DevicePort = Path.Combine(Path.GetTempPath(), "voetsch_" + Guid.NewGuid().ToString("N"));
        private readonly string _peerPort;
        private readonly Process _socat;
        private readonly SerialPort _port;
        private volatile bool _exit;

        public VoetschPeer()
        {
            _peerPort = DevicePort + "_peer";
            // socat links two raw ptys at DevicePort and _peerPort with echo off, so bytes pass
            // unchanged and nothing comes back. With UseShellExecute false, socat is looked up on
            // the PATH.
            _socat = Process.Start(new ProcessStartInfo("socat",
                $"pty,raw,echo=0,link={DevicePort} pty,raw,echo=0,link={_peerPort}") { UseShellExecute = false });
            // Fails the test unless socat has made both links within 5 s.
            Assert.True(EspecTests.WaitFor(() => File.Exists(DevicePort) && File.Exists(_peerPort)));
            // The CR NewLine matches the chamber's command framing. The 200 ms ReadTimeout makes
            // ReadLine return often enough for the loop to notice _exit.
            _port = new SerialPort(_peerPort, 115200) { NewLine = "\r", ReadTimeout = 200 };
            _port.Open();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (!_exit)
            {
                try
                {
                    // Only "$01I" is answered, with the current Reply and a CR; any other line is
                    // ignored.
                    if (_port.ReadLine() == "$01I") _port.Write(Reply + "\r");
                }
                catch (TimeoutException) { }
                catch (Exception) { return; }
            }
        }

        public void Dispose()
        {
            _exit = true;
            // The 300 ms sleep is longer than the 200 ms ReadTimeout, so Serve leaves its read
            // before the port is closed. socat is killed only after that, and then both links are
            // removed.
            Thread.Sleep(300);
            _port.Close();
            _socat.Kill();
            File.Delete(DevicePort);
            File.Delete(_peerPort);
        }
    }

    public class VoetschTests
    {
        [Fact]
        public void Voetsch_OverPty_ReadingsReachSignals_ShortFrameNotPublished()
        {
            using (var peer = new VoetschPeer())
            {
                // A frame with only two values, where 22.8 is the actual temperature.
                peer.Reply = "23.0 22.8";
                // Opened as the shell opens it: 115200 baud, CR line ends.
                var serialPort = new SerialPort(peer.DevicePort, 115200) { NewLine = "\r" };
                serialPort.Open();
                var voetsch = new Voetsch(serialPort);
                var manager = new SignalManager();
                manager.RegisterSignalSource(voetsch);
                try
                {
                    Assert.True(EspecTests.WaitFor(() => voetsch.ActualTemperature == 22.8));
                    // The short frame updates ActualTemperature but publishes nothing, so the
                    // signal keeps 0.0.
                    Assert.Equal(0.0, EspecTests.Value(manager, "VC7018:T_Actual"));

                    // A full frame in the order desired temperature, actual temperature, desired
                    // humidity, actual humidity.
                    peer.Reply = "-20.0 -19.5 50.0 49.5";
                    Assert.True(EspecTests.WaitFor(() => EspecTests.Value(manager, "VC7018:H_Actual") == 49.5));
                    Assert.Equal(new[] { -20.0, -19.5, 50.0 },
                        new[] { "VC7018:T_Desired", "VC7018:T_Actual", "VC7018:H_Desired" }.Select(n => EspecTests.Value(manager, n)));
                }
                finally
                {
                    serialPort.Close();
                }
            }
        }
    }
}
