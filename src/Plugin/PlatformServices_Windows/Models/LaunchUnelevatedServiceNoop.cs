using System.Collections.Generic;
using Amazon.Fuel.Common.Contracts;

namespace Amazon.Fuel.Plugin.PlatformServices_Windows.Models
{
    public class LaunchUnelevatedServiceNoop : IDeelevatedLaunchService
    {
        public LaunchResult LaunchUnelevated(string launchFolder, string pathToFile, bool waitForExit,
                                              Dictionary<string, string> envVars, string argsStr)
        {
            // Nothing runs, so waitForExit, envVars and argsStr have no effect.
            return new LaunchResult { Status = LaunchResult.EStatus.Success };
        }
    }
}
