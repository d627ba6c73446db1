/*
 * Drives a Modbus device on unit 1 with 2 digital outputs, 2 digital inputs, 6 analog inputs and 2
 * analog outputs. Analog values are scaled between 0–10 and raw counts 0–0x7FFF. The constructor
 * builds all channels, wiring outputs to the matching SetOutput overload, then starts an endless
 * polling task and registers with the signal manager. The task first copies coil states into the
 * output channels. It then reads analog inputs and digital inputs about every 100 ms, writing
 * failures to debug output. There is no lock, and SetOutput does not catch errors, so write
 * exceptions reach whoever set the channel.
 */
using Caliburn.Micro;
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
    public class ET7226 : ISignalSource
    {
        private readonly IModbusMaster _master;
        private readonly string _name;
        private readonly DigitalOutputChannel[] _digitalOutputs;
        private readonly DigitalInputChannel[] _digitalInputs;
        private readonly AnalogInputChannel[] _analogInputs;
        private readonly AnalogOutputChannel[] _analogOutputs;

        /// <summary>
        /// Builds a new list each call, ordered as digital outputs, digital inputs, analog outputs
        /// and analog inputs: 12 signals.
        /// </summary>
        public IEnumerable<ISignal> GetSignals()
        {
            var result = new List<ISignal>();
            result.AddRange(_digitalOutputs.Select(c => c.Signal));
            result.AddRange(_digitalInputs.Select(c => c.Signal));
            result.AddRange(_analogOutputs.Select(c => c.Signal));
            result.AddRange(_analogInputs.Select(c => c.Signal));
            return result;
        }
        public string Name { get =>_name;  }
        public ET7226(string name, IModbusMaster master)
        {
            if (master == null) throw new ArgumentNullException(nameof(master));
            _master = master;
            _name = name;

            _digitalOutputs = new DigitalOutputChannel[2];
            for (var i = 0; i < _digitalOutputs.Length; i++)
            {
                // Resolves to the bool overload, which writes coil i.
                _digitalOutputs[i] = new DigitalOutputChannel(name, i, SetOutput);
            }
            _digitalInputs = new DigitalInputChannel[2];
            // Uses the output array's length as the bound. Both arrays have 2 entries, so each
            // input slot is filled.
            for (var i = 0; i < _digitalOutputs.Length; i++)
            {
                _digitalInputs[i] = new DigitalInputChannel(name, i);
            }

            _analogInputs = new AnalogInputChannel[6];
            for (var i = 0; i < _analogInputs.Length; i++)
            {
                _analogInputs[i] = new AnalogInputChannel(name, i);
            }

            _analogOutputs = new AnalogOutputChannel[2];
            for (var i = 0; i < _analogOutputs.Length; i++)
            {
                // Resolves to the double overload, which writes holding register i.
                _analogOutputs[i] = new AnalogOutputChannel(name, i, SetOutput);
            }

            Task.Factory.StartNew(IoTask, TaskCreationOptions.LongRunning);

            var sm = IoC.Get<ISignalManager>();
            sm.RegisterSignalSource(this);
        }

        public DigitalOutputChannel[] DigitalOutputs => _digitalOutputs;

        public DigitalInputChannel[] DigitalInputs => _digitalInputs;

        public AnalogInputChannel[] AnalogInputs => _analogInputs;
        public AnalogOutputChannel[] AnalogOutputs => _analogOutputs;

        /// <summary>
        /// Exceptions propagate into the channel's State setter. The state is then already stored,
        /// but no signal entry is added.
        /// </summary>
        private void SetOutput(int index, bool value)
        {
            _master.WriteSingleCoil(1, (ushort)index, value);
        }

        private void SetOutput(int index, double value)
        {
            // Full scale 10.0 maps to 0x7FFF (32767). For example, 5.0 gives 16383.5, which is
            // truncated to 16383.
            ushort newValue = (ushort)(value * 0x7FFF / 10);
            _master.WriteSingleRegister(1, (ushort)index, newValue);
        }

        /// <summary>
        /// Each assignment also writes the coil back and records the state in the signal.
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
                InitFromDevice();
            }
            catch (Exception ex)
            {
                // A failed initialisation leaves outputs false, and polling still starts.
                Debug.WriteLine(ex);
            }
            Stopwatch sw = Stopwatch.StartNew();

            while (true)
            {
                // Cycles start after more than 100 ms; between cycles the loop sleeps 1 ms.
                if (sw.ElapsedMilliseconds > 100)
                {
                    sw.Restart();
                    // Analog inputs are read before digital inputs in each cycle. A read failure
                    // skips the rest of the cycle and polling continues.
                    try
                    {
                        // Reads 6 input registers from address 0. Register i feeds analog channel
                        // i.
                        var analogInput = _master.ReadInputRegisters(1, 0, (ushort)_analogInputs.Length);

                        for (int i = 0; i < _analogInputs.Length; i++)
                        {
                            // Raw 32767 gives 10.0 and raw 16384 gives about 5.0002. Raw counts
                            // above 32767 give more than 10 and are reported as 0.0, for example
                            // 40000 gives about 12.2, which becomes 0.0.
                            double value = analogInput[i] * 10.0 / 0x7FFF;
                            if (value > 10.0)
                            {
                                _analogInputs[i].Update(0.0);
                            }
                            else
                            {
                                _analogInputs[i].Update(value);
                            }

                        }
                        // Reads 2 discrete inputs from address 0. This is skipped whenever the
                        // analog read above throws.
                        var digitalInput = _master.ReadInputs(1, 0, (ushort)_digitalInputs.Length);

                        for (int i = 0; i < _digitalInputs.Length; i++)
                        {
                            _digitalInputs[i].Update(digitalInput[i]);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures go only to debug output, and the next cycle retries both reads.
                        Debug.WriteLine(ex);
                    }
                }
                else
                {
                    Thread.Sleep(1);
                }

            }
        }
    }
}
