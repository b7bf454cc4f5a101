/*
 * Each Add or AddIDN stamps an entry with the local time and pushes it into one of two
 * FixedSizeConcurrentQueue instances, each capped at MaxItems, so the oldest entries drop out
 * first. GetData and GetIDNData hand out the queues themselves for the reports to enumerate.
 */
using System;
using System.Collections.Generic;

namespace Utility
{
    /// <summary>
    /// The program's diagnostic log: bounded, thread-safe queues of timestamped entries, one for
    /// the identities of connected instruments and one for everything else. The issue and crash
    /// reports write each entry with ToString.
    /// </summary>
    public class DebugQueue
    {
        public enum DiagDebugType
        {
            Debug,
            DebugError
        }

        public enum DiagSource
        {
            Instrument,
            Plot
        }

        /// <summary>
        /// One log line.
        /// </summary>
        public class DebugItem
        {
            public DateTime Time { get; set; }
            public DiagDebugType Type { get; set; }
            public DiagSource Source { get; set; }
            public string Function { get; set; }
            public string Message { get; set; }

            public override string ToString()
            {
                // The date is day first, the time carries milliseconds, and the two enums print by
                // member name.
                return string.Format("{0:dd/MM/yyyy HH:mm:ss.fff} {1} {2} {3}: {4}", Time, Type, Source, Function, Message);
            }
        }

        /// <summary>
        /// With this cap, the 1001st entry added to a queue pushes out its oldest one.
        /// </summary>
        private const int MaxItems = 1000;

        private static readonly DebugQueue instance = new DebugQueue();

        private readonly FixedSizeConcurrentQueue<DebugItem> data = new FixedSizeConcurrentQueue<DebugItem> { Limit = MaxItems };
        private readonly FixedSizeConcurrentQueue<DebugItem> idnData = new FixedSizeConcurrentQueue<DebugItem> { Limit = MaxItems };

        /// <summary>
        /// A shared instance created with the class, so all callers write to the same two queues.
        /// </summary>
        public static DebugQueue Instance => instance;

        public void Add(DiagDebugType type, DiagSource source, string function, string message)
        {
            data.Enqueue(new DebugItem { Time = DateTime.Now, Type = type, Source = source, Function = function, Message = message });
        }

        public void AddIDN(DiagDebugType type, DiagSource source, string function, string message)
        {
            idnData.Enqueue(new DebugItem { Time = DateTime.Now, Type = type, Source = source, Function = function, Message = message });
        }

        public IEnumerable<DebugItem> GetIDNData()
        {
            // Returns the queue itself, not a copy; each enumeration sees the entries present when
            // it starts.
            return idnData;
        }

        public IEnumerable<DebugItem> GetData()
        {
            return data;
        }
    }
}
