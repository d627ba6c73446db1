/*
 * Polls the signal manager about once a second and keeps one alarm flag per observed signal full
 * name. Configure must run first: it stores the observers, seeds each flag to false and starts a
 * background loop that never ends; Evaluate returns at once until then. Each pass looks up every
 * observer's signal, converts its value to double and compares it with the observer's limit,
 * setting or clearing the flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SignalManagement
{
    public class SignalObserver
    {
        public Dictionary<string, bool> Alarms { get; set; } = new Dictionary<string, bool>();

        private ISignalManager _signalManager;
        private ValueObservers _observers;

        public void Configure(ISignalManager signalManager, ValueObservers observers)
        {
            this._observers = observers;

            this._signalManager = signalManager;
            foreach (var observer in _observers)
            {
                // Dictionary.Add throws on a repeated key, so two observers on one signal, or a
                // second Configure call, make Configure fail.
                this.Alarms.Add(observer.SignalName, false);
            }

            Task.Factory.StartNew(ObserverTask);
        }

        private void ObserverTask()
        {
            while (true)
            {
                Evaluate();
                System.Threading.Thread.Sleep(1000);
            }
        }

        public void Evaluate()
        {
            if (_observers == null)
            {
                return;
            }
            foreach (var observer in _observers)
            {
                // Signals rebuilds the list from all sources on each lookup; a signal that is not
                // found leaves its flag unchanged.
                var signal = this._signalManager.Signals.FirstOrDefault(s => s.FullName == observer.SignalName);
                if (signal != null)
                {
                    try
                    {
                        // A Smaller observer with limit 10 sets the alarm for 9.5 and clears it
                        // for 10, since the comparison is strict. A value that cannot be converted
                        // throws, which the empty catch absorbs, leaving the flag as it was.
                        var val = Convert.ToDouble(signal.GetValue());
                        if (observer.Condition == Condition.Smaller)
                        {
                            if (val < observer.Value)
                            {
                                this.Alarms[observer.SignalName] = true;
                            }
                            else
                            {
                                this.Alarms[observer.SignalName] = false;
                            }
                        }
                        else if (observer.Condition == Condition.Greater)
                        {
                            if (val > observer.Value)
                            {
                                this.Alarms[observer.SignalName] = true;
                            }
                            else
                            {
                                this.Alarms[observer.SignalName] = false;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
    }
    /// <summary>
    /// Kind of value observer
    /// </summary>
    public enum Condition {
        /// <summary>
        /// If the observed value becomes smaller than a value, an alarm is set
        /// </summary>
        Smaller, 

        /// <summary>
        /// If the observed value becomes greater than a value, an alarm is set
        /// </summary>
        Greater
    }
}
