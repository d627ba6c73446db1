using System;

namespace Gallanix.Framework.Xcp.Transport
{
    /// <summary>
    /// A framing of XCP packets on a line: Transmit sends one packet, PacketReceived hands on each
    /// received one without its framing.
    /// </summary>
    public interface IXcpTranport
    {
        string Name { get; }

        event EventHandler<PacketReceivedEventArgs> PacketReceived;

        void Start();
        void Stop();
        void Reset();
        void Transmit(byte[] request);
    }
}
