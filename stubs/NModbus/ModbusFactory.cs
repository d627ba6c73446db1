// Replaces NModbus.ModbusFactory of the NModbus package (not served): creates the Modbus TCP
// master, the slave network and the slaves, with only the members the project calls.
using System.Net.Sockets;

namespace NModbus
{
    public class ModbusFactory
    {
        public IModbusMaster CreateMaster(TcpClient client)
        {
            return new ModbusTcpMaster(client);
        }

        public IModbusSlaveNetwork CreateSlaveNetwork(TcpListener listener)
        {
            return new ModbusTcpSlaveNetwork(listener);
        }

        public IModbusSlave CreateSlave(byte unitId)
        {
            return new ModbusSlave(unitId);
        }
    }
}
