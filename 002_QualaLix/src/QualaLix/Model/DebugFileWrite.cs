using System;
using System.IO;

namespace QualaLix.Model
{
    public static class DebugFileWrite
    {
        /// <summary>
        /// Writes only when the Debug constant is set, appending one line per call; the writer is
        /// reopened each time, so no handle stays open between calls.
        /// </summary>
        public static void DebugWrite(String message)
        {
           if (SydaNiaInstControlConstants.Debug)
           {
               using (StreamWriter writer = new StreamWriter(@"C:\ProgramData\SydaNia\Test Bridge\Logs\DebugLog.xml", true))
               {
                   writer.WriteLine(message);
               }
           }
        }
    }
}
