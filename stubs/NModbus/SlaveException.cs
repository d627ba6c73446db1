// Replaces NModbus.SlaveException of the NModbus package (not served): thrown by the master when
// the slave answers with a Modbus exception reply.
using System;

namespace NModbus
{
    public class SlaveException : Exception
    {
        public SlaveException(byte functionCode, byte slaveExceptionCode)
            : base($"Modbus exception reply: function code {functionCode}, exception code {slaveExceptionCode}")
        {
        }
    }
}
