/*
 * Lists the names of the devices known to the local DAQmx system.
 */
using NationalInstruments.DAQmx;

namespace NationalDaq
{
    public static class NiHelpers
    {
        public static string[] GetDevices()
        {
            return DaqSystem.Local.Devices;
        }
    }
}
