// Stand-in for NationalInstruments.VisaNS.MessageBasedSession (NI-VISA): a session to a simulated
// instrument; Write sends one SCPI command, ReadString returns the oldest pending reply.
namespace NationalInstruments.VisaNS
{
    public class MessageBasedSession
    {
        private readonly SimulatedInstrument _instrument;

        public MessageBasedSession(string resourceName)
        {
            _instrument = SimulatedInstruments.Find(resourceName)
                ?? throw new VisaException("VI_ERROR_RSRC_NFOUND: " + resourceName);
        }

        public void Write(string data)
        {
            _instrument.Receive(data);
        }

        public string ReadString()
        {
            return _instrument.Reply() ?? throw new VisaException("VI_ERROR_TMO: Timeout expired before operation completed.");
        }
    }
}
