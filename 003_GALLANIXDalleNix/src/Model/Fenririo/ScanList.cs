/*
 * Serializes a scan list and its entries into one flat byte list. Each field is written with
 * System.BitConverter, so the byte order is the host's. SetByteList has to be called after the
 * entries change, because ByteList is a snapshot built from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GALLANIX.DalleNix.Model.Fenririo
{
	/// <summary>
	/// ByteList stays null until SetByteList runs.
	/// </summary>
	public class ScanList
	{
		public List<byte> ByteList { get; set; }
		public ushort Length { get; set; }
		public ushort Repetition { get; set; }
		public ushort Averaging { get; set; }
		public ushort XCPScaler { get; set; }
		public ushort Reserved { get; set; }
		public List<ScanListEntry> ScanListEntries { get; set; }

		public ScanList()
		{
			ScanListEntries = new List<ScanListEntry>();
		}

		/// <summary>
		/// Writes a 16-byte header of eight ushorts, then 16 bytes for each entry. For example,
		/// three entries give 16 + 3 × 16 = 64 bytes. Reserved fills header positions 2, 3, 6 and
		/// 7.
		/// </summary>
		public void SetByteList()
		{
			// Length is taken from the entry count, overwriting any value set earlier. A count
			// above 65535 wraps in the cast.
			Length = (ushort)ScanListEntries.Count();
			ByteList = new List<byte>();
			ByteList.AddRange(BitConverter.GetBytes(Length));
			ByteList.AddRange(BitConverter.GetBytes(Repetition));
			ByteList.AddRange(BitConverter.GetBytes(Reserved));
			ByteList.AddRange(BitConverter.GetBytes(Reserved));
			ByteList.AddRange(BitConverter.GetBytes(Averaging));
			ByteList.AddRange(BitConverter.GetBytes(XCPScaler));
			ByteList.AddRange(BitConverter.GetBytes(Reserved));
			ByteList.AddRange(BitConverter.GetBytes(Reserved));

			// In each 16-byte entry record, the DAC value comes first, the duration second and the
			// electrode fifth, with Reserved in the other five slots.
			foreach (var item in ScanListEntries)
			{
				ByteList.AddRange(BitConverter.GetBytes(item.DACValue));
				ByteList.AddRange(BitConverter.GetBytes(item.MeasurementDuration));
				ByteList.AddRange(BitConverter.GetBytes(item.Reserved));
				ByteList.AddRange(BitConverter.GetBytes(item.Reserved));
				ByteList.AddRange(BitConverter.GetBytes(item.Electrode));
				ByteList.AddRange(BitConverter.GetBytes(item.Reserved));
				ByteList.AddRange(BitConverter.GetBytes(item.Reserved));
				ByteList.AddRange(BitConverter.GetBytes(item.Reserved));
			}
		}
	}
}
