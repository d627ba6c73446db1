/*
 * Runs two visualizations against sensors on a SensorRig, whose XcpSlave serves memory blocks that
 * the test fills before the sensor connects. Pump drives the dispatcher until the shown state
 * appears. The ranging test checks the gesture tiles and the sensor tile's text. The Daltavex test
 * checks the values and tank state worked out from the scan list entries.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using GALLANIX.DalleNix.Model;
using GALLANIX.DalleNix.ViewModel;
using GALLANIX.DalleNix.ViewModel.Visualizations;
using Tests.DalleNixModel;
using Tests.Start;
using Xunit;

namespace Tests.ViewModel
{
    /// <summary>The visualizations that run under Mono, with the sensor the shell connected.</summary>
    [Collection(SharedStart.Collection)]
    public class VisualizationTests
    {
        /// <summary>
        /// Reuses the dispatcher pump so the visualizations' timers run on this thread.
        /// </summary>
        private static bool Pump(Func<bool> condition, int milliseconds = 5000) => MorePanelTests.Pump(condition, milliseconds);

        [Fact]
        public void GestureVisualization_AnimatesTheGestureOfTheShellsRangingSensor_WhileItsTileStillShowsIt()
        {
            var start = SharedStart.Start;
            using (var rig = new SensorRig())
            {
                rig.Slave.BlockAddresses = true;
                rig.Identity("RANGING");
                // DAQ list 0 reports gesture 3 (the ring) in every packet.
                rig.Slave.Memory[160] = SensorRig.Bytes(BitConverter.GetBytes((short)120), BitConverter.GetBytes((short)340), BitConverter.GetBytes(1.5f), BitConverter.GetBytes(2.5f), new byte[] { 4, 3, 0, 1 });
                rig.Slave.Memory[161] = new byte[] { 2, 0, 0, 0, 0, 0 };
                // As the shell's CreateRangingSensor connects it.
                var sensor = new RangingSensor(rig.Port);
                try
                {
                    sensor.Init();
                    var tile = new RangingSensorViewModel(sensor); // the tile the shell shows for it
                    // It is given null, yet it shows the gesture of the sensor made above, as the
                    // asserts check.
                    var visualization = new RangingVisualizationViewModel(null);

                    // The ring's first frame: the top pair of tiles at 9 and 10.
                    Assert.True(Pump(() => visualization.Tiles[1 * 8 + 4].Intensity == 10));
                    Assert.Equal(9, visualization.Tiles[1 * 8 + 3].Intensity);
                    Assert.Equal("Rotation Clockwise", tile.Gesture);
                    // Stops the sensor before the disconnect in finally.
                    sensor.Stop();
                }
                finally
                {
                    sensor.Disconnect();
                }
            }
        }

        [Fact]
        public void GenericVisualizationPanel_EvaluatesTheTankStateOfItsDaltavexSensor()
        {
            var start = SharedStart.Start;
            using (var rig = new SensorRig())
            {
                rig.Slave.BlockAddresses = true;
                rig.Identity("STM8S-CBASE", 1, 0, 800); // ten scan list entries
                rig.Slave.Memory[0x01] = new byte[] { 7, 0, 0, 3 };
                rig.Slave.Memory[0x03] = new byte[] { 9 }.Concat(new byte[30]).ToArray();
                // Two unsigned 32-bit values and one zero byte.
                rig.Slave.Memory[0xB0] = SensorRig.Bytes(BitConverter.GetBytes(5u), BitConverter.GetBytes(20240101u), new byte[1]);
                // Steps, ADC and C of entries 0..8: far-near 1150*2200/500 - 1000*2200/500 = 660,
                // top-bottom C2-C4 = 50, C5-C6 = 100 and LZV 100 - (C7-C8) = 50.
                var steps = new ushort[] { 0, 500, 0, 500, 0, 0, 0, 0, 0 };
                var adc = new ushort[] { 0, 1000, 0, 1150, 0, 0, 0, 0, 0 };
                var c = new ushort[] { 0, 0, 350, 0, 300, 700, 600, 550, 500 };
                for (byte n = 0; n < 9; n++)
                {
                    // Each entry is 12 bytes: its index and a zero, steps, ADC, four zero bytes,
                    // then C.
                    rig.Slave.Memory[0xA0u + n] = SensorRig.Bytes(new byte[] { n, 0 }, BitConverter.GetBytes(steps[n]), BitConverter.GetBytes(adc[n]), new byte[4], BitConverter.GetBytes(c[n]));
                }
                // As the shell's CreateSensor(port) connects it.
                var sensor = (DaltavexSensor)DaltavexSensorFactory.Create(rig.OpenXcp());
                try
                {
                    sensor.Init();
                    var texts = new VisualizationParameters { Value1Text = "far-near", Value2Text = "top-bottom", Value3Text = "LZV", Value4Text = "C56", NoTankText = "no tank", EmptyTankText = "empty", FullTankText = "full", BiofilmText = "biofilm" };
                    var panel = new GenericSensorVisualizationViewModel(sensor, new EvaluationParameters(), texts);

                    panel.Start();
                    // Update is called inside the condition, so the state is worked out again on
                    // each check.
                    Assert.True(Pump(() => { panel.Update(); return panel.State == "empty"; }));
                    Assert.Equal(new[] { "660", "50", "50", "100" }, new[] { panel.Value1, panel.Value2, panel.Value3, panel.Value4 });
                    sensor.StopDaq();
                }
                finally
                {
                    // Runs after StopDaq, or after a failed assert, so the sensor is always
                    // deinitialized.
                    sensor.Deinit();
                }
            }
        }
    }
}
