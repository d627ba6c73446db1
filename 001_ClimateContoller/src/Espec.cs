/*
 * Polls an Espec chamber through EspecProtocol on a background task. It exposes the latest desired
 * and actual temperature and humidity both as properties and as four named signals. The
 * constructor creates the signals and starts polling at once. Each pass sleeps 90 ms, reads
 * temperature and then humidity, and publishes only when both replies split into at least two
 * fields. Close stops the loop and then disconnects the transport.
 */
using Gallanix.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ClimateContoller
{
    public class Espec : IClimateChamber, SignalManagement.ISignalSource
    {
        static ILogger Logger = Gallanix.Logging.Logger<Espec>.Create();

        private readonly EspecProtocol _protocol;
        private Task _task;
        private bool _exit;

        private SignalManagement.ISignal _desiredTemperature;
        private SignalManagement.ISignal _actualTemperature;
        private SignalManagement.ISignal _desiredHumidty;
        private SignalManagement.ISignal _actualHumidtiy;

        /// <summary>
        /// Neither this class nor EspecProtocol calls Connect, so the transport should be connected
        /// before construction; until then each poll throws and is logged.
        /// </summary>
        public Espec(EspecProtocol protocol)
        {
            _protocol = protocol;
            _desiredTemperature = new SignalManagement.Signal<double>(Name, "T_Desired");
            _actualTemperature = new SignalManagement.Signal<double>(Name, "T_Actual");
            _desiredHumidty = new SignalManagement.Signal<double>(Name, "H_Desired");
            _actualHumidtiy = new SignalManagement.Signal<double>(Name, "H_Actual");

            _task = Task.Factory.StartNew(ObserverTask);
        }

        public void Close()
        {
            // The loop is stopped before the protocol is closed, so the observer does not send a
            // command on a disconnected transport. If the task has not ended within 1000 ms, the
            // protocol is closed anyway.
            _exit = true;
            _task.Wait(1000);
            _protocol.Close();
        }

        public double DesiredTemperature { get; private set; }

        public double ActualTemperature { get; private set; }

        public double DesiredHumidty { get; private set; }

        public double ActualHumidty { get; private set; }

        private void ObserverTask()
        {
            while (_exit == false)
            {
                Thread.Sleep(90);
                ReadActualValues();
            }
        }

        /// <summary>
        /// A reply too short to split (such as NA:DATA NOT READY) publishes nothing and keeps the
        /// last readings, as a reply that does not parse does.
        /// </summary>
        private void ReadActualValues()
        {
            try
            {
                double temperatureActual, temperatureDesired;
                // If humidity fails after temperature succeeds, the temperature reading is dropped
                // too, so the four properties are only updated together.
                if (!_protocol.MonitorTemperature(out temperatureActual, out temperatureDesired)) return;

                double humidityActual, humidityDesired;
                if (!_protocol.MonitorHumidity(out humidityActual, out humidityDesired)) return;

                DesiredTemperature = temperatureDesired;
                ActualTemperature = temperatureActual;
                DesiredHumidty = humidityDesired;
                ActualHumidty = humidityActual;


                _desiredTemperature.AddValue(DesiredTemperature);
                _actualTemperature.AddValue(ActualTemperature);
                _desiredHumidty.AddValue(DesiredHumidty);
                _actualHumidtiy.AddValue(ActualHumidty);
            }
            catch (Exception ex)
            {
                // A failed parse or transport call is logged here, and the loop tries again on its
                // next pass.
                Logger.Error(ex, nameof(ReadActualValues));
            }
        }

        public IEnumerable<SignalManagement.ISignal> GetSignals()
        {
            // Each call builds a new list that holds the same four signal instances.
            return new List<SignalManagement.ISignal> { _desiredTemperature, _actualTemperature, _desiredHumidty, _actualHumidtiy };
        }
        public string Name { get { return "Espec"; } }
    }
}
