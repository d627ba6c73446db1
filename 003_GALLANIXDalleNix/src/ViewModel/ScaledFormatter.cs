/*
 * Formats a value with an SI prefix by testing it against each power of ten in a table of
 * exponents from -15 to +9.
 */
using System;
using System.Collections.Generic;

namespace GALLANIX.DalleNix.ViewModel
{
    public class ScaledFormatter
    {
        private Dictionary<int, string> _exponents = new Dictionary<int, string>
        {
            {-15, "f"}, {-12, "p"}, {-9, "n"}, {-6, "µ"},
            {-3, "m"},
            {+0, ""},
            {+3, "k"}, {+6, "M"}, {+9, "G"}
        };

        public string Format(double value, string unit)
        {
            // Fallback: a value below every threshold, including zero and any negative number, is
            // printed with plain ToString and no unit.
            var s = value.ToString();
      
            // Each entry whose power of ten is at most the value overwrites s, so the last such
            // entry in enumeration order wins. With the entries enumerated in the order written,
            // 4700 ends on k and gives "4.700 k" followed by the unit.
            foreach (var kvp in _exponents)
            {
                double tmp = Math.Pow(10, kvp.Key);
                if (value >= tmp)
                    s = string.Format("{0:F3} {1}{2}", value / tmp, kvp.Value, unit);
            }

            return s;
        }
    }
}
