/*
 * Connection settings for one supply: the VISA address substring to search for, and the voltage
 * and current applied to channels 1 to 3.
 */
namespace Gallanix.Equipment.Rigol
{
   public class DP832Configuration
   {
      public string VisaAddress { get; set; }
      public double Voltage1 { get; set; }
      public double Voltage2 { get; set; }
      public double Voltage3 { get; set; }
      public double Current1 { get; set; }
      public double Current2 { get; set; }
      public double Current3 { get; set; }
   }

}
