using System;
using System.IO.Ports;
using Gallanix.Framework.Xcp.Common;
using Gallanix.Framework.Xcp.Protocol;
using Gallanix.Framework.Xcp.Transport;
using Xunit;

namespace Tests.Xcp
{
    public class XcpProtocolTests : IDisposable
    {
        private readonly PtyPair _pty = new PtyPair();
        private readonly XcpSlave _slave;
        private readonly XcpProtocol _xcp;

        public XcpProtocolTests()
        {
            _slave = new XcpSlave(_pty.DevicePort);
            var port = new SerialPort(_pty.HostPort, 115200);
            port.Open();
            _xcp = new XcpProtocol(new Rs232XTransport(port));
            _xcp.Start();
        }

        public void Dispose()
        {
            _xcp.Deinit();
            _slave.Dispose();
            _pty.Dispose();
        }

        [Fact]
        public void ConnectTakesByteOrderFromReply()
        {
            _slave.BigEndian = true;
            Assert.True(_xcp.Connect());
            Assert.Equal(ByteOrder.Big, _xcp.ByteOrder);
            Assert.Equal(8u, _xcp.MaxCto);
        }
    }
}
