/*
 * Holds a named numeric value for display. Because it derives from Caliburn.Micro's Screen, each
 * setter stores the new value and then raises a property-change notification so that bound views
 * refresh.
 */
using Caliburn.Micro;

namespace GALLANIX.DalleNix.Model.Applications.Selnobex
{
    /// <summary>
    /// Application internal data
    /// </summary>
    public class AppData : Screen
    {
        private string _name;
        /// <summary>
        /// Name
        /// </summary>
        public string Name
        {
            get { return _name; }
            set { _name = value; NotifyOfPropertyChange(() => Name); }
        }

        private double _value;
        /// <summary>
        /// Value.
        /// </summary>
        public double Value
        {
            get { return _value; }
            set { _value = value; NotifyOfPropertyChange(() => Value); }
        }
    }
}
