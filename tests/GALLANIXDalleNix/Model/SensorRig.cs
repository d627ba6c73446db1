using System;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using SignalManagement;
using Gallanix.Framework.Xcp.Protocol;
using Gallanix.Framework.Xcp.Transport;
using Tests.Xcp;

namespace Tests.DalleNixModel
{
    /// <summary>
    /// Test helper: a pty pair with the XcpSlave of tests/Xcp on its device end; the sensor under
    /// test opens HostPort itself, as the program does with a COM port name.
    /// </summary>
    public sealed class SensorRig : IDisposable
    {
        public PtyPair Pty { get; } = new PtyPair();
        public XcpSlave Slave { get; }
        public string Port => Pty.HostPort;

        public SensorRig(XcpFraming framing = XcpFraming.Length)
        {
            ModelIoC.Ensure();
            Slave = new XcpSlave(Pty.DevicePort, framing);
        }

        /// <summary>The identity block at address 0: a 16-byte name and major, minor, revision.</summary>
        public void Identity(string name, byte major = 1, byte minor = 2, ushort revision = 3)
        {
            Slave.Memory[0] = Bytes(Encoding.ASCII.GetBytes(name.PadRight(16, '\0')), new[] { major, minor }, BitConverter.GetBytes(revision));
        }

        /// <summary>The XCP link to the slave, started, as the shell's CreateSensor(port) opens it.</summary>
        public XcpProtocol OpenXcp()
        {
            var xcp = new XcpProtocol(new Rs232XTransport(new SerialPort(Port, 115200))) { CommandTimeoutInMs = 5000 }; // room for a loaded machine
            xcp.Start();
            return xcp;
        }

        public static byte[] Bytes(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

        /// <summary>Waits until the signal holds the value (DAQ packets arrive on the transport's thread).</summary>
        public static bool WaitFor(ISignal signal, object value, int timeoutMs = 5000)
        {
            var deadline = DateTime.Now.AddMilliseconds(timeoutMs);
            while (DateTime.Now < deadline)
            {
                if (Equals(signal.GetValue(), value)) return true;
                Thread.Sleep(10);
            }

            return false;
        }

        public void Dispose()
        {
            Slave.Dispose();
            Pty.Dispose();
        }
    }
}
