// Stand-in for NationalInstruments.VisaNS.VisaException (NI-VISA).
using System;

namespace NationalInstruments.VisaNS
{
    /// <summary>
    /// Holds only a message here; the VisaNS class also carries an ErrorCode.
    /// </summary>
    public class VisaException : Exception
    {
        public VisaException(string message) : base(message)
        {
        }
    }
}
