/*
 * Drives a Modbus device with 8 digital outputs (coils 0–7) and 8 digital inputs (discrete inputs
 * 0–7) on unit 1. The constructor builds the channels, starts an endless background polling task
 * and registers the device with the signal manager from the IoC container. Output writes flow from
 * a channel's State setter into SetOutput under a lock. The polling task first copies the coil
 * states into the output channels, then refreshes the input channels about every 50 ms. Read and
 * ReadOutputState return these cached channel states without contacting the device.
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
    public class ET2255 : ISignalSource
    {
        private readonly IModbusMaster _master;
        private readonly DigitalOutputChannel[] _digitalOutputs;
        private readonly DigitalInputChannel[] _digitalInputs;
        /// <summary>
        /// Serialises coil writes made from different threads through the output channels.
        /// </summary>
        private object _lock = new object();
        private readonly string _name;
        public string Name { get => _name; }
        public ET2255(string name, IModbusMaster master)
        {
            if (master == null) throw new ArgumentNullException(nameof(master));
            _master = master;
            _name = name;

            _digitalOutputs = new DigitalOutputChannel[8];
            _digitalInputs = new DigitalInputChannel[8];

            for (var i = 0; i < _digitalOutputs.Length; i++)
            {
                // Passing SetOutput as the writer means setting output i's State writes coil i.
                _digitalOutputs[i] = new DigitalOutputChannel(name, i, SetOutput);
            }

            for (var i = 0; i < _digitalInputs.Length; i++)
            {
                _digitalInputs[i] = new DigitalInputChannel(name, i);
            }

            // The task runs for the object's lifetime. Its loop has no exit, and each step catches
            // its own errors.
            Task.Factory.StartNew(IoTask, TaskCreationOptions.LongRunning);

            var sm = IoC.Get<ISignalManager>();
            sm.RegisterSignalSource(this);
        }

        private static ILogger Logger = Logger<ET2255>.Create();
        public DigitalOutputChannel[] DigitalOutputs => _digitalOutputs;

        public DigitalInputChannel[] DigitalInputs => _digitalInputs;


        /// <summary>
        /// Writes one coil on unit 1. Errors are logged and swallowed, so the calling channel still
        /// records the new state in its signal.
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
        /// Assigning through the State setter records each state in its signal, and also writes
        /// each coil back to the device through SetOutput.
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

            try
            {
                // If this fails, the outputs keep their default false and polling still begins.
                InitFromDevice();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "InitFromDevice");
            }
            Stopwatch sw = Stopwatch.StartNew();

            while (true)
            {
                // Polling runs only after more than 50 ms have passed. Otherwise the loop sleeps
                // 10 ms, so one cycle lands roughly 50–60 ms after the last.
                if (sw.ElapsedMilliseconds > 50)
                {
                    sw.Restart();
                    try
                    {
                        // Reads 8 discrete inputs from address 0. states[i] maps to input channel
                        // i.
                        var states = _master.ReadInputs(1, 0, (ushort)_digitalInputs.Length);
                        for (int i = 0; i < _digitalInputs.Length; i++)
                        {
                            _digitalInputs[i].Update(states[i]);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the message is logged, and the next cycle retries.
                        Logger.Error(ex.Message);
                    }
                }
                else
                {
                    Thread.Sleep(10);
                }

            }
        }
        /// <summary>
        /// Only the upper bound is checked. A negative index reaches the array and throws
        /// IndexOutOfRangeException.
        /// </summary>
        public bool ReadOutputState(int index)
        {
            if (index < _digitalOutputs.Length)
            {
                return _digitalOutputs[index].State;
            }
            throw new ArgumentOutOfRangeException(nameof(index));
        }
        /// <summary>
        /// Goes through the channel, so the value is written to the coil and recorded in the
        /// signal.
        /// </summary>
        public void Write(int index, bool value)
        {
            if (index < _digitalOutputs.Length)
            {
                _digitalOutputs[index].State = value;
            }
            else
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }
        }

        /// <summary>
        /// Returns the value from the last successful poll, which can be up to about one polling
        /// period old.
        /// </summary>
        public bool Read(int index)
        {
            if (index < _digitalInputs.Length)
            {
                return _digitalInputs[index].State;
            }
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        /// <summary>
        /// Yields the 8 output signals followed by the 8 input signals, evaluated lazily on
        /// enumeration.
        /// </summary>
        public IEnumerable<ISignal> GetSignals()
        {
            return _digitalOutputs.Select(c => c.Signal).Concat(_digitalInputs.Select(c => c.Signal));
        }
    }
}
