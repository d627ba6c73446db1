/*
 * Holds the evaluation settings: port, filter lengths, algorithm choice, thresholds, a channel
 * matrix given as text, and per-well calibration. Matrix turns its text into a numeric array, and
 * each WellConfiguration is matched to a well by its Name.
 */
using System;
using System.Collections.Generic;

namespace PelveVo
{
    public class Matrix
    {
        public int N { get; set; }
        public int M { get; set; }
        public string Data { get; set; }


        /// <summary>
        /// Rows are split on ';' and values on ',', then parsed with the invariant culture, so '.'
        /// is the decimal mark. Example: "1,0;0,2" with M=2 and N=2 gives [[1,0],[0,2]]. The array
        /// has M rows and N columns, so more rows or values throw, and missing entries stay 0.
        /// </summary>
        public double[,] GetMatrix()
        {
            double[,] data = new double[M, N];
            string[] lines = Data.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < lines.Length; i++)
            {
                string[] columns = lines[i].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                for (int j = 0; j < columns.Length; j++)
                {
                    data[i, j] = double.Parse(columns[j].Trim(), System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            return data;
        }
    }

    public class Configuration
    {
        public string ComPort { get; set; }
        public int FilterLengthU { get; set; }
        public int FilterLengthO { get; set; }
        public int AlgorithmNumber { get; set; }
        public double PipetteThreshold { get; set; }
        public Matrix Matrix { get; set; }
        public WellConfigurations Wells { get; set; }
        public int StartWaitTimeinMilliseconds { get; set; }
        public bool ResetOnStartup { get; set; }
        public double CSum { get; set; }
        public double PintifThreshold { get; set; }
        public double NintifThreshold { get; set; }
    }

    public class WellConfiguration
    {
        public string Name { get; set; }
        public double Offset { get; set; }
        public double Slope { get; set; }
        public double Threshold { get; set; }
    }

    public class WellConfigurations : List<WellConfiguration>
    {

    }
}
