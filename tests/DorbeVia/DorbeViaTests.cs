/*
 * Checks the ET2255, ET2261 and ET7226 module classes over real Modbus TCP on loopback. Each fact
 * seeds a ModbusServer's data store and builds a module over a master from Connect. It then checks
 * that the module is among the shared signal manager's sources and waits with TestIoC.Eventually
 * for the module's background reads. Finally it writes through the module and reads the store
 * back. The last fact points modules at ExceptionPeer instances, which refuse every request, to
 * pin down how each type reacts to an exception reply.
 */
using DorbeVia;
using NModbus;
using SignalManagement;
using System;
using System.Net.Sockets;
using Xunit;

namespace Tests.DorbeVia
{
    /// <summary>
    /// Joining this collection makes xUnit run these facts one after another with the other classes
    /// sharing the program start, whose container supplies the signal manager the modules register
    /// with.
    /// </summary>
    [Collection(Tests.Start.SharedStart.Collection)]
    public class DorbeViaTests
    {
        /// <summary>
        /// As the shell's CreateET* does: a TcpClient to the configured address and a master over it.
        /// </summary>
        private static IModbusMaster Connect(string deviceType, int port)
        {
            var configuration = new DorbeViaConfiguration { IpAddress = "127.0.0.1", DeviceType = deviceType };
            // The TcpClient constructor connects at once, so the server or peer must already be
            // listening; only IpAddress is taken from the configuration, the port from the caller.
            return new ModbusFactory().CreateMaster(new TcpClient(configuration.IpAddress, port));
        }

        [Fact]
        public void ET2255_StartsFromDeviceCoils_PollsInputs_WritesOutputs_Registers()
        {
            var sm = TestIoC.SignalManager();
            // Port 0 lets the listener take a free port, which the module then reaches through
            // server.Port; unit id 1 is the slave it addresses.
            using (var server = new ModbusServer("127.0.0.1", 0, 1))
            {
                var store = server.Slave.DataStore;
                // Output coil 2 is set before the module exists, so ReadOutputState(2) being true
                // below shows the module takes its output state from the device at start.
                store.CoilDiscretes.WritePoints(2, new[] { true });
                store.CoilInputs.WritePoints(1, new[] { true, false, false, false, false, true });

                var module = new ET2255("ET2255", Connect("ET2255", server.Port));

                Assert.Contains(module, sm.SignalSources);
                // Inputs arrive through polling, so the check waits up to 5 s instead of reading
                // once.
                TestIoC.Eventually(() => module.Read(1) && module.Read(6));
                Assert.False(module.Read(0));
                Assert.Equal(1, module.DigitalInputs[6].Signal.GetValue());
                Assert.Contains(module.DigitalInputs[6].Signal, sm.Signals);
                Assert.True(module.ReadOutputState(2));
                Assert.Equal(1, module.DigitalOutputs[2].Signal.GetValue());

                module.Write(5, true);
                // After Write(5) the store holds coils 2 and 5: the write keeps the coil read at
                // start. Of the eight coils, index 8 is rejected, so outputs run 0 to 7.
                Assert.Equal(new[] { false, false, true, false, false, true, false, false }, store.CoilDiscretes.ReadPoints(0, 8));
                Assert.Throws<ArgumentOutOfRangeException>(() => module.Write(8, true));
            }
        }

        [Fact]
        public void ET2261_WritesCoils_Registers()
        {
            var sm = TestIoC.SignalManager();
            using (var server = new ModbusServer("127.0.0.1", 0, 1))
            {
                var store = server.Slave.DataStore;
                // Coils 0 and 9 start on; the expectation below shows 9 turned off and 4 on
                // through State, with 0 left as read.
                store.CoilDiscretes.WritePoints(0, new[] { true, false, false, false, false, false, false, false, false, true });

                var module = new ET2261("ET2261", Connect("ET2261", server.Port));

                Assert.Contains(module, sm.SignalSources);
                // The last coil read back at start ends the start-up writes.
                TestIoC.Eventually(() => 1.Equals(module.DigitalOutputs[9].Signal.GetValue()));
                Assert.True(module.DigitalOutputs[0].State);
                module.DigitalOutputs[9].State = false;
                module.DigitalOutputs[4].State = true;
                Assert.Equal(new[] { true, false, false, false, true, false, false, false, false, false }, store.CoilDiscretes.ReadPoints(0, 10));
                Assert.Equal(1, module.DigitalOutputs[4].Signal.GetValue());
            }
        }

        [Fact]
        public void ET7226_ScalesAnalogIn_PollsInputs_WritesOutputs_Registers()
        {
            var sm = TestIoC.SignalManager();
            using (var server = new ModbusServer("127.0.0.1", 0, 1))
            {
                var store = server.Slave.DataStore;
                // Asserted scaling: 32767 reads as 10.0, 16383 as about 5.0 and 3277 as about 1.0,
                // while 65535 must read as 0.0.
                store.InputRegisters.WritePoints(0, new ushort[] { 16383, 32767, 65535, 0, 0, 3277 });
                store.CoilInputs.WritePoints(0, new[] { false, true });

                var module = new ET7226("ET7226", Connect("ET7226", server.Port));

                Assert.Contains(module, sm.SignalSources);
                TestIoC.Eventually(() => module.DigitalInputs[1].State);
                Assert.Equal(5.0, module.AnalogInputs[0].Value, 3);
                Assert.Equal(10.0, module.AnalogInputs[1].Value);
                Assert.Equal(0.0, module.AnalogInputs[2].Value);
                Assert.Equal(1.0, (double)module.AnalogInputs[5].Signal.GetValue(), 3);

                module.AnalogOutputs[1].Value = 5.0;
                module.DigitalOutputs[1].State = true;
                // Writing goes the other way: 5.0 must land as raw 16383 in holding register 1.
                Assert.Equal(16383, store.HoldingRegisters.ReadPoints(1, 1)[0]);
                Assert.True(store.CoilDiscretes.ReadPoints(1, 1)[0]);
            }
        }

        [Fact]
        public void ExceptionReply_ET2255SwallowsIt_ET7226ThrowsWithoutSample()
        {
            TestIoC.SignalManager();
            // Two peers, because each ExceptionPeer accepts a single connection.
            using (var peer2255 = new ExceptionPeer())
            using (var peer7226 = new ExceptionPeer())
            {
                var et2255 = new ET2255("ET2255", Connect("ET2255", peer2255.Port));
                // Against a peer rejecting every request, ET2255.Write returns normally and still
                // records output 3 as on, while ET7226 lets the SlaveException through and its
                // signal stays 0.
                et2255.Write(3, true);
                Assert.True(et2255.ReadOutputState(3));
                Assert.Equal(1, et2255.DigitalOutputs[3].Signal.GetValue());

                var et7226 = new ET7226("ET7226", Connect("ET7226", peer7226.Port));
                Assert.Throws<SlaveException>(() => et7226.DigitalOutputs[0].State = true);
                Assert.Equal(0, et7226.DigitalOutputs[0].Signal.GetValue());
            }
        }
    }
}
