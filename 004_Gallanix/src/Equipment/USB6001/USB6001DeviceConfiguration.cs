/*
 * Settings for the USB-6001 acquisition: display name, sample rate, samples per block, and the
 * analog input channels. Each channel pairs a signal name with a physical channel string, and only
 * the first three channels are sampled.
 */
using System.Collections.Generic;

namespace Gallanix.Equipment.USB6001
{
   public class USB6001DeviceConfiguration
   {
      public string Name { get; set; }
      public int SampleRate { get; set; }
      public int NumberofSamples { get; set; }
      public AnalogInputChannelConfigurations AIChannels { get; set; }
   }

   #region Configurations of the channels
   public class AnalogInputChannelConfiguration
   {
      public string Name { get; set; }
      public string AnalogChannel { get; set; }
   }

   public class AnalogInputChannelConfigurations : List<AnalogInputChannelConfiguration>
   {

   }
   #endregion
}
