namespace Gallanix.Framework.Xcp.Transport
{
    /// <summary>
    /// Where the receive side of a serial transport stands within a frame.
    /// </summary>
    public enum ReceiveState
    {
        SkipTransmittedBytes,
        WaitForLengthByte,
        CollectProtocolData
    }
}
