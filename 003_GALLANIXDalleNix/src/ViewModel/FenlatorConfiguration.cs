/*
 * Holds COM port names and numeric thresholds for the fresh-water, grey-water, milk-tank and
 * Trester sensors as plain settable properties, with no logic or validation.
 */
namespace GALLANIX.DalleNix.ViewModel
{
	public class FenlatorConfiguration
    {
		/// <summary>
		/// A public parameterless constructor lets deserializers such as XamlReader and
		/// XmlSerializer create the object and then set its properties one by one.
		/// </summary>
		public FenlatorConfiguration()
        {
        }

        public string ComPortFreshWater { get; set; }
		public string ComPortGreyWater { get; set; }
		public string ComPortMilkTank { get; set; }
		public string ComPortTrester { get; set; }

		/// <summary>
		/// Fresh-water limits come in min/max pairs for each tank condition, and nothing here
		/// checks that a minimum lies below its maximum.
		/// </summary>
		public double FreshWater_NoTank_DeltaCMin { get; set; }
		public double FreshWater_TankEmpty_DeltaCMin { get; set; }
		public double FreshWater_TankEmpty_DeltaCMax { get; set; }
		public double FreshWater_TankAlmostEmpty_DeltaCMin { get; set; }
		public double FreshWater_TankAlmostEmpty_DeltaCMax { get; set; }
		public double FreshWater_TankFull_DeltaCMax { get; set; }
		public double FreshWater_Film_LZVThreshold { get; set; }

		public double GreyWater_DeltaC2_A { get; set; }
		public double GreyWater_C1_A { get; set; }
		public double GreyWater_C3_A { get; set; }

		public double GreyWater_DeltaC2_B { get; set; }
		public double GreyWater_Empty_C1_B { get; set; }
		public double GreyWater_Empty_C3_B { get; set; }
		public double GreyWater_NoTank_C1Min_B { get; set; }
		public double GreyWater_NoTank_C1Max_B { get; set; }
		public double GreyWater_NoTank_C3Min_B { get; set; }
		public double GreyWater_NoTank_C3Max_B { get; set; }
		public double GreyWater_FullTank_C1Min_B { get; set; }
		public double GreyWater_FullTank_C3Min_B { get; set; }

		public double MilkTank_DeltaC1Min { get; set; }
		public double MilkTank_DeltaC1Max { get; set; }
		public double MilkTank_DeltaC2Min { get; set; }
		public double MilkTank_DeltaC2Max { get; set; }

		public double Trester_Present_CallavikLevel { get; set; }
		public double Trester_Missing_CallavikLevel { get; set; }
	}
}
