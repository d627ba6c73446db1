using NationalDaq;

namespace Gallanix.Equipment.LevelControl
{
    /// <summary>
    /// Distance sensor with a 0 to 10 V output, mapped linearly from the level at 0 V to the level
    /// at 10 V. Each read of Distance takes a fresh sample.
    /// </summary>
    public class DistanceSensor
    {
        private readonly IAnalogMeasurement _analogMeasurement;
        private readonly double _levelAt0V;
        private readonly double _levelAt10V;
        private double _distance;

        public DistanceSensor(IAnalogMeasurement analogMeasurement, double levelAt0V, double levelAt10V)
        {
            _analogMeasurement = analogMeasurement;
            _levelAt0V = levelAt0V;
            _levelAt10V = levelAt10V;
        }

        public double Distance
        {
            get
            {
                Update();
                return _distance;
            }
        }

        public void Update()
        {
            _distance = _levelAt0V + (_levelAt10V - _levelAt0V) * _analogMeasurement.Sample() / 10.0;
        }
    }
}
