using System;
using System.Linq;
using GALLANIX.DalleNix.Model.Fenririo;
using Tests.Xcp;
using Xunit;
using static Tests.DalleNixModel.SensorRig;

namespace Tests.DalleNixModel
{
    /// <summary>FenririoDebugSensor on the one-wire XCP link: the packets the sensor streams reach the set of the electrode it names.</summary>
    [Collection("DalleNix model IoC")]
    public class FenririoTests
    {
        [Fact]
        public void FenririoDebugSortsSamplesByElectrode()
        {
            ModelIoC.Ensure();
            using (var rig = new SensorRig(XcpFraming.OneWire))
            {
                var sensor = new FenririoDebugSensor(rig.Port);
                try
                {
                    Assert.DoesNotContain(null, ModelIoC.Signals.Signals); // the registry still reads with this source in it
                    var triggers = 0;
                    sensor.Subscribe(new Sink(() => triggers++));
                    var samples = Enumerable.Range(0, 8).SelectMany(i => Bytes(BitConverter.GetBytes((ushort)(100 + i)), BitConverter.GetBytes((ushort)(200 + i)))).ToArray();
                    rig.Slave.Send(Bytes(new byte[] { 1, 0 }, samples, BitConverter.GetBytes((ushort)77), BitConverter.GetBytes((ushort)253),
                        BitConverter.GetBytes((ushort)0), new byte[2], BitConverter.GetBytes(1.5f), BitConverter.GetBytes(32000f)));
                    Assert.True(WaitFor(sensor._f_res0, 32000.0));
                    Assert.Equal(25.3, sensor._temperature0.Value);
                    Assert.Equal(1.5, sensor._a_res0.Value);
                    var electrode0 = sensor.GetSignals(0).ToList(); // 16 samples, 16 oscillator inputs, PWM, temperature, f_res, a_res
                    Assert.Equal(107, electrode0[15].GetValue());
                    Assert.Equal(207, electrode0[31].GetValue());
                    Assert.Equal(1, triggers);

                    rig.Slave.Send(Bytes(new byte[] { 0, 0 }, samples));
                    var electrode1 = sensor.GetSignals(1).ToList();
                    Assert.True(WaitFor(electrode1[0], 100)); // after electrode 0's half, the other half goes to electrode 1's set
                    Assert.Equal(1, triggers);
                }
                finally
                {
                    sensor.Disconnect();
                }
            }
        }

        private sealed class Sink : global::SignalManagement.ITriggerSink
        {
            private readonly Action _action;
            public Sink(Action action) => _action = action;
            public void Trigger() => _action();
        }
    }
}
