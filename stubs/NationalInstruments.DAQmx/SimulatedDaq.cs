// Stand-in for the DAQ hardware behind NI-DAQmx: attached devices ("Dev1"), the voltage on each
// analog channel ("Dev1/ai0" as a test or peer puts it, "Dev1/ao0" as the last write left it) and
// the state of each digital line ("Dev1/port0/line0"). Channel names are case-insensitive.
using System;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.DAQmx
{
    public static class SimulatedDaq
    {
        private static readonly object Sync = new object();
        private static readonly List<string> AttachedDevices = new List<string>();
        private static readonly Dictionary<string, double> Voltages = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, bool> Lines = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        public static void Attach(string device)
        {
            lock (Sync)
                if (!AttachedDevices.Contains(device, StringComparer.OrdinalIgnoreCase))
                    AttachedDevices.Add(device);
        }

        public static void Detach(string device)
        {
            lock (Sync)
                AttachedDevices.RemoveAll(d => string.Equals(d, device, StringComparison.OrdinalIgnoreCase));
        }

        internal static string[] Devices
        {
            get { lock (Sync) return AttachedDevices.ToArray(); }
        }

        public static void SetVoltage(string physicalChannel, double volts)
        {
            lock (Sync) Voltages[physicalChannel.Trim()] = volts;
        }

        public static double GetVoltage(string physicalChannel)
        {
            lock (Sync) return Voltages.TryGetValue(physicalChannel.Trim(), out var v) ? v : 0.0;
        }

        public static void SetLine(string line, bool state)
        {
            lock (Sync) Lines[line.Trim()] = state;
        }

        public static bool GetLine(string line)
        {
            lock (Sync) return Lines.TryGetValue(line.Trim(), out var s) && s;
        }

        /// <summary>Throws as DAQmx does when a channel names no attached device.</summary>
        internal static void Check(string physicalChannel)
        {
            var device = physicalChannel.Trim().Split('/')[0];
            lock (Sync)
                if (device.Length == 0 || !AttachedDevices.Contains(device, StringComparer.OrdinalIgnoreCase))
                    throw new DaqException($"Device identifier is invalid: '{device}' in '{physicalChannel}'.");
        }
    }
}
