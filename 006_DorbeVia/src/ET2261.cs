/*
 * Drives a Modbus device with 10 digital outputs (coils 0–9 on unit 1) and exposes their signals
 * to the signal manager. The constructor builds the channels, starts a background task and
 * registers the device. The task copies the device's coil states into the channels once, then
 * loops without further device I/O. Outputs are changed only by setting a channel's State, which
 * writes the coil under a lock.
 */
using Caliburn.Micro;
using Gallanix.Logging;
using NModbus;
using SignalManagement;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DorbeVia
{
    public class ET2261 : ISignalSource
    {
        private readonly IModbusMaster _master;
        private readonly DigitalOutputChannel[] _digitalOutputs;
        private readonly string _name;

        /// <summary>
        /// Only output signals exist here, 10 in total.
        /// </summary>
        public IEnumerable<ISignal> GetSignals()
        {
            return _digitalOutputs.Select(c => c.Signal);
        }

        public string Name { get => _name; }
        /// <summary>
        /// Serialises coil writes coming from different threads.
        /// </summary>
        private object _lock = new object();
        public ET2261(string name, IModbusMaster master)
        {
            if (master == null) throw new ArgumentNullException(nameof(master));
            _master = master;
            _name = name;

            _digitalOutputs = new DigitalOutputChannel[10];

            for (var i = 0; i < _digitalOutputs.Length; i++)
            {
                _digitalOutputs[i] = new DigitalOutputChannel(name, i, SetOutput);
            }

            Task.Factory.StartNew(IoTask, TaskCreationOptions.LongRunning);

            var sm = IoC.Get<ISignalManager>();
            sm.RegisterSignalSource(this);
        }
        private static ILogger Logger = Logger<ET2261>.Create();
        public DigitalOutputChannel[] DigitalOutputs => _digitalOutputs;


        /// <summary>
        /// Errors are logged and swallowed, so the channel still records the new state.
        /// </summary>
        private void SetOutput(int index, bool value)
        {
            lock (_lock)
            {
                try
                {
                    _master.WriteSingleCoil(1, (ushort)index, value);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"SetOutput({index},{value}");
                }
            }
        }
        /// <summary>
        /// Each assignment also writes the coil back through SetOutput and records the state in the
        /// signal.
        /// </summary>
        void InitFromDevice()
        {
            var states = _master.ReadCoils(1, 0, (ushort)_digitalOutputs.Length);
            for (int i = 0; i < _digitalOutputs.Length; i++)
            {
                _digitalOutputs[i].State = states[i];
            }
        }

        void IoTask()
        {

            // This call is not guarded: an exception here ends the task before the loop starts.
            InitFromDevice();
            Stopwatch sw = Stopwatch.StartNew();

            while (true)
            {
                // The loop only restarts the stopwatch once a second and sleeps 100 ms in between.
                // No device reads happen here.
                if (sw.ElapsedMilliseconds > 1000)
                {
                    sw.Restart();
                }
                else
                {
                    Thread.Sleep(100);
                }

            }
        }
    }
}
