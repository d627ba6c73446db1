namespace Gallanix.Equipment.Hameg
{
    /// <summary>
    /// One input of the scanner. When active, a scan selects the channel, waits T1 ms, takes one
    /// reading into the signal named ChannelName and then waits T2 ms.
    /// </summary>
    public class HMS8123Scan
    {
        public HMS8123Scan(int channel)
        {
            Channel = channel;
        }

        public int Channel { get; }
        public string ChannelName => $"CH{Channel}";
        public string Unit { get; set; } = "V";
        public int T1 { get; set; } = 100;
        public int T2 { get; set; }
        public bool Active { get; set; } = true;
    }
}
