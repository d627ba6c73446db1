/*
 * Per-channel pneumatic settings: a name used as the bench direction, a digital channel, and the
 * factor that converts pressure to force.
 */
using System.Collections.Generic;

namespace Gallanix.Equipment.JalsaRa
{

   public class PneumaticChannelConfigurations : List<PneumaticChannelConfiguration>
   {
   }

   public class PneumaticChannelConfiguration
   {
      public string Name { get; set; }

      public string DigitalChannel { get; set; }

      public double PressureToForceFactor { get; set; }
   }
}
