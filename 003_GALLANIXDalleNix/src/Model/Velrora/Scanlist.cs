/*
 * Scanlist is a plain list of scan entries. Each ScanlistEntry holds three channel configurations
 * and converts them to and from one 36-byte record, three 12-byte ChannelConfig records placed one
 * after another.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GALLANIX.DalleNix.Model.Velrora
{
	public class Scanlist: List<ScanlistEntry>
	{
		public Scanlist()
		{
			
		}
	}

	public class ScanlistEntry
	{
		/// <summary>
		/// The channels are created here so that FromHex can fill existing objects.
		/// </summary>
		public ScanlistEntry()
		{
			Channel0 = new ChannelConfig();
			Channel1 = new ChannelConfig();
			Channel2 = new ChannelConfig();
		}

		/// <summary>
		/// Index is not written to the record; only the position of the entry in the list decides
		/// where its bytes go.
		/// </summary>
		public int Index { get; set; }

		public ChannelConfig Channel0 { get; set; }
		public ChannelConfig Channel1 { get; set; }
		public ChannelConfig Channel2 { get; set; }

		public IEnumerable<byte> ToHex()
		{
			
			var res = new List<byte>();
			res.AddRange(Channel0.ToHex());
			res.AddRange(Channel1.ToHex());
			res.AddRange(Channel2.ToHex());
			return res.ToArray();
		}

		/// <summary>
		/// Splits the record at offsets 0, 12 and 24 and hands each 12-byte slice to its channel.
		/// </summary>
		public void FromHex(IEnumerable<byte> data)
		{
			Channel0.FromHex(data.Skip(0).Take(12).ToList());
			Channel1.FromHex(data.Skip(12).Take(12).ToList());
			Channel2.FromHex(data.Skip(24).Take(12).ToList());
		}
	}
}
