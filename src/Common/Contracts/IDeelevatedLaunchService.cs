using System.Collections.Generic;

namespace Amazon.Fuel.Common.Contracts
{
    /// <summary>
    /// Launches a command in a de-elevated context.  A no-op implementation is available.
    /// </summary>
    public interface IDeelevatedLaunchService
    {
        /// <summary>
        /// Execute a provided command in a de-elevated context (i.e. not a Windows administrator).
        /// </summary>
        LaunchResult LaunchUnelevated(string launchFolder, string pathToFile, bool waitForExit, Dictionary<string, string> envVars, string argsStr);
    }
}
