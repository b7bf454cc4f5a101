namespace Microsoft.Shell
{
    using System.Collections.Generic;

    /// <summary>
    /// Interface for a single instance application
    /// </summary>
    public interface ISingleInstanceApp
    {
        /// <summary>
        /// Signal to the application that the user has tried to run it. This indicates that the
        /// running application should be brought to the foreground.
        /// </summary>
        /// <param name="args">Any arguments passed to the application on the command line</param>
        /// <returns>Whether the signal was received successfully</returns>
        bool SignalExternalCommandLineArgs(IList<string> args);
    }
}
