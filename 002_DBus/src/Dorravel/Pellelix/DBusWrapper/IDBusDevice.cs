/*
 * Declares a bus port that sends frames to a target address, can abort a transmission and close,
 * raises events for sent and received frames, and reports port state and information.
 */
using System;
using Gallanix.Logging;

namespace Dorravel.Pellelix.DBusWrapper
{
    /// <summary>
    /// Interface of DBusPort class to enable mock implementation
    /// </summary>
    public interface IDBusDevice : IDisposable
    {
        void Close();

        event EventHandler<DBusFrameEventArgs> FrameSend;

        event EventHandler<DBusFrameEventArgs> FrameReceived;

        void SendFrame(uint targetAddress, byte[] messageData);

        void AbortTransmission();

        DBusPortState PortState { get; }

        DBusPort PortInformation { get; }

        uint SourceCommPartner { get; }

        bool ObserverMode { get; }
    }
}
