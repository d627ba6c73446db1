/*
 * Holds one frame's payload and driver details as values fixed at construction. It also wraps a
 * frame for the received-frame event, whose handler in DBusComm reads only Frame.Data from it.
 */
using System;

namespace Dorravel.Pellelix.DBusWrapper
{
    /// <summary>
    /// A frame sent or received on a D-Bus port, with the driver's frame information.
    /// </summary>
    public class DBusFrame
    {
        public DBusFrame()
        {
            // An empty array, not null, so a handler that reads Data.Length, as DBusComm's does,
            // also works on a default frame.
            Data = new byte[0];
        }

        public DBusFrame(uint flags, uint targetAddress, uint ackCommPartner, uint checksum, DBusAckType ackType,
            DateTime timeStampFrame, DateTime timeStampAck, byte[] data)
        {
            Flags = flags;
            TargetAddress = targetAddress;
            AckCommPartner = ackCommPartner;
            Checksum = checksum;
            AckType = ackType;
            TimeStampFrame = timeStampFrame;
            TimeStampAck = timeStampAck;
            // The array is stored as given, not copied, so a caller that later changes it also
            // changes this frame's Data.
            Data = data;
        }

        public uint Flags { get; }

        public uint TargetAddress { get; }

        public uint AckCommPartner { get; }

        public uint Checksum { get; }

        public DBusAckType AckType { get; }

        public DateTime TimeStampFrame { get; }

        public DateTime TimeStampAck { get; }

        public byte[] Data { get; }
    }

    public class DBusFrameEventArgs : EventArgs
    {
        public DBusFrameEventArgs(DBusFrame frame)
        {
            Frame = frame;
        }

        public DBusFrame Frame { get; }
    }
}
