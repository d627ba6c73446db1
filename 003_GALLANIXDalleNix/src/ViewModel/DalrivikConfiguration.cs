/*
 * Plain data holder with one string, four int and five double auto-properties; nothing here
 * validates them, so unset values are null, 0 and 0.0.
 */
namespace GALLANIX.DalleNix.ViewModel
{
  public class DalrivikConfiguration
  {
    public string ComPortGreyWater { get; set; }

    public int FilterLength_C_FN { get; set; }

    public int FilterLength_C_OU { get; set; }

    public int FilterLength_C_LZV { get; set; }

    public int FilterLength_C_SSF { get; set; }

    public double GreyWater_T_LZV { get; set; }

    public double GreyWater_T_SSF { get; set; }

    public double GreyWater_T_FN_OL { get; set; }

    public double GreyWater_T_FN_VO { get; set; }

    public double GreyWater_T_OU { get; set; }
  }
}
