/*
 * Holds the settings of one scan list entry as plain settable properties, with a tab-separated
 * text form from ToString.
 */
using Gallanix.Measurement.Model;

namespace GALLANIX.DalleNix.Model
{
    public class ScanListEntry
    {

        private DaltavexType _daltavexType;
        public DaltavexType DaltavexType
        {
            get { return _daltavexType; }
            set { _daltavexType = value; }
        }

        public int Electrode1 { get; set; }
        public int Electrode2 { get; set; }
        public int Electrode3 { get; set; }
        public int Electrode4 { get; set; }
        public int FilterLength { get; set; }
        public bool StepsFromPrevious { get; set; }
        public bool StepsForce { get; set; }
        public DacMode DacMode { get; set; }

        /// <summary>
        /// Fields appear in the order type, electrodes 1 to 4, the two step flags, then DAC mode;
        /// FilterLength is not included.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}", DaltavexType, Electrode1, Electrode2, Electrode3, Electrode4, StepsFromPrevious, StepsForce, DacMode);
        }
    }
}
