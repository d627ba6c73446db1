// Replaces NModbus.IModbusSlaveNetwork and its TCP slave network of the NModbus package (not
// served): accepts Modbus TCP masters on the listener and hands each request (MBAP header) to the
// slave of its unit id; a request for a unit not added gets no reply.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace NModbus
{
    public interface IModbusSlaveNetwork
    {
        void AddSlave(IModbusSlave slave);
        Task ListenAsync(CancellationToken cancellationToken = default);
    }

    internal class ModbusTcpSlaveNetwork : IModbusSlaveNetwork
    {
        private readonly TcpListener _listener;
        private readonly ConcurrentDictionary<byte, ModbusSlave> _slaves = new ConcurrentDictionary<byte, ModbusSlave>();

        public ModbusTcpSlaveNetwork(TcpListener listener)
        {
            _listener = listener;
        }

        public void AddSlave(IModbusSlave slave)
        {
            _slaves[slave.UnitId] = (ModbusSlave)slave;
        }

        public async Task ListenAsync(CancellationToken cancellationToken = default)
        {
            _listener.Start();
            using (cancellationToken.Register(() => _listener.Stop()))
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    TcpClient client;
                    try
                    {
                        client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    }
                    catch (Exception) when (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                    Task.Factory.StartNew(() => Serve(client), TaskCreationOptions.LongRunning);
                }
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    while (true)
                    {
                        var header = ModbusTcp.ReadExactly(stream, 7);
                        if (header == null)
                            return;
                        var length = header[4] << 8 | header[5];
                        if (header[2] != 0 || header[3] != 0 || length < 2)
                            return;
                        var pdu = ModbusTcp.ReadExactly(stream, length - 1);
                        if (pdu == null)
                            return;
                        if (!_slaves.TryGetValue(header[6], out var slave))
                            continue;
                        var reply = slave.Apply(pdu);
                        var frame = new byte[7 + reply.Length];
                        Array.Copy(header, frame, 4);
                        frame[4] = (byte)((reply.Length + 1) >> 8);
                        frame[5] = (byte)(reply.Length + 1);
                        frame[6] = header[6];
                        Array.Copy(reply, 0, frame, 7, reply.Length);
                        stream.Write(frame, 0, frame.Length);
                    }
                }
                catch (IOException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }
    }
}
