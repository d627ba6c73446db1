namespace Gallanix.Equipment.LevelControl
{
    /// <summary>
    /// Settings of one level controller, read by LevelController: the DAQ channels it uses, the
    /// sensor's level at 0 V and 10 V, the coarse (PumpingThreshold) and fine (Tolerance) bands and
    /// the length of a fine-band pulse.
    /// </summary>
    public class LevelControllerConfiguration
    {
        public string AnalogChannelLevelMeasurement { get; set; }

        public double LevelAt0V { get; set; }

        public double LevelAt10V { get; set; }

        public string DigitalChannelBreakOutBoardEnable { get; set; }

        public string DigitalChannelSensorSupply { get; set; }

        public string DigitalChannelFill { get; set; }

        public string DigitalChannelEmpty { get; set; }

        public double PumpingThreshold { get; set; }

        public double Tolerance { get; set; }

        public int MicroStepMilliseconds { get; set; }
    }
}
