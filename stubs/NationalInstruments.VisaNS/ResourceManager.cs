// Stand-in for NationalInstruments.VisaNS.ResourceManager (NI-VISA): lists the simulated instruments
// that are connected (see SimulatedInstruments).
using System.Linq;
using System.Text.RegularExpressions;

namespace NationalInstruments.VisaNS
{
    public class ResourceManager
    {
        private static readonly ResourceManager LocalManager = new ResourceManager();

        public static ResourceManager GetLocalManager()
        {
            return LocalManager;
        }

        /// <summary>VISA search expression: '?' is any one character, '*' repeats the one before.</summary>
        public string[] FindResources(string expression)
        {
            var pattern = "^" + Regex.Escape(expression).Replace(@"\?", ".").Replace(@"\*", "*") + "$";
            return SimulatedInstruments.ResourceNames.Where(n => Regex.IsMatch(n, pattern, RegexOptions.IgnoreCase)).ToArray();
        }
    }
}
