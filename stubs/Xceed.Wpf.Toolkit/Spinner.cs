// Stand-in for Xceed.Wpf.Toolkit (not served): only the spinner's event arguments that the view
// models take (SpinEventArgs with its Direction, SpinDirection).
using System;

namespace Xceed.Wpf.Toolkit
{
    public enum SpinDirection
    {
        Increase,
        Decrease
    }

    public class SpinEventArgs : EventArgs
    {
        public SpinEventArgs(SpinDirection direction)
        {
            Direction = direction;
        }

        public SpinDirection Direction { get; private set; }
    }
}
