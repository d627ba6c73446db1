/*
 * Holds calibration and configuration values for a master and two slave subsystems, and converts
 * them to byte blocks and back. GetCalibration and GetConfiguration append each field with
 * BitConverter in a fixed order, then add a checksum from Stm32CrcCalculator. SetCalibration and
 * SetConfiguration read the same fields back from fixed offsets. The layout comes only from the
 * append order, so each getter and its setter must list the fields in the same order. The setters
 * create missing parameter holders, while the getters need them to exist already.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gallanix.Framework.Xcp.Common;
using GALLANIX.DalleNix.Model.Trinity;

namespace GALLANIX.DalleNix.Model.Applications.Sysalio
{
	/// <summary>
	/// The master and each slave get one calibration holder and one threshold holder. Reserved1 and
	/// Reserved2 appear in the shown code only as slots in the byte blocks.
	/// </summary>
	public class SysalioConfiguration : ITrinityUserConfiguration
	{
		/// <summary>
		/// Four 32-bit integers per subsystem. In GetConfiguration each instance fills 16 bytes in
		/// declaration order.
		/// </summary>
		public class SubSystemParameter
		{
			public int ThresholdEmpty { get; set; }
			public int HysteresisEmpty { get; set; }
			public int ThresholdContainer { get; set; }
			public int HysteresisContainer { get; set; }
		}

		/// <summary>
		/// Nine 4-byte values per subsystem, making a 36-byte block in GetCalibration: three
		/// floats, three ints, then three floats, each group ordered Norm, LZVN, LZVF.
		/// </summary>
		public class SubSystemCalibrationParameter
		{
			public float tkNorm { get; set; }
			public float tkLZVN { get; set; }
			public float tkLZVF { get; set; }
			public int offsetNorm { get; set; }
			public int offsetLZVN { get; set; }
			public int offsetLZVF { get; set; }
			public float factorNorm { get; set; }
			public float factorLZVN { get; set; }
			public float factorLZVF { get; set; }
		}

		/// <summary>
		/// These three uint header fields fill bytes 0 to 11 of the calibration block, ahead of the
		/// subsystem blocks.
		/// </summary>
		public uint SerialNumber { get; set; }
		public uint ProductionDate { get; set; }
		public uint SubSystemQuantity { get; set; }
		public SubSystemCalibrationParameter MasterCalParameter { get; set; }
		public SubSystemCalibrationParameter Slave1CalParameter { get; set; }
		public SubSystemCalibrationParameter Slave2CalParameter { get; set; }
		
		public SubSystemParameter MasterParameter { get; set; }
		public SubSystemParameter Slave1Parameter { get; set; }
		public SubSystemParameter Slave2Parameter { get; set; }

		public int Reserved1 { get; set; }
		public int Reserved2 { get; set; }

		/// <summary>
		/// Builds the calibration block: 12 header bytes, then master, Slave1 and Slave2 at 36
		/// bytes each, then Reserved1, which makes 124 bytes before the checksum. All three
		/// calibration holders must be non-null, or reading their fields throws
		/// NullReferenceException. BitConverter writes in host byte order.
		/// </summary>
		public byte[] GetCalibration()
		{
			var data = new List<byte>();
			data.AddRange(BitConverter.GetBytes(SerialNumber));
			data.AddRange(BitConverter.GetBytes(ProductionDate));
			data.AddRange(BitConverter.GetBytes(SubSystemQuantity));
			data.AddRange(BitConverter.GetBytes(MasterCalParameter.tkNorm));
			data.AddRange(BitConverter.GetBytes(MasterCalParameter.tkLZVN));
			data.AddRange(BitConverter.GetBytes(MasterCalParameter.tkLZVF));
			data.AddRange(BitConverter.GetBytes(MasterCalParameter.offsetNorm));
			data.AddRange(BitConverter.GetBytes(MasterCalParameter.offsetLZVN));
			data.AddRange(BitConverter.GetBytes(MasterCalParameter.offsetLZVF));
			data.AddRange(BitConverter.GetBytes(MasterCalParameter.factorNorm));
			data.AddRange(BitConverter.GetBytes(MasterCalParameter.factorLZVN));
			data.AddRange(BitConverter.GetBytes(MasterCalParameter.factorLZVF));
			data.AddRange(BitConverter.GetBytes(Slave1CalParameter.tkNorm));
			data.AddRange(BitConverter.GetBytes(Slave1CalParameter.tkLZVN));
			data.AddRange(BitConverter.GetBytes(Slave1CalParameter.tkLZVF));
			data.AddRange(BitConverter.GetBytes(Slave1CalParameter.offsetNorm));
			data.AddRange(BitConverter.GetBytes(Slave1CalParameter.offsetLZVN));
			data.AddRange(BitConverter.GetBytes(Slave1CalParameter.offsetLZVF));
			data.AddRange(BitConverter.GetBytes(Slave1CalParameter.factorNorm));
			data.AddRange(BitConverter.GetBytes(Slave1CalParameter.factorLZVN));
			data.AddRange(BitConverter.GetBytes(Slave1CalParameter.factorLZVF));
			data.AddRange(BitConverter.GetBytes(Slave2CalParameter.tkNorm));
			data.AddRange(BitConverter.GetBytes(Slave2CalParameter.tkLZVN));
			data.AddRange(BitConverter.GetBytes(Slave2CalParameter.tkLZVF));
			data.AddRange(BitConverter.GetBytes(Slave2CalParameter.offsetNorm));
			data.AddRange(BitConverter.GetBytes(Slave2CalParameter.offsetLZVN));
			data.AddRange(BitConverter.GetBytes(Slave2CalParameter.offsetLZVF));
			data.AddRange(BitConverter.GetBytes(Slave2CalParameter.factorNorm));
			data.AddRange(BitConverter.GetBytes(Slave2CalParameter.factorLZVN));
			data.AddRange(BitConverter.GetBytes(Slave2CalParameter.factorLZVF));
			// Reserved1 sits at offset 120 (12 + 3 × 36) and is the last field covered by the
			// checksum.
			data.AddRange(BitConverter.GetBytes(Reserved1));

			// The checksum covers everything appended so far and is then appended itself, so this
			// must stay the final step. A field appended after it would fall outside the checksum.
			var crc = new Stm32CrcCalculator();
			var checksum = crc.Calculate(data.ToArray());
			data.AddRange(BitConverter.GetBytes(checksum));

			return data.ToArray();
		}

		/// <summary>
		/// Builds the configuration block: 16 bytes each for master, Slave1 and Slave2, then
		/// Reserved2 at offset 48, which makes 52 bytes before the checksum. All three holders must
		/// be non-null.
		/// </summary>
		public byte[] GetConfiguration()
		{
			var data = new List<byte>();
			data.AddRange(BitConverter.GetBytes(this.MasterParameter.ThresholdEmpty));
			data.AddRange(BitConverter.GetBytes(this.MasterParameter.HysteresisEmpty));
			data.AddRange(BitConverter.GetBytes(this.MasterParameter.ThresholdContainer));
			data.AddRange(BitConverter.GetBytes(this.MasterParameter.HysteresisContainer));
			
			data.AddRange(BitConverter.GetBytes(this.Slave1Parameter.ThresholdEmpty));
			data.AddRange(BitConverter.GetBytes(this.Slave1Parameter.HysteresisEmpty));
			data.AddRange(BitConverter.GetBytes(this.Slave1Parameter.ThresholdContainer));
			data.AddRange(BitConverter.GetBytes(this.Slave1Parameter.HysteresisContainer));

			data.AddRange(BitConverter.GetBytes(this.Slave2Parameter.ThresholdEmpty));
			data.AddRange(BitConverter.GetBytes(this.Slave2Parameter.HysteresisEmpty));
			data.AddRange(BitConverter.GetBytes(this.Slave2Parameter.ThresholdContainer));
			data.AddRange(BitConverter.GetBytes(this.Slave2Parameter.HysteresisContainer));
			
			data.AddRange(BitConverter.GetBytes(this.Reserved2));

			// Same checksum step as in GetCalibration, here over the 52 parameter bytes.
			var crc = new Stm32CrcCalculator();
			var checksum = crc.Calculate(data.ToArray());
			data.AddRange(BitConverter.GetBytes(checksum));

			return data.ToArray();
		}

		/// <summary>
		/// Reads the calibration fields back from the offsets GetCalibration writes them to. The
		/// trailing checksum bytes are not read.
		/// </summary>
		public void SetCalibration(byte[] data)
		{
			// The three holders are created as a group when the master one is missing, so the
			// assignments below have objects to write into.
			if (MasterCalParameter == null)
			{
				MasterCalParameter = new SubSystemCalibrationParameter();
				Slave1CalParameter = new SubSystemCalibrationParameter();
				Slave2CalParameter = new SubSystemCalibrationParameter();
			}

			// Shorter input returns with every value unchanged, except for holders just created
			// above, which keep their default zeros.
			if (data.Length < 118) return;

			SerialNumber = BitConverter.ToUInt32(data, 0);
			ProductionDate = BitConverter.ToUInt32(data, 4);
			SubSystemQuantity = BitConverter.ToUInt32(data, 8);
			this.MasterCalParameter.tkNorm = BitConverter.ToSingle(data, 12);
			this.MasterCalParameter.tkLZVN = BitConverter.ToSingle(data, 16);
			this.MasterCalParameter.tkLZVF = BitConverter.ToSingle(data, 20);
			this.MasterCalParameter.offsetNorm = BitConverter.ToInt32(data, 24);
			this.MasterCalParameter.offsetLZVN = BitConverter.ToInt32(data, 28);
			this.MasterCalParameter.offsetLZVF = BitConverter.ToInt32(data, 32);
			this.MasterCalParameter.factorNorm = BitConverter.ToSingle(data, 36);
			this.MasterCalParameter.factorLZVN = BitConverter.ToSingle(data, 40);
			this.MasterCalParameter.factorLZVF = BitConverter.ToSingle(data, 44);
			// Slave1 starts at 48 = 12 + 36, one full calibration block after the master.
			this.Slave1CalParameter.tkNorm = BitConverter.ToSingle(data, 48);
			this.Slave1CalParameter.tkLZVN = BitConverter.ToSingle(data, 52);
			this.Slave1CalParameter.tkLZVF = BitConverter.ToSingle(data, 56);
			this.Slave1CalParameter.offsetNorm = BitConverter.ToInt32(data, 60);
			this.Slave1CalParameter.offsetLZVN = BitConverter.ToInt32(data, 64);
			this.Slave1CalParameter.offsetLZVF = BitConverter.ToInt32(data, 68);
			this.Slave1CalParameter.factorNorm = BitConverter.ToSingle(data, 72);
			this.Slave1CalParameter.factorLZVN = BitConverter.ToSingle(data, 76);
			this.Slave1CalParameter.factorLZVF = BitConverter.ToSingle(data, 80);
			// Slave2 starts at 84 = 48 + 36.
			this.Slave2CalParameter.tkNorm = BitConverter.ToSingle(data, 84);
			this.Slave2CalParameter.tkLZVN = BitConverter.ToSingle(data, 88);
			this.Slave2CalParameter.tkLZVF = BitConverter.ToSingle(data, 92);
			this.Slave2CalParameter.offsetNorm = BitConverter.ToInt32(data, 96);
			this.Slave2CalParameter.offsetLZVN = BitConverter.ToInt32(data, 100);
			this.Slave2CalParameter.offsetLZVF = BitConverter.ToInt32(data, 104);
			this.Slave2CalParameter.factorNorm = BitConverter.ToSingle(data, 108);
			this.Slave2CalParameter.factorLZVN = BitConverter.ToSingle(data, 112);
			this.Slave2CalParameter.factorLZVF = BitConverter.ToSingle(data, 116);
			this.Reserved1 = BitConverter.ToInt32(data, 120);
		}

		/// <summary>
		/// Mirrors GetConfiguration by reading the twelve thresholds and Reserved2 from offsets 0
		/// to 48. The checksum after them is not read.
		/// </summary>
		public void SetConfiguration(byte[] data)
		{
			if (MasterParameter == null)
			{
				MasterParameter = new SubSystemParameter();
				Slave1Parameter = new SubSystemParameter();
				Slave2Parameter = new SubSystemParameter();
			}

			// 52 bytes is exactly the parameter part of GetConfiguration's output. Shorter input
			// leaves the values unchanged.
			if (data.Length < 52) return;

			this.MasterParameter.ThresholdEmpty = BitConverter.ToInt32(data, 0);
			this.MasterParameter.HysteresisEmpty = BitConverter.ToInt32(data, 4);
			this.MasterParameter.ThresholdContainer = BitConverter.ToInt32(data, 8);
			this.MasterParameter.HysteresisContainer = BitConverter.ToInt32(data, 12);
			// Each subsystem takes 16 bytes, so Slave1 begins at 16 and Slave2 at 32.
			this.Slave1Parameter.ThresholdEmpty = BitConverter.ToInt32(data, 16);
			this.Slave1Parameter.HysteresisEmpty = BitConverter.ToInt32(data, 20);
			this.Slave1Parameter.ThresholdContainer = BitConverter.ToInt32(data, 24);
			this.Slave1Parameter.HysteresisContainer = BitConverter.ToInt32(data, 28);
			this.Slave2Parameter.ThresholdEmpty = BitConverter.ToInt32(data, 32);
			this.Slave2Parameter.HysteresisEmpty = BitConverter.ToInt32(data, 36);
			this.Slave2Parameter.ThresholdContainer = BitConverter.ToInt32(data, 40);
			this.Slave2Parameter.HysteresisContainer = BitConverter.ToInt32(data, 44);
			this.Reserved2 = BitConverter.ToInt32(data, 48);
		}

		/// <summary>
		/// Returns a block with no parameters, holding only the checksum taken over zero bytes.
		/// </summary>
		public byte[] GetDefaultConfiguration()
		{
			var data = new List<byte>();
			var crc = new Stm32CrcCalculator();
			var checksum = crc.Calculate(data.ToArray());
			data.AddRange(BitConverter.GetBytes(checksum));

			return data.ToArray();
		}
	}
}
