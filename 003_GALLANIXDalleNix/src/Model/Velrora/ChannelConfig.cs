/*
 * Converts one channel's settings to and from a 12-byte record. The six enum fields are one byte
 * each at offsets 0–5, Steps sits at offset 6, DACStep at 8 and PWMSpeed at 10, and a zero byte
 * pads the record to 12. Both directions use System.BitConverter, so the byte order is the host's.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GALLANIX.DalleNix.Model.Velrora
{
	public class ChannelConfig
	{
		public DYNAMIC_POLARITY Dyn0 { get; set; }
		public DYNAMIC_POLARITY Dyn1 { get; set; }
		public DYNAMIC_POLARITY Dyn2 { get; set; }
		public STATIC_POLARITY Stat { get; set; }
		public TRANSFER_PIN Transfer { get; set; }
		public STEP_LIMIT StepLimit { get; set; }
		public ushort Steps { get; set; }
		public Int16 DACStep { get; set; }
		public LZV_PWM PWMSpeed { get; set; }

		/// <summary>
		/// Each enum is narrowed to a single byte, so only its low byte survives the cast.
		/// </summary>
		public IEnumerable<byte> ToHex()
		{
			var res = new List<byte>
			{
				(byte) Dyn0,
				(byte) Dyn1,
				(byte) Dyn2,
				(byte) Stat,
				(byte) Transfer,
				(byte) StepLimit
			};

			res.AddRange(BitConverter.GetBytes(Steps));
			res.AddRange(BitConverter.GetBytes(DACStep));
			res.Add((byte)PWMSpeed);
			res.Add(0); // align to 4 bytes
			return res.ToArray();
		}

		/// <summary>
		/// Reads the offsets ToHex writes and ignores the padding byte. The list needs at least 11
		/// bytes, or an index is out of range.
		/// </summary>
		public void FromHex(List<byte> data)
		{
			Dyn0 = (DYNAMIC_POLARITY)data[0];
			Dyn1 = (DYNAMIC_POLARITY)data[1];
			Dyn2 = (DYNAMIC_POLARITY)data[2];
			Stat = (STATIC_POLARITY) data[3];
			Transfer = (TRANSFER_PIN) data[4];
			StepLimit = (STEP_LIMIT) data[5];
			Steps = BitConverter.ToUInt16(data.ToArray(), 6);
			DACStep = BitConverter.ToInt16(data.ToArray(), 8);
			PWMSpeed = (LZV_PWM)data[10];
		}
	}
}
