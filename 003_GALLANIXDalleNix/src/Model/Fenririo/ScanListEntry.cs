/*
 * Holds the 16-bit settings of one scan step; ScanList.SetByteList writes each entry as a 16-byte
 * record.
 */
namespace GALLANIX.DalleNix.Model.Fenririo
{
	public class ScanListEntry
	{
		public ushort Repetition { get; set; }
		public ushort Averaging { get; set; }
		public ushort XCPScaler { get; set; }
		public ushort DACValue { get; set; }
		public ushort MeasurementDuration { get; set; }
		public ushort Electrode { get; set; }
		public ushort Reserved { get; set; }

		public ScanListEntry()
		{
		}
	}
}
