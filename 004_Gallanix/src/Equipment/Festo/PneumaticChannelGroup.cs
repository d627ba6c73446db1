/*
 * Keeps a list of named pneumatic channels and drives their digital output lines so that this
 * class sets at most one of them true at a time. The constructor drives every configured line
 * false. SelectChannel then switches all configured lines off before switching on the line of the
 * chosen channel.
 */
using NationalDaq;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication.ExtendedProtection;

namespace Gallanix.Equipment.Festo
{
    public class PneumaticChannel
    {
        public string Name { get; set; }
        public string DigitalChannel { get; set; }
        public double PressureToForceFactor { get; set; }
    }

    public class PneumaticChannelGroup
    {
        private readonly List<PneumaticChannel> _channels;
        private readonly IDigitalChannels _digitalChannels;

        public PneumaticChannelGroup(IDigitalChannels digitalChannels, List<PneumaticChannel> channels)
        {
            _digitalChannels = digitalChannels;

            this._channels = channels;

            foreach (var channel in channels)
            {
                // Channels with a null or empty DigitalChannel have no output line and are skipped
                // here and in SelectChannel.
                if (!string.IsNullOrEmpty(channel.DigitalChannel))
                {
                    _digitalChannels.SetChannel(channel.DigitalChannel, false);
                }
            }
        }

        public IEnumerable<PneumaticChannel> Channels => _channels;
        public IEnumerable<string> ChannelNames => _channels.Select(c => c.Name);

        public PneumaticChannel SelectedChannel { get; private set; }

        public void SelectChannel(string channel)
        {
            // If several channels share a name, the first one in the list wins.
            var newChoice = _channels.FirstOrDefault(c => c.Name == channel);

            // An unknown name leaves the selection and all outputs unchanged.
            if (newChoice == null)
            {
                return;
            }

            // Selecting the current channel again returns early, so its line is not briefly
            // switched off and back on.
            if (SelectedChannel != null && channel == SelectedChannel.Name)
            {
                return;
            }

            // Every line goes false before the new one goes true, so two channels this class
            // drives are never on together.
            foreach (var pneumaticChannel in _channels)
            {
                if (!string.IsNullOrEmpty(pneumaticChannel.DigitalChannel))
                {
                    _digitalChannels.SetChannel(pneumaticChannel.DigitalChannel, false);
                }
            }

            SelectedChannel = newChoice;
            if (!string.IsNullOrEmpty(newChoice.DigitalChannel))
            {
                _digitalChannels.SetChannel(newChoice.DigitalChannel, true);
            }
        }
    }
}
