/*
 * Holds three COM port names, an LZV filter length and integer min/max bounds grouped as S1, S2
 * and S3, as plain settable properties; S2 has no IT bounds.
 */
namespace GALLANIX.DalleNix.ViewModel
{
	public class TorritoConfiguration
	{
		public TorritoConfiguration()
		{
		}

		public string ComPortFreshWaterTop { get; set; }
		public string ComPortFreshWaterBottom { get; set; }
		public string ComPortGreyWater { get; set; }

		public int LZV_FilterLength { get; set; }

		public int S1_IT_Min { get; set; }
		public int S1_IT_Max { get; set; }
		public int S1_CT_Min { get; set; }
		public int S1_CT_Max { get; set; }
		public int S1_LZV_Max{ get; set; }

		public int S2_CT_Min { get; set; }
		public int S2_CT_Max { get; set; }
		public int S2_LZV_Max{ get; set; }

		public int S3_IT_Min { get; set; }
		public int S3_IT_Max { get; set; }
		public int S3_CT_Min { get; set; }
		public int S3_CT_Max { get; set; }
		public int S3_LZV_Max{ get; set; }
    }
}
