using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Threading;
using GALLANIX.DalleNix.Model;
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
        private static bool Pump(Func<bool> condition, int milliseconds = 5000) => MorePanelTests.Pump(condition, milliseconds);

        [Fact]
        public void GestureVisualization_AnimatesTheGestureOfTheShellsRangingSensor()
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
                    var visualization = new RangingVisualizationViewModel(null);

                    // The ring's first frame: the top pair of tiles at 9 and 10.
                    Assert.True(Pump(() => visualization.Tiles[1 * 8 + 4].Intensity == 10));
                    Assert.Equal(9, visualization.Tiles[1 * 8 + 3].Intensity);
                    sensor.Stop();
                }
                finally
                {
                    sensor.Disconnect();
                }
            }
        }
    }
}
