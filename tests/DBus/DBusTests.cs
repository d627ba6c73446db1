/*
 * Tests the D-Bus wrapper end to end against the driver library, first with raw DBusDevice ports
 * and then with DBusHandler sessions. A handler session opens the bus, waits for a module's init
 * request, runs the handshake, and reads or writes parameters and the serial string. Each handler
 * test sets DBUSDRV_DOA before opening the bus and closes the handler in a finally block, so the
 * ports are unlocked for the next test. WaitFor and Poll turn the asynchronous bus into waits of
 * about three seconds. Poll consumes every frame it looks at, so successive Poll calls must follow
 * the order in which frames reach the bus.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using DBus;
using Dorravel.Pellelix.DBusWrapper;
using Xunit;

namespace Tests.DBus
{
    /// <summary>
    /// The D-Bus runs on the stand-in driver stubs/DBusDrv: ports COM3 and USB1 on one bus with the
    /// DOA modules that DBUSDRV_DOA names when the bus powers up. Under Mono the parameter table
    /// (ParameterDorravel.xml, read by WPF's XamlReader) cannot load, so HandleBytes builds every
    /// parameter message with id 0 and no value.
    /// </summary>
    public class DBusTests
    {
        /// <summary>
        /// Created once when the type initialises and shared by every handler here. CreateDirectory
        /// returns the existing folder if there is one, so reruns reuse it.
        /// </summary>
        private static readonly string ConfigDir =
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dbus-tests")).FullName;

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string file, int mode);

        // xunit runs a shadow copy of DBus.dll, away from libDBusDrv.so; loading the library from the
        // build folder first lets Mono's dllmap find it by its name.
        static DBusTests()
        {
            // CodeBase is a URI for the place the assembly was found, not the shadow copy, and
            // LocalPath turns it into the build folder path.
            var folder = Path.GetDirectoryName(new Uri(typeof(DBusDevice).Assembly.CodeBase).LocalPath);
            dlopen(Path.Combine(folder, "libDBusDrv.so"), 2);
        }

        /// <summary>
        /// Checks the condition every 10 ms until it holds or three seconds of wall-clock time have
        /// passed. On timeout it returns false without a last check, so callers assert on the
        /// returned value.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            var until = DateTime.Now.AddSeconds(3);
            while (!condition())
            {
                if (DateTime.Now > until)
                    return false;
                Thread.Sleep(10);
            }

            return true;
        }

        /// <summary>
        /// Each fetched frame goes into found before match sees it, so frames that do not match are
        /// taken off the device's queue and lost. After a timeout, found can hold the last frame
        /// that did not match, so match runs once more and null is returned in that case. On a hit
        /// match runs twice, so it must have no side effects.
        /// </summary>
        private static DBusFrame Poll(DBusDevice device, Func<DBusFrame, bool> match)
        {
            DBusFrame found = null;
            WaitFor(() => device.GetFrame(out var frame) && match(found = frame));
            return found != null && match(found) ? found : null;
        }

        private static DBusHandler OpenHandler(string doa)
        {
            // Must be set before the handler is built, because the bus picks up its module list
            // when it powers up. "0" gives a bus on which no module answers.
            Environment.SetEnvironmentVariable("DBUSDRV_DOA", doa);
            var handler = new DBusHandler(ConfigDir);
            // False here means no port could be taken, as PortNotListedOrAlreadyOpenIsRefused
            // shows. The caller owns the handler and must call CloseDbusUda.
            Assert.True(handler.InitDbusUda());
            return handler;
        }

        [Fact]
        public void PortSendsFrameAndReceivesTheAnswerByEventAndByGetFrame()
        {
            Environment.SetEnvironmentVariable("DBUSDRV_DOA", "1");
            Assert.Equal(new[] { DBusPortId.COM3, DBusPortId.USB1 }, DBusDevice.AvailablePorts.Select(p => p.PortId).ToArray());
            var write = new byte[] { 0x12, 0x34, 0x00, 0x00, 0x00, 0x08, 0xFC };
            var received = new List<byte[]>();
            using (var port = new DBusDevice(true, DBusPortId.COM3, DBusPortFlags.NoFlags))
            using (var observer = new DBusDevice(false, DBusPortId.USB1, DBusPortFlags.NoFlags))
            {
                // Attached before any send so no reply is missed. The list is guarded by the same
                // lock that the WaitFor condition below uses.
                port.FrameReceived += (s, e) => { lock (received) received.Add(e.Frame.Data); };
                port.SendFrame(131, write);
                // Only the first three bytes of the written frame, which module 1 answers as a
                // read of that key.
                port.SendFrame(131, write.Take(3).ToArray());

                // DOA 1 answers the read with the key and the value written before.
                Assert.True(WaitFor(() => { lock (received) return received.Any(d => d.SequenceEqual(write)); }));
                // A polled frame names the partner that acknowledged it as the event does.
                Assert.NotNull(Poll(observer, f => f.TargetAddress == 131 && f.Data.Length == 3 && f.AckCommPartner == 131));
                // This Poll has to come after the previous one. The request reaches the bus before
                // the answer, and Poll drops frames that do not match, so polling for the answer
                // first would discard the request.
                Assert.NotNull(Poll(observer, f => f.TargetAddress == 0 && f.Data.SequenceEqual(write)));
            }
        }

        [Fact]
        public void PortNotListedOrAlreadyOpenIsRefused()
        {
            // COM9 is not one of the two listed ports, so the constructor throws instead of
            // opening anything.
            Assert.Throws<ArgumentException>(() => new DBusDevice(false, DBusPortId.COM9, DBusPortFlags.NoFlags));
            using (new DBusDevice(false, DBusPortId.COM3, DBusPortFlags.NoFlags))
            {
                Assert.True(DBusDevice.AvailablePorts.Single(p => p.PortId == DBusPortId.COM3).Locked);
                Assert.Throws<ArgumentException>(() => new DBusDevice(false, DBusPortId.COM3, DBusPortFlags.NoFlags));
                using (new DBusDevice(false, DBusPortId.USB1, DBusPortFlags.NoFlags))
                    Assert.False(new DBusHandler(ConfigDir).InitDbusUda());
            }

            // Disposing the device clears its lock, so later tests can open the port again.
            Assert.False(DBusDevice.AvailablePorts.Single(p => p.PortId == DBusPortId.COM3).Locked);
        }

        [Theory]
        [InlineData("1", 1)]
        [InlineData("2", 2)]
        public void InitRequestSelectsTheDoaAndTheHandshakeRuns(string doa, int doaNumber)
        {
            var handler = OpenHandler(doa);
            var doorStates = new List<bool>();
            handler.DoorStateChangedAction = state => doorStates.Add(state);
            try
            {
                // The handshake starts only once the init request has arrived, and the module that
                // sent it, 1 or 2 from the inline data, sets DoaNumber.
                Assert.True(WaitFor(handler.IsInitRequest));
                Assert.Equal(doaNumber, handler.DoaNumber);
                Assert.True(handler.InitDbusSequence());
                // One handshake is expected to report the door state exactly once, as false.
                Assert.Equal(new[] { false }, doorStates);
            }
            finally
            {
                // Closing must succeed and free every port the handler took, which the check after
                // the finally block confirms.
                Assert.True(handler.CloseDbusUda());
            }

            Assert.All(DBusDevice.AvailablePorts, p => Assert.False(p.Locked));
        }

        [Fact]
        public void ParameterWrittenToTheModuleIsReadBack()
        {
            var handler = OpenHandler("1");
            try
            {
                Assert.True(WaitFor(handler.IsInitRequest));
                handler.WriteBytes("MotorCurrent", new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x08, 0xFC });
                Assert.Equal(2300, handler.ReadParamsValue("MotorCurrent", out var error));
                Assert.Equal("", error);
                Assert.True(handler.SetMotorCurrent(0));
                // SetMotorCurrent goes through the same parameter store, so the next read returns
                // 0 instead of 2300.
                Assert.Equal(0, handler.ReadParamsValue("MotorCurrent", out error));

                // A read from DORRAVEL (7 bytes, byte 3 = 01) is answered and leaves the value stored.
                handler.WriteBytes("DoaDuration", new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x05 });
                Assert.Equal(5, handler.ReadDorravelParamsValue("DoaDurationDoa1", out error));
                Assert.Equal("", error);
                Assert.Equal(5, handler.ReadParamsValue("DoaDurationDoa1", out error));
                // A write whose value begins with 01 is stored, not taken for such a read.
                handler.WriteBytes("PressureSensorSerial", new byte[] { 0x00, 0x00, 0x00, 0x01, 0x34, 0xD8, 0xDF });
                Assert.Equal(20240607, handler.ReadParamsValue("PressureSensorSerial", out error));
            }
            finally
            {
                handler.CloseDbusUda();
            }
        }

        [Fact]
        public void ReadWaitsPastAFrameOfParameter9540()
        {
            var handler = OpenHandler("0");
            try
            {
                using (var module = new DBusDevice(false, DBusPortId.USB1, DBusPortFlags.NoFlags))
                {
                    // An unsolicited frame is sent to address 0 first, and the next line waits
                    // until the handler has received it. The read below therefore starts with a
                    // foreign frame already taken in.
                    module.SendFrame(0, new byte[] { 0x25, 0x44, 0x00, 0x00, 0x00, 0x00, 0x07 });
                    Assert.True(WaitFor(() => handler.GetReceivedBytes()[0] == 0x25));
                    // ReadParamsValue blocks until a reply comes, so it runs on a task while this
                    // thread acts as the module.
                    var read = Task.Run(() => handler.ReadParamsValue("MotorCurrent", out _));
                    // The read request is the three-byte key frame. If it never comes, Poll
                    // returns null and the reply line throws.
                    var request = Poll(module, f => f.Data.Length == 3);
                    // The reply is held back, so the read must keep waiting past the earlier frame
                    // instead of taking that frame as its answer.
                    Thread.Sleep(200);
                    // The reply repeats the request's three bytes and adds four value bytes, the
                    // seven-byte layout that the port test also uses.
                    module.SendFrame(0, request.Data.Concat(new byte[] { 0x00, 0x00, 0x08, 0xFC }).ToArray());
                    Assert.Equal(2300, read.Result);
                }
            }
            finally
            {
                handler.CloseDbusUda();
            }
        }

        [Fact]
        public void SerialStringIsReadAndWritten()
        {
            var handler = OpenHandler("1");
            try
            {
                // The steps run in this order: the address, the high part, the write, then the low
                // part. The check then reads the fields these steps stored.
                Assert.True(handler.ReadSerialStringAdress(out var error));
                Assert.True(handler.ReadSerialString(out error));
                Assert.True(handler.WriteSerialString("987-65-4321"));
                Assert.True(handler.ReadSerialStringLow());
                // The firmware check after the fields loads firmware.xml by WPF's XamlReader.
                Assert.ThrowsAny<Exception>(() => handler.CheckSerialString(out error));
                // These fields are filled before CheckSerialString throws, so they can be checked
                // after the exception.
                Assert.Equal("9001234567", handler.DorravelMnDoa);
                Assert.Equal("2020-01-31", handler.FwReleaseDateDoa);
                Assert.Equal("V02.00A", handler.FwReleaseDoa);
                Assert.Equal("987-65-4321", handler.SerialNumberDoa);

                // A later read stores its reply as the high part again, so the low part keeps the serial.
                Assert.True(handler.WriteSerialString("111-22-3333"));
                Assert.ThrowsAny<Exception>(() => handler.CheckSerialString(out error));
                Assert.Equal("987-65-4321", handler.SerialNumberDoa);
            }
            finally
            {
                handler.CloseDbusUda();
            }
        }

        [Fact]
        public void MotionCommandGoesToTheModule()
        {
            var handler = OpenHandler("1");
            try
            {
                using (var observer = new DBusDevice(false, DBusPortId.USB1, DBusPortFlags.NoFlags))
                {
                    // The observer port is opened before the command so it catches the frame that
                    // MoveReference puts on the bus.
                    Assert.True(handler.MoveReference());
                    Assert.NotNull(Poll(observer, f => f.TargetAddress == 131 && f.Data.Length == 3));
                }
                // With the bus closed every send fails, and the command says so.
                handler.CloseDbusUda();
                Assert.False(handler.MoveReference());
            }
            finally
            {
                // A second close after the one in the try block; its result is not checked.
                handler.CloseDbusUda();
            }
        }

        [Fact]
        public void WithoutModuleReadsFailAndTheHandshakeReportsFailure()
        {
            var handler = OpenHandler("0");
            try
            {
                // With no module on the bus the reads fail with these exact messages, so any
                // change to the text breaks these assertions.
                Assert.False(handler.ReadSerialStringAdress(out var error));
                Assert.Equal("Serial String Address can not be read!", error);
                Assert.False(handler.ReadSerialString(out error));
                Assert.Equal("Read serial string high failed.", error);
                Assert.False(handler.InitDbusSequence());
            }
            finally
            {
                handler.CloseDbusUda();
            }
        }
    }
}
