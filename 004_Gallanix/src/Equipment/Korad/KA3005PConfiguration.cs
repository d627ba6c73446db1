/*
 * Holds the serial port name that KA3005P opens in its constructor.
 */
namespace Gallanix.Equipment.Korad
{
    public class KA3005PConfiguration
    {
        public string ComPort { get; set; }
    }
}
