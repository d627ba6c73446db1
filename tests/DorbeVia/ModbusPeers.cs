/*
 * Helpers for the Modbus module facts. TestIoC hands out the program's signal manager and polls a
 * condition. ModbusServer runs an NModbus slave on a loopback listener. ExceptionPeer answers raw
 * Modbus TCP frames with an exception. Both servers bind port 0 and report the port the system
 * chose through Port.
 */
using Caliburn.Micro;
using NModbus;
using SignalManagement;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Tests.DorbeVia
{
    /// <summary>
    /// The SignalManager the modules register with, from the program's start (Caliburn's IoC).
    /// </summary>
    internal static class TestIoC
    {

        public static ISignalManager SignalManager() => Tests.Start.SharedStart.Start.Container.GetInstance<ISignalManager>();

        /// <summary>
        /// Evaluates the condition before each 20 ms sleep, so one already true returns at once;
        /// after more than 5000 ms it throws TimeoutException.
        /// </summary>
        public static void Eventually(Func<bool> condition)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > 5000)
                    throw new TimeoutException("condition not met within 5 s");
                Thread.Sleep(20);
            }
        }
    }

    /// <summary>
    /// A Modbus TCP device on a loopback address: the NModbus replacement's own slave side.
    /// </summary>
    internal sealed class ModbusServer : IDisposable
    {
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        public IModbusSlave Slave { get; }
        public int Port { get; }

        public ModbusServer(string ip, int port, byte unitId)
        {
            var factory = new ModbusFactory();
            var listener = new TcpListener(IPAddress.Parse(ip), port);
            listener.Start();
            // With port 0 the real port is known only after Start.
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var network = factory.CreateSlaveNetwork(listener);
            Slave = factory.CreateSlave(unitId);
            network.AddSlave(Slave);
            // ListenAsync is not awaited; it serves in the background until Dispose cancels the
            // token.
            network.ListenAsync(_cts.Token);
        }

        public void Dispose() => _cts.Cancel();
    }

    /// <summary>
    /// A Modbus TCP peer on 127.0.0.1 that answers every request with exception reply 4 (slave
    /// device failure).
    /// </summary>
    internal sealed class ExceptionPeer : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        public int Port { get; }

        public ExceptionPeer()
        {
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            // The task accepts one client and serves it until a read comes back short, such as 0
            // bytes when the client closes.
            Task.Run(() =>
            {
                using (var client = _listener.AcceptTcpClient())
                {
                    var stream = client.GetStream();
                    // Each request is read as 12 bytes: 7 of MBAP header, the function code and 4
                    // data bytes, the size of read and single-write requests.
                    var request = new byte[12];
                    while (stream.Read(request, 0, 12) == 12)
                    {
                        // Echoes transaction and unit id, sets protocol id 0 and length 3, and
                        // sets the function code's high bit, e.g. 0x05 becomes 0x85, followed by
                        // exception code 4.
                        var reply = new byte[] { request[0], request[1], 0, 0, 0, 3, request[6], (byte)(request[7] | 0x80), 4 };
                        stream.Write(reply, 0, reply.Length);
                    }
                }
            });
        }

        public void Dispose() => _listener.Stop();
    }
}
