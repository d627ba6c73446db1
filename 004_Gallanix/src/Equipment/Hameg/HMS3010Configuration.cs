/*
 * Holds the port name and init text that HMS3010 hands to its base class.
 */
namespace Gallanix.Equipment.Hameg
{
    public class HMS3010Configuration
    {
        public string ComPort { get; set; }
        public string InitSequence { get; set; }
    }
}
