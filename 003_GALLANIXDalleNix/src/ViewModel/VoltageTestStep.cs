/*
 * Holds the settings of one step in a voltage test, plus a list of such steps with a cycle count.
 * Only Active raises change notification, so a bound view sees its updates but not later changes
 * to the other properties.
 */
using System.Collections.Generic;
using Caliburn.Micro;

namespace GALLANIX.DalleNix.ViewModel
{
    public class VoltageTestStep : PropertyChangedBase
    {
        private bool _active;

        /// <summary>
        /// A new step starts inactive with Voltage 0 and WaitTime 10; Output and Channel keep their
        /// defaults of false and 0.
        /// </summary>
        public VoltageTestStep()
        {
            Active = false;
            Voltage = 0;
            WaitTime = 10;
        }

        public bool Output { get; set; }
        public int Channel { get; set; }

        public bool Active
        {
            get { return _active; }
            set
            {
                // Skips the notification when the value is unchanged.
                if (value.Equals(_active)) return;
                _active = value;
                NotifyOfPropertyChange("Active");
            }
        }

        public double Voltage { get; set; }
        public int WaitTime { get; set; }
    }


    /// <summary>
    /// CycleCount is kept alongside the steps, and the inherited List methods never change it.
    /// </summary>
    public class VoltageTestStepList : List<VoltageTestStep>
    {
        public int CycleCount { get; set; }
    }
}
