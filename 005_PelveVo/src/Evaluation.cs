/*
 * Runs one evaluation cycle per data frame for nine named wells and decides which of them, if any,
 * holds a pipette. Evaluate lets every well process the frame and builds a vector of each well's O
 * value minus its long-filtered O value. It then maps that vector onto wells, either by
 * multiplying with the inverted channel matrix or by picking the nearest of ten precomputed
 * patterns. Afterwards it publishes the run time and fires each subscribed trigger sink. The
 * configuration matrix must be 9 by 9, and every well name needs a WellConfiguration.
 */
using Caliburn.Micro;
using MathNet.Numerics.LinearAlgebra;
using SignalManagement;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace PelveVo
{
    public class Evaluation : ISignalSource, ITriggerSource
    {

        private Configuration _configuration;

        private readonly List<Well> _wells = new List<Well>();
        /// <summary>
        /// Looks up a well by name. First throws InvalidOperationException when no well matches.
        /// </summary>
        public Well this[string index]
        {
            get { return _wells.First(w => w.Name == index); }
        }

        /// <summary>
        /// Holds one signal per well index 0 to 8 with the values from the inverse-matrix
        /// algorithm. The keys are doubles, so integer indexes are converted on lookup.
        /// </summary>
        public Dictionary<double, Signal<double>> _signalsP;


        /// <summary>
        /// Ten reference vectors for the nearest-pattern algorithm. Index 0 is all zeros, and index
        /// k is column k-1 of the matrix, which is the response to a unit vector for well k-1.
        /// </summary>
        Vector<double>[] _ps = new Vector<double>[10];


        Matrix<double> _channelMatrix;
        Matrix<double> _inverseChannelMatrix;

        private Signal<int> _evaluationDurationSignal = new Signal<int>("Welluation", "EvaluationDuration_µs");

        private readonly List<ITriggerSink> _triggerSinks = new List<ITriggerSink>();

        public Evaluation(Configuration configuration)
        {
            _configuration = configuration;
            _channelMatrix = MathNet.Numerics.LinearAlgebra.Double.DenseMatrix.OfArray(_configuration.Matrix.GetMatrix());
            // Dense(9) builds a zero vector of length 9, so _ps[0] is all zeros. When it is the
            // closest pattern, Evaluate marks no well.
            _ps[0] = _channelMatrix.Multiply(MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(9));
            _ps[1] = _channelMatrix.Multiply(MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(new double[] { 1, 0, 0, 0, 0, 0, 0, 0, 0 }));
            _ps[2] = _channelMatrix.Multiply(MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(new double[] { 0, 1, 0, 0, 0, 0, 0, 0, 0 }));
            _ps[3] = _channelMatrix.Multiply(MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(new double[] { 0, 0, 1, 0, 0, 0, 0, 0, 0 }));
            _ps[4] = _channelMatrix.Multiply(MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(new double[] { 0, 0, 0, 1, 0, 0, 0, 0, 0 }));
            _ps[5] = _channelMatrix.Multiply(MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(new double[] { 0, 0, 0, 0, 1, 0, 0, 0, 0 }));
            _ps[6] = _channelMatrix.Multiply(MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(new double[] { 0, 0, 0, 0, 0, 1, 0, 0, 0 }));
            _ps[7] = _channelMatrix.Multiply(MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(new double[] { 0, 0, 0, 0, 0, 0, 1, 0, 0 }));
            _ps[8] = _channelMatrix.Multiply(MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(new double[] { 0, 0, 0, 0, 0, 0, 0, 1, 0 }));
            _ps[9] = _channelMatrix.Multiply(MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(new double[] { 0, 0, 0, 0, 0, 0, 0, 0, 1 }));
            // The inverse is computed once here, so the inverse-matrix algorithm needs only one
            // multiplication per frame.
            _inverseChannelMatrix = _channelMatrix.Inverse();

            // Each well gets two functions over the frame: the first yields its U value, the
            // second its O value. Each well reads one of rows 0 to 2 and combines columns as
            // halved differences, so a frame needs at least 3 rows and 18 columns. The order of
            // these adds fixes each well's position in the C vector, in _signalsP and among the
            // matrix columns.
            _wells.Add(new Well("C5", _configuration, (double[,] c) => { return (c[1, 14] - c[1, 8]) / 2; }, (double[,] c) => { return (0.5 * (c[1, 5] + c[1, 17]) - c[1, 11]) / 2; }));
            _wells.Add(new Well("D5", _configuration, (double[,] c) => { return (c[1, 13] - c[1, 7]) / 2; }, (double[,] c) => { return (0.5 * (c[1, 4] + c[1, 16]) - c[1, 10]) / 2; }));
            _wells.Add(new Well("E5", _configuration, (double[,] c) => { return (c[1, 12] - c[1, 6]) / 2; }, (double[,] c) => { return (0.5 * (c[1, 3] + c[1, 15]) - c[1, 9]) / 2; }));
            _wells.Add(new Well("C6", _configuration, (double[,] c) => { return (c[0, 14] - c[0, 8]) / 2; }, (double[,] c) => { return (0.5 * (c[0, 5] + c[0, 17]) - c[0, 11]) / 2; }));
            _wells.Add(new Well("D6", _configuration, (double[,] c) => { return (c[0, 13] - c[0, 7]) / 2; }, (double[,] c) => { return (0.5 * (c[0, 4] + c[0, 16]) - c[0, 10]) / 2; }));
            _wells.Add(new Well("E6", _configuration, (double[,] c) => { return (c[0, 12] - c[0, 6]) / 2; }, (double[,] c) => { return (0.5 * (c[0, 3] + c[0, 15]) - c[0, 9]) / 2; }));
            _wells.Add(new Well("C7", _configuration, (double[,] c) => { return (c[2, 14] - c[2, 8]) / 2; }, (double[,] c) => { return (0.5 * (c[2, 5] + c[2, 17]) - c[2, 11]) / 2; }));
            _wells.Add(new Well("D7", _configuration, (double[,] c) => { return (c[2, 13] - c[2, 7]) / 2; }, (double[,] c) => { return (0.5 * (c[2, 4] + c[2, 16]) - c[2, 10]) / 2; }));
            _wells.Add(new Well("E7", _configuration, (double[,] c) => { return (c[2, 12] - c[2, 6]) / 2; }, (double[,] c) => { return (0.5 * (c[2, 3] + c[2, 15]) - c[2, 9]) / 2; }));


            _signalsP = new Dictionary<double, Signal<double>>();
            for (int i = 0; i < 9; i++)
            {
                _signalsP.Add(i, new Signal<double>(Name, $"p{i}"));
            }
            // Registration comes last, after all wells and p-signals exist, so GetSignals already
            // returns the full list at that point.
            IoC.Get<ISignalManager>().RegisterSignalSource(this);
            IoC.Get<ISignalManager>().RegisterTriggerSource(this);
        }

        public void Evaluate(double[,] data)
        {

            // The timing covers well processing and the pipette decision, but not the trigger
            // dispatch.
            Stopwatch sw = Stopwatch.StartNew();

            foreach (var well in _wells)
            {
                well.Process(data);
            }

            // C holds each well's O value minus its long moving average. A steady O therefore
            // contributes about 0, and only recent changes stand out.
            double[] C = new double[_wells.Count];
            for (int i = 0; i < _wells.Count; i++)
            {
                C[i] = _wells[i].C_O - _wells[i].C_OF;
            }

            // AlgorithmNumber selects the decision method. Any other value skips both branches and
            // leaves every Pipette value and its signal untouched for this frame.
            if (_configuration.AlgorithmNumber == 0)
            {
                // Solves for per-well contributions with l = inverse(matrix) * C. A well is marked
                // only if its entry equals the maximum and that maximum reaches PipetteThreshold,
                // and equal maxima mark every tied well. Example: with l = (0.1, 0.8, …), a
                // threshold of 0.5 marks index 1 and a threshold of 0.9 marks none.
                var l = _inverseChannelMatrix.Multiply(MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(C));
                var maxL = l.Max();
                for (int i = 0; i < _wells.Count; i++)
                {
                    _signalsP[i].AddValue((l[i]));
                    if ((l[i] >= maxL) && maxL >= _configuration.PipetteThreshold)
                    {
                        _wells[i].UpdatePipette(true);
                    }
                    else
                    {
                        _wells[i].UpdatePipette(false);
                    }
                }
            }
            else if (_configuration.AlgorithmNumber == 1)
            {
                // Takes the Euclidean distance from C to each of the ten reference vectors and
                // picks the closest. IndexOf returns the first of several equal minima.
                double[] delta = new double[10];
                var c = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(C);
                for (int i = 0; i < delta.Length; i++)
                {
                    delta[i] = c.Subtract(_ps[i]).Norm(2);
                }
                var min = delta.Min();
                var index = delta.ToList().IndexOf(min);
                // The loop starts at 1, so a closest index k marks _wells[k-1], and an index of 0
                // marks no well. Example: index 3 marks E5 and clears the other eight.
                for (int i = 1; i <= _wells.Count; i++)
                {
                    if (i == index)
                    {
                        _wells[i - 1].UpdatePipette(true);
                    }
                    else
                    {
                        _wells[i - 1].UpdatePipette(false);
                    }
                }
            }


            sw.Stop();

            // Converts stopwatch ticks to microseconds as ticks * 1,000,000 / Frequency. For
            // example, 5,000 ticks at 10,000,000 per second gives 500.
            _evaluationDurationSignal.AddValue((int)(sw.ElapsedTicks * 1000000 / Stopwatch.Frequency));

            ITriggerSink[] sinks;
            // Sinks are copied under the lock and triggered outside it. The list being iterated is
            // then never changed by Subscribe or Unsubscribe, and no lock is held during Trigger.
            lock (_triggerSinks) sinks = _triggerSinks.ToArray();
            foreach (var source in sinks)
            {
                source.Trigger();
            }

        }
        /// <summary>
        /// Builds a new list on each call: the duration signal first, then six signals per well in
        /// well order, then the nine p-signals.
        /// </summary>
        public IEnumerable<ISignal> GetSignals()
        {
            List<ISignal> signals = new List<ISignal>();
            signals.Add(_evaluationDurationSignal);
            foreach (var well in _wells)
            {
                signals.Add(well.C_O_Signal);
                signals.Add(well.C_OF_Signal);
                signals.Add(well.C_U_Signal);
                signals.Add(well.LevelSignal);
                signals.Add(well.ChangeSignal);
                signals.Add(well.PipetteSignal);

            }
            signals.AddRange(_signalsP.Values);
            return signals;
        }

        public string Name => "Welluation";

        public void StartTrigger()
        {

        }



        public void StopTrigger()
        {

        }

        public void Subscribe(ITriggerSink triggerSink)
        {
            lock (_triggerSinks) _triggerSinks.Add(triggerSink);
        }

        public void Unsubscribe(ITriggerSink triggerSink)
        {
            lock (_triggerSinks) _triggerSinks.Remove(triggerSink);
        }

        public string TriggerSourceName => $"{Name}:Evaluated";

        /// <summary>
        /// Starts the ten-sample offset recalibration in every well.
        /// </summary>
        public void Reset()
        {
            foreach (Well _well in _wells)
            {
                _well.Reset();
            }
        }
    }


}
