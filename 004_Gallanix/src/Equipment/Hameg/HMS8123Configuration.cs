/*
 * Holds the serial port name and init string for an HMS8123.
 */
namespace Gallanix.Equipment.Hameg
{
    public class HMS8123Configuration
    {
        public string ComPort { get; set; }
        public string InitSequence { get; set; }
    }
}
