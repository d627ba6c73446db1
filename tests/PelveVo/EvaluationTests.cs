using System.Globalization;
using System.Linq;
using PelveVo;
using Tests.NationalDaq;
using Xunit;

namespace Tests.PelveVo
{
    [Collection(Tests.Start.SharedStart.Collection)]
    public class EvaluationTests
    {
        private static readonly string[] Names = { "C5", "D5", "E5", "C6", "D6", "E6", "C7", "D7", "E7" };

        // Row of the data matrix holding each well, in the order above.
        private static readonly int[] Rows = { 1, 1, 1, 0, 0, 0, 2, 2, 2 };

        private static Evaluation Create(int algorithm)
        {
            DaqTestServices.Use();
            // Channel matrix: each well also couples 0.3 into its neighbours in the list.
            var rows = Enumerable.Range(0, 9).Select(i => string.Join(",", Enumerable.Range(0, 9)
                .Select(j => (i == j ? 1.0 : System.Math.Abs(i - j) == 1 ? 0.3 : 0.0).ToString(CultureInfo.InvariantCulture))));
            var configuration = new Configuration
            {
                FilterLengthO = 10,
                FilterLengthU = 1,
                AlgorithmNumber = algorithm,
                PipetteThreshold = 1,
                PintifThreshold = 0.2,
                NintifThreshold = -0.2,
                Matrix = new Matrix { M = 9, N = 9, Data = string.Join(";", rows) },
                Wells = new WellConfigurations()
            };
            foreach (var name in Names)
                configuration.Wells.Add(new WellConfiguration { Name = name, Offset = 0, Slope = 1, Threshold = 3 });
            return new Evaluation(configuration);
        }

        /// <summary>A frame whose O value of well i is o[i] and whose U value of well i is u[i].</summary>
        private static double[,] Frame(double[] o, double[] u)
        {
            var c = new double[3, 18];
            for (int i = 0; i < 9; i++)
            {
                var k = i % 3; // wells C, D, E use columns 14-k/8-k (U) and 5-k, 17-k, 11-k (O)
                c[Rows[i], 5 - k] = c[Rows[i], 17 - k] = 2 * o[i];
                c[Rows[i], 14 - k] = 2 * u[i];
            }
            return c;
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void Finds_the_well_holding_the_pipette(int algorithm)
        {
            var evaluation = Create(algorithm);
            var zero = new double[9];
            for (int i = 0; i < 9; i++)
                evaluation.Evaluate(Frame(zero, zero));
            Assert.DoesNotContain(Names, n => evaluation[n].Pipette);

            // A pipette in D6 (index 4) gives C = 1.8 * column 4 of the channel matrix; C_OF takes a tenth of C_O.
            var o = new double[9];
            o[3] = o[5] = 0.54 / 0.9;
            o[4] = 1.8 / 0.9;
            evaluation.Evaluate(Frame(o, zero));
            Assert.Equal(new[] { "D6" }, Names.Where(n => evaluation[n].Pipette));
            Assert.Equal(1, evaluation["D6"].PipetteSignal.Value);
        }

        [Fact]
        public void Reports_level_and_change_per_well_and_a_reset_zeroes_the_level()
        {
            var evaluation = Create(0);
            var zero = new double[9];
            var u = new double[9];
            evaluation.Evaluate(Frame(zero, u));
            Assert.Equal(0, evaluation["E7"].Change);

            u[8] = 2;
            evaluation.Evaluate(Frame(zero, u));
            Assert.Equal(2, evaluation["E7"].Level, 6);
            Assert.Equal(0, evaluation["E7"].Change);
            u[8] = 4;
            evaluation.Evaluate(Frame(zero, u));
            Assert.Equal(1, evaluation["E7"].Change);
            Assert.Equal(0, evaluation["C5"].Change);
            u[8] = 1;
            evaluation.Evaluate(Frame(zero, u));
            Assert.Equal(0, evaluation["E7"].Change);
            u[8] = -0.5;
            evaluation.Evaluate(Frame(zero, u));
            Assert.Equal(-1, evaluation["E7"].Change);

            evaluation.Reset();
            for (int i = 0; i < 11; i++)
                evaluation.Evaluate(Frame(zero, u));
            Assert.Equal(0, evaluation["E7"].Level, 6);
        }

        [Fact]
        public void A_steady_rise_beyond_the_configured_step_threshold_is_a_change()
        {
            var evaluation = Create(0);
            var zero = new double[9];
            var u = new double[9];
            // Steps of 0.8 exceed PintifThreshold 0.2 and add up past the well threshold 3 at the fourth frame.
            var changes = Enumerable.Range(1, 4).Select(i => { u[8] = 0.8 * i; evaluation.Evaluate(Frame(zero, u)); return evaluation["E7"].Change; });
            Assert.Equal(new[] { 0, 0, 0, 1 }, changes.ToArray());
        }
    }
}
