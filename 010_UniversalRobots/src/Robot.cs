using Caliburn.Micro;
using Gallanix.Logging;
using NModbus;
using SignalManagement;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace UniversalRobots
{
    /// <summary>
    /// Acts as both Modbus/TCP client and server. It polls the arm with the master, and the arm
    /// connects back to the slave to read the desired position and write the actual position.
    /// </summary>
    public class Robot :  ISignalSource
    {
        private RobotConfiguration _configuration;
        private UInt16 _digitalOutputs = 0;
        private readonly IModbusSlave _slave;
        private readonly IModbusMaster _master;
        private Int32 _desiredPosition;
        private readonly Signal<int> _xSignal;
        private readonly Signal<int> _ySignal;
        private readonly Signal<int> _zSignal;
        private readonly Signal<int> _positionSignal;
        private readonly Signal<int> _actualPositionSignal;
        private readonly Signal<UInt16> _outputs;
        private readonly Signal<UInt16> _inputs;
        private static ILogger Logger = Gallanix.Logging.Logger<Robot>.Create();

        #region Construction
        /// <summary>
        /// A robot to be crontrolled by ModBus/TCP protocol
        /// </summary>
        /// <param name="configuration">Configuration containing addressing and numbers of I/Us.
        /// </param>
        public Robot(RobotConfiguration configuration)
        {
            // The instance is kept by reference, so raising SamplingInterval to at least 50 ms
            // below also changes the caller's object.
            this._configuration = configuration;
            List<int> positions = new List<int>();
            // Every integer from minimum to maximum inclusive. Minimum 2 and maximum 4 gives 2, 3,
            // 4; an empty list if minimum exceeds maximum.
            for (Int32 x = configuration.MinimumPosition; x <= configuration.MaximumPosition; x++)
            {
                positions.Add(x);
            }
            Positions = positions;
            // setup ModBus//Tcp master interface to the robot
            if (_configuration.SamplingInterval < 50)
                _configuration.SamplingInterval = 50;
            var factory = new ModbusFactory();
            var hostIp = System.Net.IPAddress.Parse(configuration.HostIpAddress);
            // Connects synchronously, so construction throws if the arm is unreachable.
            var ipClient = new TcpClient(configuration.RobotIpAddress, 502);
            _master = factory.CreateMaster(ipClient);

            // Setup server side of ModBus to enable the robot to read the desired position
            TcpListener serverListener = new TcpListener(hostIp, 502);
            // Throws if port 502 is already bound on this address, so only one instance can listen
            // per host address.
            serverListener.Start();

            var network = factory.CreateSlaveNetwork(serverListener);

            _slave = factory.CreateSlave(255);
            network.AddSlave(_slave);
            _positionSignal = new Signal<int>(this.Name, "DesiredPosition");
            _actualPositionSignal = new Signal<int>(Name, "ActualPostion");
            _xSignal = new Signal<Int32>(Name, "X");
            _ySignal = new Signal<Int32>(Name, "Y");
            _zSignal = new Signal<Int32>(Name, "Z");
            _outputs = new Signal<UInt16>(Name, "Outputs");
            _inputs = new Signal<UInt16>(Name, "Inputs");
            Task.Factory.StartNew(() =>
            {
                try
                {
                    network.ListenAsync().GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message);
                }
                Thread.Sleep(Timeout.Infinite);
            });
            Task.Factory.StartNew(() =>
            {

                // Runs for the process lifetime. A failing read skips the remaining updates of
                // that cycle, and polling resumes after the interval.
                while (true)
                {
                    // Update inputs and X, Y, Z
                    try
                    {
                        // Registers 400..402 hold the tool position X, Y and Z in 0.1 mm as signed
                        // 16-bit values, so 63536 is -2000 (-200 mm).
                        var coordinates = _master.ReadHoldingRegisters(255, 400, 3);
                        _xSignal.AddValue((Int16)coordinates[0]);
                        _ySignal.AddValue((Int16)coordinates[1]);
                        _zSignal.AddValue((Int16)coordinates[2]);

                        // Show input bits
                        var receivedInputs = _master.ReadHoldingRegisters(255, 0, 1);
                        _inputs.AddValue(receivedInputs[0]);

                        // Update physical position
                        ActualPosition = _slave.DataStore.HoldingRegisters.ReadPoints(4131,1)[0];
                        // Taken from register 4131 of this application's own slave, which the arm
                        // writes, not read through the master.
                        _actualPositionSignal.AddValue(ActualPosition);
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e.Message);
                    }
                    Thread.Sleep(_configuration.SamplingInterval);
                }

            });


            // Now register this robot instance as a source for signals like positions and the physical position
            var mgr = IoC.Get<ISignalManager>();
            mgr.RegisterSignalSource(this);
        }
        #endregion

        public IEnumerable<int> Positions { get; private set; }
        public int ActualPosition { get; private set; }
        /// <summary>
        /// Desired position to be approached by the robot (asynchronously)
        /// </summary>
        public Int32 DesiredPosition
        {
            get { return _desiredPosition; }
            set
            {
                // The signal keeps the full value, but the register gets it cast to 16 bits: 70000
                // is stored as 4464, -1 as 65535.
                _desiredPosition = value;
                _positionSignal.AddValue(_desiredPosition);
                // Give way to the robot to access the desired position. The slave registers are also accessed via ModBus/Tcp,
                // but in this case the robot is a client and this application a server 
                _slave.DataStore.InputRegisters.WritePoints(4130, new ushort[] { (UInt16)(_desiredPosition) });
            }
        }

        /// <summary>
        /// Set a single digital output bit
        /// </summary>
        /// <param name="index">Index 0..15</param>
        /// <param name="value">Bit value on/off</param>
        public void SetDigitalIO(int index, bool value)
        {
            if (index < 0 || index > 15)
                throw new ArgumentException("Digital output out of range (0..15");
            // Register 1 receives the whole cached word, so all 16 outputs are overwritten each
            // call. With 0b0101 cached, setting bit 1 sends 7.
            if (value)
                _digitalOutputs = (UInt16)(_digitalOutputs | (1 << index));
            else
                _digitalOutputs = (UInt16)(_digitalOutputs & ~(1 << index));
            _outputs.AddValue(_digitalOutputs);
            _master.WriteSingleRegister(255, 1, _digitalOutputs);
        }

        #region ISignalSource
        public IEnumerable<ISignal> GetSignals()
        {
            yield return _positionSignal;
            yield return _actualPositionSignal;
            yield return _xSignal;
            yield return _ySignal;
            yield return _zSignal;
            yield return _outputs;
            yield return _inputs;
        }

        /// <summary>
        /// Constant, so every instance registers signals under the same name.
        /// </summary>
        public string Name => "Robot";
        #endregion
    }
}
