/*
 * Holds application-wide limits and a debug switch read once from the command line.
 */
using System;

namespace QualaLix.Model
{
    public static class SydaNiaInstControlConstants
    {
        /// <summary>
        /// Null means the command line has not been read yet. The first Debug get fills it, and
        /// later gets reuse it.
        /// </summary>
        private static bool? debug = null;
        public const bool DEBUG_WRITE = false;

        public const int MAX_INST = 4;

        public const int MAX_CHANNELS = 4;

        public const int TIME_STEP = 250;
        public const string NOT_CONNECTED = "None";

        public static bool Debug
        {
            get
            {
                if (debug == null)
                {
                    debug = false;
                    var Args = Environment.GetCommandLineArgs();
                    if (Args.Length > 0)
                    {
                        foreach (string arg in Args)
                        {
                            // Matches /DEBUG in any letter case. Every argument is checked,
                            // including the program path that GetCommandLineArgs returns first.
                            if (arg.ToUpper() == "/DEBUG")
                            {
                                debug = true;
                            }
                        }
                    }
                }
                return (bool)debug;
            }
        }
    }
}
