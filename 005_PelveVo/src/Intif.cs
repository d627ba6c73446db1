/*
 * Sums consecutive inputs that lie beyond a threshold in the chosen direction. The sum drops to 0
 * on the first input that does not.
 */
namespace PelveVo
{
    public enum Direction
    {
        Less,
        Greater
    }

    public class Intif
    {
        private double _threshold;
        private Direction _direction;
        private double _akku;



        public Intif(double threshold, Direction direction)
        {
            _threshold = threshold;
            _direction = direction;
        }

        /// <summary>
        /// The stored sum is the previous output, so a drop to 0 restarts accumulation at once.
        /// Example with threshold -1 and Direction.Less: inputs -2, -1.5 and -1 give -2, -3.5 and
        /// 0, since -1 is not less than -1.
        /// </summary>
        public double Calculate(double value)
        {
            double output = 0;
            if (_direction == Direction.Greater)
            {
                if (value > _threshold)
                {
                    output = _akku + value;
                }
                else
                {
                    output = 0;
                }
            }
            else
            {
                if (value < _threshold)
                {
                    output = _akku + value;
                }
                else
                {
                    output = 0;
                }
            }
            _akku = output;

            return output;
        }
    }
}
