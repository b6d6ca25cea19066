/*
 * Declares the launcher's process operations: finding processes by the image name of a path,
 * waiting on them, bringing their window forward, starting games from a launch config or any
 * executable, and opening links.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Amazon.Fuel.Common.Data;

namespace Amazon.Fuel.Common.Contracts
{
    /// <summary>
    /// Launches games and other processes, finds and focuses running ones, and opens links.
    /// </summary>
    public interface IProcessLauncher
    {
        bool TryKillSuspendedProcesses(string pathToFile);
        bool IsRunning(string pathToFile);
        bool IsRunning(string pathToFile, out Process outProcess);
        Task WaitOnASync(string pathToFile, int checkIntervalMs = 200);
        bool FocusOrQuitIfRunning(string processName);
        bool Focus(string pathToFile);
        /// <summary>
        /// The tests show that productArgsIgnoreAppCfg drops the config's Args and keeps only
        /// customArgs.
        /// </summary>
        LaunchResult LaunchGame(string sdkLocation, string rootFolder, LaunchConfig cfg, string gameSession,
            string[] customArgs = null, bool productArgsIgnoreAppCfg = false);
        LaunchResult LaunchProcessOrFocus(string description, string launchFolder, string pathToFile,
            string[] args,
            Dictionary<string, string> envVars = null, ELaunchUAC eLaunchUac = ELaunchUAC.runas,
            bool bringToForeground = true, bool hideWindow = false);
        Task<bool> TryWaitOnProcessMainWndAndFocusAsync(Process process, float maxWaitSec = 0f, int checkIntervalMs = 50);
        /// <summary>
        /// validateAgainstReturnCodes lists the accepted exit codes; with waitForExit, any other
        /// code gives ReturnCodeInvalid.
        /// </summary>
        LaunchResult LaunchProcess(string description, string launchFolder, string pathToFile, string[] args,
            bool waitForExit = false, int[] validateAgainstReturnCodes = null, Dictionary<string, string> envVars = null,
            ELaunchUAC eLaunchUac = ELaunchUAC.runas, bool bringToForeground = true, bool hideWindow = false);
        bool LaunchLink(string url);
    }
}
