/*
 * Wraps a CalculatedSignal for display. Name and expression are copied once in the constructor.
 * Colour and value text are read from the signal on every get, so they show its current state.
 * Nothing here raises change notifications, so the view re-reads them only when something else
 * prompts it.
 */
using Caliburn.Micro;
using GALLANIX.DalleNix.Model;
using System.Windows.Media;

namespace GALLANIX.DalleNix.ViewModel
{
    public class CalculatedSignalViewModel : PropertyChangedBase
    {
        private readonly CalculatedSignal _signal;

        public CalculatedSignalViewModel(CalculatedSignal signal)
        {
            _signal = signal;
            Name = _signal.Name;
            Expression = _signal.Expression;
        }

        public string Name { get; }
        public string Expression { get; }

        public SolidColorBrush ForeGround
        {
            get
            {
                // A signal whose Valid flag is false is shown in red.
                if(_signal.Valid)
                {
                    return Brushes.Black;
                } else
                {
                    return Brushes.Red;
                }
            }
        }

        public string Value
        {
            get
            {
                return _signal.Value.ToString();
            }
        }
        
    }
}
