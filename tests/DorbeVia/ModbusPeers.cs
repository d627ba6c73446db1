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
    /// Until the program's start exists: Caliburn's IoC points at a SimpleContainer holding the
    /// SignalManager as ISignalManager, the service the modules register with.
    /// </summary>
    internal static class TestIoC
    {
        private static readonly object Gate = new object();

        public static ISignalManager SignalManager()
        {
            lock (Gate)
            {
                try
                {
                    var existing = IoC.Get<ISignalManager>();
                    if (existing != null)
                        return existing;
                }
                catch (InvalidOperationException)
                {
                }
                var container = new SimpleContainer();
                container.Singleton<ISignalManager, SignalManager>();
                IoC.GetInstance = container.GetInstance;
                IoC.GetAllInstances = service => container.GetAllInstances(service, null);
                IoC.BuildUp = container.BuildUp;
                return IoC.Get<ISignalManager>();
            }
        }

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
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var network = factory.CreateSlaveNetwork(listener);
            Slave = factory.CreateSlave(unitId);
            network.AddSlave(Slave);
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
            Task.Run(() =>
            {
                using (var client = _listener.AcceptTcpClient())
                {
                    var stream = client.GetStream();
                    var request = new byte[12];
                    while (stream.Read(request, 0, 12) == 12)
                    {
                        var reply = new byte[] { request[0], request[1], 0, 0, 0, 3, request[6], (byte)(request[7] | 0x80), 4 };
                        stream.Write(reply, 0, reply.Length);
                    }
                }
            });
        }

        public void Dispose() => _listener.Stop();
    }
}
