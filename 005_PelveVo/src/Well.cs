/*
 * Turns one data frame into per-well values: an O value with its long moving average, and a U
 * value that Welluator converts into a level and a step of -1, 0 or +1. Each Process call
 * publishes these values to signals. Evaluation sets the pipette flag separately, through
 * UpdatePipette, after all wells are processed. Reset starts a recalibration that collects the
 * next ten U values and replaces the Welluator offset with their negated mean.
 */
using Gallanix.Equipment.LevelController;
using SignalManagement;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelveVo
{
    public class Well
    {
        private readonly Configuration _configuration;
        private readonly Func<double[,], double> _ucalc;
        private readonly Func<double[,], double> _ocalc;
        private readonly Welluator _welluator;
        private readonly MovingAverage _longFilter;
        /// <summary>
        /// Counts the samples left in a recalibration, where 0 means none is running. _resetValues
        /// is only touched while this is above 0, which requires a prior Reset.
        /// </summary>
        private int _resetCounter = 0;
        private List<double> _resetValues;
        public string Name { get; private set; }

        public double C_O { get; private set; }

        public double C_OF { get; private set; }

        public double C_U { get; private set; }

        public double Level { get; private set; }

        public int Change { get; private set; }

        public bool Pipette { get; private set; }

        public Signal<double> C_O_Signal { get; }

        public Signal<double> C_OF_Signal { get; }

        public Signal<double> C_U_Signal { get; }
        public Signal<double> LevelSignal { get; set; }
        public Signal<double> ChangeSignal { get; set; }
        public Signal<int> PipetteSignal { get; set; }

        public Well(string name, Configuration configuration, Func<double[,], double> ucalc, Func<double[,], double> ocalc)
        {
            _configuration = configuration;
            _ucalc = ucalc;
            _ocalc = ocalc;

            Name = name;


            // First throws when Wells has no entry with this name, so each well name must appear
            // in the configuration.
            var wellConfiguration = _configuration.Wells.First(w => w.Name == name);

            _longFilter = new MovingAverage(_configuration.FilterLengthO);
            _welluator = new Welluator(wellConfiguration.Offset, wellConfiguration.Slope, wellConfiguration.Threshold, _configuration.FilterLengthU, _configuration.PintifThreshold, _configuration.NintifThreshold);
            C_O_Signal = new Signal<double>("", $"{name}_O");
            C_OF_Signal = new Signal<double>("", $"{name}_OF");
            C_U_Signal = new Signal<double>("", $"{name}_U");
            LevelSignal = new Signal<double>("", $"{name}_Level");
            ChangeSignal = new Signal<double>("", $"{name}_Change");
            PipetteSignal = new Signal<int>("", $"{name}_Pip");
        }

        public void Process(double[,] data)
        {
            C_O = _ocalc(data);
            C_U = _ucalc(data);
            C_OF = _longFilter.Filter(C_O);
            // Runs before Evaluate, so the offset set by the tenth sample already applies to that
            // same frame.
            if (_resetCounter > 0)
            {
                ProcessResetValue(C_U);
            }
            _welluator.Evaluate(C_U, out var levelEst, out var changeEst);
            Level = levelEst;
            Change = changeEst;
            // Any nonzero step, up or down, resets the long O filter before the next frame is
            // filtered.
            if(changeEst != 0)
            {
                _longFilter.Reset();
            }

            C_O_Signal.AddValue(C_O);
            C_OF_Signal.AddValue(C_OF);
            C_U_Signal.AddValue(C_U);
            LevelSignal.AddValue(levelEst);
            ChangeSignal.AddValue(changeEst);
        }

        public void UpdatePipette(bool present)
        {
            Pipette = present;
            PipetteSignal.AddValue(Pipette ? 1 : 0);
        }

        private void ProcessResetValue(double cU)
        {
            _resetValues.Add(cU);
            _resetCounter--;
            if(_resetCounter == 0)
            {
                // Negating the mean makes a U equal to that mean produce a level of 0. Example:
                // samples averaging 2.1 give Offset -2.1, and a U of 2.1 then yields (2.1 - 2.1) *
                // slope = 0.
                _welluator.Offset = _resetValues.Average()*-1;
            }
        }

        /// <summary>
        /// Calling this during a running recalibration discards the samples collected so far and
        /// starts a fresh count of ten.
        /// </summary>
        public void Reset()
        {
            _resetValues = new List<double>();
            _resetCounter = 10;
        }
    }
}
