/*
 * Writes or reads one digital line per call by building a short-lived DAQmx task for the named
 * line and disposing it afterwards, so no task state persists between calls.
 */
using System;
using NationalInstruments.DAQmx;
using Task = NationalInstruments.DAQmx.Task;

namespace NationalDaq
{
    public class NiDigitalChannels : IDigitalChannels
    {
        public void SetChannel(string channelName, bool value)
        {
            // Null or empty names are rejected before any task is created.
            if (string.IsNullOrEmpty(channelName))
            {
                throw new ArgumentException("Invalid channel name!");
            }

            using (Task digitalOutTask = new Task())
            {
                digitalOutTask.DOChannels.CreateChannel(channelName, "", ChannelLineGrouping.OneChannelForEachLine);
                var digitalWriter = new DigitalSingleChannelWriter(digitalOutTask.Stream);
                // Passing true auto-starts the task, so the value is written before the task is
                // disposed.
                digitalWriter.WriteSingleSampleSingleLine(true, value);
            }
        }

        public bool GetChannel(string channelName)
        {
                if (string.IsNullOrEmpty(channelName))
                {
                    throw new ArgumentException("Invalid channel name!");
                }

                using (var digitalInTask = new Task())
                {
                    // Uses the same per-call task pattern as SetChannel, but with an input
                    // channel.
                    digitalInTask.DIChannels.CreateChannel(channelName, "", ChannelLineGrouping.OneChannelForEachLine);
                    var digitalReader = new DigitalSingleChannelReader(digitalInTask.Stream);
                    return digitalReader.ReadSingleSampleSingleLine();
                }

        }
    }
}
