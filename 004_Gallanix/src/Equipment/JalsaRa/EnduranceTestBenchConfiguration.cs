/*
 * Settings for the endurance bench: display name, pneumatic channels, and the digital and analog
 * channel names used for solenoid, door state, setpoint and measurement.
 */
namespace Gallanix.Equipment.JalsaRa
{
   public class EnduranceTestBenchConfiguration
   {
      public string Name { get; set; }

      public PneumaticChannelConfigurations Channels { get; set; }

      public string DigitalChannelSolenoid { get; set; }

      public string DigitalChannelDoorState { get; set; }

      public string AnalogChannelVoltageSetpoint { get; set; }

      public string AnalogChannelVoltageMeasurement { get; set; }
   }
}
