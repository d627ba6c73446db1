/*
 * Runs XcpProtocol over every serial framing through an XcpRig, which puts the transport on one
 * end of a pty and a simulated slave on the other. Slave memory is preloaded, then the master
 * connects, sets the MTA and uploads. Separate tests cover address filtering, the default DAQ
 * support and error logging when a port disappears.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Gallanix.Framework.Xcp.Transport;
using Xunit;

namespace Tests.Xcp
{
    /// <summary>Each serial framing through a real SerialPort on a pty, under XcpProtocol.</summary>
    public class TransportTests
    {
        [Theory]
        [InlineData(XcpFraming.Length)]
        [InlineData(XcpFraming.LengthWithCheckBytes)]
        [InlineData(XcpFraming.OneWire)]
        [InlineData(XcpFraming.IdCrc)]
        public void FramingCarriesCommandsAndReplies(XcpFraming framing)
        {
            using (var rig = new XcpRig(framing))
            {
                // Preloading slave memory at 0x40 gives the upload known bytes to return.
                rig.Slave.Write(0x40, new byte[] { 0xCA, 0xFE, 0x01, 0x02 });
                Assert.True(rig.Xcp.Connect());
                rig.Xcp.SetMta(0x40);
                Assert.Equal(new byte[] { 0xCA, 0xFE, 0x01, 0x02 }, rig.Xcp.Upload(4));
                // The slave's last received frame is the upload request with a count of 4.
                Assert.Equal(new byte[] { 0xF5, 4 }, rig.Slave.Received.Last());
                // A correct check on every framing leaves the slave's CRC error count at zero.
                Assert.Equal(0, rig.Slave.CrcErrors);
            }
        }

        [Fact]
        public void IdTransportRaisesOnlyFramesOfItsAddress()
        {
            using (var rig = new XcpRig(XcpFraming.IdCrc, 300))
            {
                rig.Slave.SlaveId = 3;
                // The slave answers as address 3 while the transport uses another address, so its
                // replies are ignored and the connect fails until the Id matches.
                Assert.False(rig.Xcp.Connect());
                ((Rs232IdTransport)rig.Transport).Id = 3;
                Assert.True(rig.Xcp.Connect());
            }
        }

        [Fact]
        public void OneWireProtocolHasNoDaqUnlessSet()
        {
            using (var rig = new XcpRig(XcpFraming.OneWire))
            {
                // One-wire reports no DAQ support until IsDaqSupported is set.
                Assert.False(rig.Xcp.DaqSupported);
                rig.Xcp.IsDaqSupported = true;
                Assert.True(rig.Xcp.DaqSupported);
            }
        }

        [Fact]
        public void OneWireTransportLogsAPortItCannotReopen_TenMillisecondsApart()
        {
            var errors = new TransportErrors();
            Trace.Listeners.Add(errors);
            try
            {
                using (var rig = new XcpRig(XcpFraming.OneWire))
                {
                    // The device is unplugged: its port is gone and cannot be opened again.
                    rig.Pty.Dispose();
                    Assert.ThrowsAny<Exception>(() => rig.Transport.Reset());
                    // The sleep gives the transport time to retry and log while the rig is still
                    // open.
                    Thread.Sleep(500);
                }
            }
            finally
            {
                Trace.Listeners.Remove(errors);
            }

            // Retries ten milliseconds apart within about half a second log roughly 50 errors, so
            // 100 is a safe upper bound and at least 1 must appear.
            Assert.InRange(errors.Count, 1, 100);
        }

        private sealed class TransportErrors : TraceListener
        {
            public int Count;

            public override void Write(string message)
            {
            }

            public override void WriteLine(string message)
            {
                // Only lines from the one-wire transport are counted. Interlocked is used because
                // trace output can arrive from other threads.
                if (message.Contains("ERROR Rs232OneWireTransport"))
                    Interlocked.Increment(ref Count);
            }
        }
    }
}
