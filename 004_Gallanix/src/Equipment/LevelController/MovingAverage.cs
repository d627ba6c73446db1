using System.Collections.Generic;

namespace Gallanix.Equipment.LevelController
{
    /// <summary>
    /// Mean of the last <c>length</c> values given to Filter; until that many have come, the mean
    /// of those there are. Reset forgets them all.
    /// </summary>
    public class MovingAverage
    {
        private readonly int _length;
        private readonly Queue<double> _values = new Queue<double>();
        private double _sum;

        public MovingAverage(int length)
        {
            _length = length < 1 ? 1 : length;
        }

        public double Filter(double value)
        {
            _values.Enqueue(value);
            _sum += value;
            if (_values.Count > _length)
                _sum -= _values.Dequeue();
            return _sum / _values.Count;
        }

        public void Reset()
        {
            _values.Clear();
            _sum = 0;
        }
    }
}
