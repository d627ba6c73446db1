/*
 * Checks Robot against a Modbus server standing in for the arm. Each side uses its own loopback
 * address on port 502: the robot reads the arm's position and input registers, serves its own
 * registers to an arm master on the host address, and writes digital outputs to the arm.
 */
using NModbus;
using SignalManagement;
using System.Linq;
using System.Net.Sockets;
using Tests.DorbeVia;
using UniversalRobots;
using Xunit;

namespace Tests.UniversalRobots
{
    [Collection(Tests.Start.SharedStart.Collection)]
    public class RobotTests
    {
        [Fact]
        public void Robot_FollowsArmRegisters_ServesDesiredPosition_WritesOutputs()
        {
            var sm = TestIoC.SignalManager();
            var configuration = new RobotConfiguration
            {
                RobotIpAddress = "127.0.0.2", HostIpAddress = "127.0.0.3",
                MinimumPosition = 1, MaximumPosition = 3, SamplingInterval = 10
            };
            // The arm: a Modbus server on its own address with the position and input registers.
            using (var arm = new ModbusServer(configuration.RobotIpAddress, 502, 255))
            {
                var armStore = arm.Slave.DataStore;
                // As signed 16-bit values 63536 is -2000 and 65535 is -1, which the Y and Z
                // signals are expected to show.
                armStore.HoldingRegisters.WritePoints(400, new ushort[] { 11, 63536, 65535 });
                armStore.HoldingRegisters.WritePoints(0, new ushort[] { 0x0081 });

                var robot = new Robot(configuration);

                // The constructor replaces the configured sampling interval of 10 with 50.
                Assert.Equal(50, configuration.SamplingInterval);
                Assert.Contains(robot, sm.SignalSources);
                object Value(string name) => robot.GetSignals().Single(s => s.Name == name).GetValue();
                // The arm connects back as master to the robot's slave on the host address.
                using (var armMaster = new ModbusFactory().CreateMaster(new TcpClient(configuration.HostIpAddress, 502)))
                {
                    // The arm master writes the actual position into register 4131 of the robot's
                    // slave, unit 255.
                    armMaster.WriteSingleRegister(255, 4131, 1234);
                    TestIoC.Eventually(() => robot.ActualPosition == 1234);
                    Assert.Equal(1234, Value("ActualPostion"));
                    Assert.Equal(11, Value("X"));
                    Assert.Equal(-2000, Value("Y"));
                    Assert.Equal(-1, Value("Z"));
                    Assert.Equal((ushort)0x0081, Value("Inputs"));

                    robot.DesiredPosition = 70000;
                    // The register holds the low 16 bits, 70000 - 65536 = 4464, while the signal
                    // keeps the full value.
                    Assert.Equal(4464, armMaster.ReadInputRegisters(255, 4130, 1)[0]);
                    Assert.Equal(70000, Value("DesiredPosition"));
                }

                robot.SetDigitalIO(0, true);
                robot.SetDigitalIO(2, true);
                robot.SetDigitalIO(0, false);
                // Bits 0 and 2 set, then bit 0 cleared, leaves 4 in the arm's output register.
                Assert.Equal(4, armStore.HoldingRegisters.ReadPoints(1, 1)[0]);
                // Index 16 lies past the register's sixteen bits and is refused.
                Assert.Throws<System.ArgumentException>(() => robot.SetDigitalIO(16, true));
            }
        }

        [Fact]
        public void Robot_ArmNotReachable_Throws()
        {
            TestIoC.SignalManager();
            var configuration = new RobotConfiguration { RobotIpAddress = "127.0.0.4", HostIpAddress = "127.0.0.5" };
            // Nothing listens on this address, so the constructor's connection attempt fails.
            Assert.Throws<SocketException>(() => new Robot(configuration));
        }
    }
}
