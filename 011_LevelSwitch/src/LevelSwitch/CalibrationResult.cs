/*
 * A plain record of one calibration run. It holds device identity and production details, six
 * integer values K1 to M2, two compensation data sets, two switch-level data sets and a pass flag.
 * It has no logic and no validation.
 */
using System;

namespace LevelSwitch
{
    public class CalibrationResult
    {
        public uint SerialNumber { get; set; }

        public DateTime ProductionDate { get; set; }

        public string HardwareVersion { get; set; }

        public string SoftwareVersion { get; set; }

        public string WorkerName { get; set; }

        public string BatchNumber { get; set; }

        public int K1 { get; set; }

        public int K2 { get; set; }

        public int L1 { get; set; }

        public int L2 { get; set; }

        public int M1 { get; set; }

        public int M2 { get; set; }

        /// <summary>
        /// These reference-type properties start as null, and nothing here creates the data
        /// objects.
        /// </summary>
        public CompensationData CompensationData0 { get; set; }

        public CompensationData CompensationData1 { get; set; }

        public SwitchLevelData SwitchLevelData0 { get; set; }

        public SwitchLevelData SwitchLevelData1 { get; set; }

        public bool TestResult { get; set; }
    }
}
