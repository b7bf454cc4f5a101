using System;

namespace QualaLix.ViewModel
{
    /// <summary>
    /// One row of the main window's event log: a message an instrument put in its ESR log
    /// (trips, mode changes, command errors), with the time it was picked up.
    /// </summary>
    public class EventLogEntry
    {
        public DateTime Time { get; set; }

        public string Instrument { get; set; }

        public string Message { get; set; }
    }
}
