/*
 * Samples a serial port's CTS line every 10 ms on a background task while a measurement runs. Each
 * sample stores 1 into the single Value signal when CTS is not held and 0 when it is. Init
 * registers the sensor with the signal manager, and Start/StopMeasurement set the flag the loop
 * checks.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading.Tasks;
using Caliburn.Micro;
using SignalManagement;

namespace GALLANIX.DalleNix.Model
{
    public class TalraroSensor : ISignalSource
    {
        private readonly SerialPort _port;
        private bool _measurementRunning;

        private readonly ISignal _valueSignal;

        public string Name { get; } = "Talraro";

        public TalraroSensor(SerialPort serialPort)
        {
            _port = serialPort;

            _valueSignal = new Signal<ushort>(Name, "Value");
        }


        public void Init()
        {
            IoC.Get<ISignalManager>().RegisterSignalSource(this);
        }

        public void StartMeasurement()
        {
            _measurementRunning = true;

            Task.Factory.StartNew(MeasurementTask);
        }

        public void StopMeasurement()
        {
            // The loop ends after its current poll and 10 ms sleep.
            _measurementRunning = false;
        }

        private void MeasurementTask()
        {
            while (_measurementRunning)
            {
                PollComPort();
                System.Threading.Thread.Sleep(10);
            }
        }

        private void PollComPort()
        {
            try
            {
                // Exceptions from reading the port are swallowed, and that sample is skipped.
                if (!_port.CtsHolding)
                {
                    _valueSignal.AddValue((ushort) 1);
                }
                else
                {
                    _valueSignal.AddValue((ushort) 0);
                }
            }
            catch (Exception)
            {
            }
        }

        public IEnumerable<ISignal> GetSignals()
        {
            // Each call returns a new list that contains the same signal instance.
            return new List<ISignal> {_valueSignal};
        }
    }
}
