using System;
using System.Collections.Generic;
using System.Timers;

namespace SignalManagement
{
    /// <summary>
    /// A trigger source that triggers a measurement with a specific interval
    /// </summary>
    public class TimeTrigger : ITriggerSource
    {
        private readonly string _timeSpanDescription;
        private object _lock = new object();
        private readonly Timer _timer = new Timer();
        private readonly List<ITriggerSink> _triggerSinks = new List<ITriggerSink>();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="timeSpan">The timespan between measurements</param>
        /// <param name="timeSpanDescription">The description of the timespan (10ms, 100ms, 1s) used for the name</param>
        public TimeTrigger(TimeSpan timeSpan, string timeSpanDescription)
        {
            // System.Timers.Timer throws ArgumentException for an interval of zero or less.
            // AutoReset defaults to true, so the timer repeats.
            this._timer.Interval = timeSpan.TotalMilliseconds;
            this._timer.Elapsed += _timer_Elapsed;
            this._timeSpanDescription = timeSpanDescription;
        }

        /// <summary>
        /// Elapsed runs on a thread pool thread. The lock keeps Subscribe and Unsubscribe from
        /// changing the list while it is being iterated.
        /// </summary>
        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (_lock)
            {
                foreach (var triggerSink in _triggerSinks)
                {
                    // Sinks are called while the lock is held. If a slow sink runs past the
                    // interval, the next tick waits on the lock.
                    triggerSink.Trigger();
                }
            }
        }
        /// <summary>
        /// Starts the timer
        /// </summary>
        public void StartTrigger()
        {
            this._timer.Start();
        }
        /// <summary>
        /// Stops the timer
        /// </summary>
        public void StopTrigger()
        {
            this._timer.Stop();
        }

        /// <summary>
        /// Subscribe a sink (typically a measurement)
        /// </summary>
        /// <param name="triggerSink">The measurement that must be triggered</param>
        public void Subscribe(ITriggerSink triggerSink)
        {
            lock (_lock)
            {
                this._triggerSinks.Add(triggerSink);
            }
        }
        /// <summary>
        /// Unsubscribes a trigger sink, so it won't be triggered anymore
        /// </summary>
        /// <param name="triggerSink">The trigger sink to unsubscribe</param>
        public void Unsubscribe(ITriggerSink triggerSink)
        {
            lock (_lock)
            {
                this._triggerSinks.Remove(triggerSink);
            }
        }

        /// <summary>
        /// The name of the trigger contains the timespan and is used for the name of the measurement
        /// </summary>
        public string TriggerSourceName => "System:" + this._timeSpanDescription;
    }
}
