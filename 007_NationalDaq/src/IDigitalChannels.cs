/*
 * Abstraction for writing and reading single digital lines by name.
 */
namespace NationalDaq
{
    public interface IDigitalChannels
    {
        void SetChannel(string channelName, bool value);
        bool GetChannel(string channelName);
    }
}
