using Gallanix.Equipment.LevelController;

namespace PelveVo
{
    public class Welluator
    {
        private readonly double _slope;
        private readonly double _threshold;
        private double _offset;
        public double Offset
        {
            get => _offset;
            set
            {
                _offset = value;
            }
        }
        private MovingAverage _average;

        private Differential _diff = new Differential();
        private Intif _pintif;
        private Intif _nintif;

        public Welluator(double offset, double slope, double threshold, int filterLength, double pintifThreshold, double nintifThreshold)
        {
            _offset = offset;
            _slope = slope;
            _threshold = threshold;
            _average = new MovingAverage(filterLength);
            _pintif = new Intif(pintifThreshold, Direction.Greater);
            _nintif = new Intif(nintifThreshold, Direction.Less);
        }

        /// <summary>
        /// Level is (moving average of value + offset) * slope. Its per-frame difference feeds the
        /// two integrators, which count only steps beyond their thresholds. Example: with thresholds
        /// 1 and -1, steps 1.5 then 2 accumulate to 3.5, which exceeds a threshold of 3 and gives +1.
        /// </summary>
        public void Evaluate(double value, out double levelEst, out int changeEst)
        {
            var filteredOU = _average.Filter(value);
            levelEst = (filteredOU + _offset) * _slope;
            // The first frame's difference is the whole level, because Differential starts from 0.
            var diff = _diff.Calculate(levelEst);
            changeEst = 0;
            var pintifout = _pintif.Calculate(diff);
            var nintifout = _nintif.Calculate(diff);

            if (pintifout > _threshold)
            {
                changeEst = 1;
            }
            else if (nintifout < _threshold * (-1))
            {
                changeEst = -1;
            }
            else
            {
                changeEst = 0;
            }

        }
    }
}
