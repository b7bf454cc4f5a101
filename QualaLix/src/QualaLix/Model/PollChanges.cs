/*
 * Holds the change flags from one poll, an ESR flag plus one ChannelChanges per channel;
 * AnyChanges ORs them all together, and Reset clears them all for the next poll.
 */
using System;
using System.Collections.Generic;

namespace QualaLix.Model
{
    public class PollChanges
    {
        public PollChanges(int channelCount)
        {
            Channels = new List<ChannelChanges>();

            //Create a list of chanel change fields
            for (int i = 0; i < channelCount; i++)
                Channels.Add(new ChannelChanges((i + 1)));

            // Runs after the list is filled, so the channel flags start cleared as well as ESR.
            Reset();
        }

        public Boolean AnyChanges
        {
            get
            {
                Boolean retVal = false;
                retVal |= ESR;

                foreach (ChannelChanges Channel in Channels)
                {
                    retVal |= Channel.AnyChanges;
                }
                return retVal;
            }
        }

        public Boolean ESR { get; set; }

        public List<ChannelChanges> Channels { get; set; }

        public void Reset()
        {
            ESR = false;

            foreach (ChannelChanges Channel in Channels)
            {
                Channel.Reset();
            }
        }
    }
}
