/*
 * Holds the instrument configurations the application knows about; the constructor starts the list
 * empty, so callers can add entries straight away.
 */
using System.Collections.Generic;

namespace QualaLix.Model
{
    /// <summary>
    /// Contains knowledge about instruments
    /// </summary>
    public class ApplicationConfig
    {
        private List<InstrumentConfig> knownInstrumentConfigs;

        public List<InstrumentConfig> KnownInstrumentConfigs
        {
            get { return knownInstrumentConfigs; }
            // Replaces the whole list; assigning null makes KnownInstrumentConfigs return null.
            set { knownInstrumentConfigs = value; }
        }

        public ApplicationConfig()
        {
            knownInstrumentConfigs = new List<InstrumentConfig>();
        }
    }
}
