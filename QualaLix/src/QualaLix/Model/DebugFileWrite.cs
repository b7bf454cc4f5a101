using System;
using System.IO;

namespace QualaLix.Model
{
    public static class DebugFileWrite
    {
        /// <summary>
        /// Writes only when the Debug constant is set, appending one line per call; the writer is
        /// reopened each time, so no handle stays open between calls. The log folder is created
        /// when it is missing.
        /// </summary>
        public static void DebugWrite(String message)
        {
           if (SydaNiaInstControlConstants.Debug)
           {
               string logFile = @"C:\ProgramData\SydaNia\Test Bridge\Logs\DebugLog.xml";
               Directory.CreateDirectory(Path.GetDirectoryName(logFile));
               using (StreamWriter writer = new StreamWriter(logFile, true))
               {
                   writer.WriteLine(message);
               }
           }
        }
    }
}
