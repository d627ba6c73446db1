// Stand-in for the instruments behind NI-VISA: SCPI instruments that keep every value set through a
// command and answer a query from the value last set under the same header. A test plays the bench:
// it connects an instrument under a resource name and puts the quantities the instrument measures.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace NationalInstruments.VisaNS
{
    public static class SimulatedInstruments
    {
        private static readonly Dictionary<string, SimulatedInstrument> Instruments = new Dictionary<string, SimulatedInstrument>();

        public static SimulatedInstrument Connect(string resourceName)
        {
            lock (Instruments)
            {
                return Instruments[resourceName] = new SimulatedInstrument();
            }
        }

        public static void Disconnect(string resourceName)
        {
            lock (Instruments)
            {
                Instruments.Remove(resourceName);
            }
        }

        internal static string[] ResourceNames
        {
            get { lock (Instruments) return Instruments.Keys.ToArray(); }
        }

        internal static SimulatedInstrument Find(string resourceName)
        {
            lock (Instruments)
            {
                Instruments.TryGetValue(resourceName, out var instrument);
                return instrument;
            }
        }
    }

    public class SimulatedInstrument
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        private readonly Queue<string> _replies = new Queue<string>();
        private readonly List<string> _received = new List<string>();

        /// <summary>Every command received so far, in order.</summary>
        public List<string> Received
        {
            get { lock (_values) return new List<string>(_received); }
        }

        /// <summary>The value held under a command's header (and its non-numeric arguments), null if none.</summary>
        public string this[string command]
        {
            get { lock (_values) { _values.TryGetValue(Key(command, true, out _), out var v); return v; } }
            set { lock (_values) _values[Key(command, true, out _)] = value; }
        }

        internal void Receive(string command)
        {
            lock (_values)
            {
                _received.Add(command);
                var key = Key(command, command.Contains("?"), out var value);
                if (command.Contains("?"))
                {
                    // An unknown query gets no reply, like a real instrument (the read times out).
                    if (_values.TryGetValue(key, out var reply))
                        _replies.Enqueue(reply + "\n");
                }
                else if (value != null)
                {
                    _values[key] = value;
                }
            }
        }

        internal string Reply()
        {
            lock (_values) return _replies.Count > 0 ? _replies.Dequeue() : null;
        }

        /// <summary>
        /// Header nodes in SCPI short form ("OUTPut:STATe" and "OUTP:STAT" are one key), then the
        /// non-numeric arguments that name what is set ("CH1"); a set command's last argument is its
        /// value.
        /// </summary>
        private string Key(string command, bool query, out string value)
        {
            var text = command.Trim();
            var space = text.IndexOf(' ');
            var header = space < 0 ? text : text.Substring(0, space);
            var args = space < 0 ? new List<string>() : text.Substring(space + 1).Split(',').Select(a => a.Trim()).ToList();
            value = null;
            if (!query && args.Count > 0)
            {
                value = args.Last();
                args.RemoveAt(args.Count - 1);
            }
            var nodes = header.TrimStart(':').TrimEnd('?').ToUpperInvariant().Split(':').Select(ShortForm);
            var key = string.Join(":", nodes);
            foreach (var arg in args.Where(a => a.Length > 0 && !double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out _)))
                key += " " + arg.ToUpperInvariant();
            return key;
        }

        private static string ShortForm(string node)
        {
            var letters = new string(node.TakeWhile(char.IsLetter).ToArray());
            var suffix = node.Substring(letters.Length);
            if (letters.Length >= 4)
                letters = "AEIOU".IndexOf(letters[3]) >= 0 ? letters.Substring(0, 3) : letters.Substring(0, 4);
            return letters + suffix;
        }
    }
}
