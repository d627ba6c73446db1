using System.IO.Ports;
using Gallanix.Framework.Xcp.Protocol;
using Gallanix.Framework.Xcp.Transport;

namespace GALLANIX.DalleNix.Model.Renvenia
{
    /// <summary>
    /// A Renvenia sensor, found by ComPortConnection on the one-wire XCP link (name "RENVENIA"). As
    /// its sibling FenririoDebugSensor, the constructor opens the port at 115200 baud and starts XCP
    /// over Rs232OneWireTransport; Disconnect ends the session.
    /// </summary>
    public class RenveniaSensor
    {
        private readonly XcpProtocol _xcp;

        public RenveniaSensor(string port)
        {
            Connection = port;
            var serialPort = new SerialPort(port, 115200);
            serialPort.Open();
            _xcp = new XcpProtocol(new Rs232OneWireTransport(serialPort) { ConnectWithReset = false });
            _xcp.Start();
            _xcp.Connect();
        }

        public string Connection { get; }

        public void Disconnect()
        {
            _xcp.Deinit();
        }
    }
}
