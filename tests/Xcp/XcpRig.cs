/*
 * Builds a full host-to-slave XCP test loop: an XcpSlave serves the pty's device end, while the
 * host end is opened as a serial port, wrapped in the transport that matches the chosen framing,
 * and driven by an XcpProtocol started in the constructor.
 */
using System;
using System.IO.Ports;
using Gallanix.Framework.Xcp.Protocol;
using Gallanix.Framework.Xcp.Transport;

namespace Tests.Xcp
{
    /// <summary>
    /// Test helper: a pty pair with an XcpSlave on its device end and, on its host end, the
    /// transport of 013 that speaks the slave's framing under a started XcpProtocol.
    /// </summary>
    public sealed class XcpRig : IDisposable
    {
        public PtyPair Pty { get; } = new PtyPair();
        public XcpSlave Slave { get; }
        public SerialPort Port { get; }
        public IXcpTranport Transport { get; }
        public XcpProtocol Xcp { get; }

        public XcpRig(XcpFraming framing = XcpFraming.Length, int commandTimeoutMs = 2000)
        {
            Slave = new XcpSlave(Pty.DevicePort, framing);
            Port = new SerialPort(Pty.HostPort, 115200);
            Port.Open();
            switch (framing)
            {
                case XcpFraming.OneWire:
                    Transport = new Rs232OneWireTransport(Port);
                    break;
                case XcpFraming.IdCrc:
                    Transport = new Rs232IdTransport(Port);
                    break;
                default:
                    // Covers Length and LengthWithCheckBytes; WithCrc is set only for the latter,
                    // matching the two check bytes the slave adds.
                    Transport = new Rs232XTransport(Port) { WithCrc = framing == XcpFraming.LengthWithCheckBytes };
                    break;
            }

            Xcp = new XcpProtocol(Transport) { CommandTimeoutInMs = commandTimeoutMs };
            Xcp.Start();
        }

        public void Dispose()
        {
            // The finally block closes the port, slave and pty even if Deinit throws.
            try
            {
                Xcp.Deinit();
            }
            finally
            {
                Port.Close();
                Slave.Dispose();
                Pty.Dispose();
            }
        }
    }
}
