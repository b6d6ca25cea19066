/*
 * Starts, finds, focuses and ends Windows processes for games and helper tools, matching processes
 * everywhere by executable file name without extension. A game launch runs from LaunchGame, which
 * builds environment variables and an argument list from a LaunchConfig, through
 * LaunchProcessOrFocus, which focuses an already running copy or calls LaunchProcess.
 * LaunchProcess checks the file exists, joins the arguments into one command line, and either
 * starts the process as the current user or hands it to the de-elevation service when the launcher
 * runs elevated and runas mode is asked for. Each stage returns or refines a LaunchResult whose
 * Status later stages may overwrite, for example with ArchitectureMismatch, ReturnCodeInvalid or
 * ExceptionLinking.
 */
using Amazon.Fuel.Common.Contracts;
using Amazon.Fuel.Common.Data;
using Amazon.Fuel.Common.Resources;
using Amazon.Fuel.Common.Utilities;
using Amazon.Fuel.Logging;
using Microsoft.Win32;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Timers;

namespace Amazon.Fuel.Plugin.PlatformServices_Windows.Models
{
    /// <summary>
    /// Holds no per-launch state, only the three injected services; every running or focus check
    /// re-reads the system process list.
    /// </summary>
    public class WindowsProcessLauncher : IProcessLauncher
    {
        // Reserved environment variables for launched commands

        private readonly IDeelevatedLaunchService _deelevatedLaunchService;
        /// <summary>
        /// Receives a counter for each game launch that ends in a non-success status and for each
        /// de-elevation failure.
        /// </summary>
        private readonly IMetricsPlugin _metrics;
        /// <summary>
        /// IsDevMode adds the dev-mode environment variables to game launches and makes
        /// LaunchAsSameUser log its start info, including environment variables.
        /// </summary>
        private readonly IOSDriver _osDriver;

        // These are deprecated
        private const string ENV_FUEL_DIR = "FUEL_DIR";
        /// <summary>
        /// Set next to the newer names below with the same values, so a game reading either name
        /// sees the same session and folder.
        /// </summary>
        private const string ENV_GAME_SESSION = "GAME_SESSION";
        private const string ENV_FUEL_DEV_MODE = "FUEL_DEV_MODE";

        // use these for new env values
        private const string ENV_LAUNCHER_SDK_DIR = "AMAZON_GAMES_SDK_DLL_PATH";
        /// <summary>
        /// Unlike the deprecated folder variable, the SDK variable gets the SDK folder joined with
        /// the prefix below, not the bare folder.
        /// </summary>
        private const string ENV_LAUNCHER_GAME_SESSION = "AMAZON_GAMES_GAME_SESSION";
        private const string ENV_LAUNCHER_DEV_MODE = "AMAZON_GAMES_DEV_MODE";

        /// <summary>
        /// Joined onto sdkLocation as the last path segment of the SDK value passed to the game.
        /// </summary>
        private const string ENV_LAUNCHER_SDK_DLL_PREFIX = "AmazonGamesSDK";

        /// <summary>
        /// The return value is ignored everywhere in this class.
        /// </summary>
        [DllImport("User32.dll")]
        public static extern int SetForegroundWindow(IntPtr hwnd);

        /// <summary>
        ///     This SendMessage is specific to launcher.
        ///     Careful using it since there is also one in the windows-platform-service
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern IntPtr SendMessage(
            IntPtr hWnd,
            uint Msg,
            IntPtr wParam,
            IntPtr lParam);


        /// <summary>
        /// No argument is checked for null, so a missing service fails only when first used.
        /// </summary>
        public WindowsProcessLauncher(IDeelevatedLaunchService deelevatedLaunchService, IMetricsPlugin metrics, IOSDriver osDriver)
        {
            _deelevatedLaunchService = deelevatedLaunchService;
            _metrics = metrics;
            _osDriver = osDriver;
        }

        /// <summary>
        /// Returns true only when the UAC registry value EnableLUA is a non-zero int and the
        /// process token reports elevation. Every failure on the way returns false, which makes
        /// LaunchProcess start the child as the same user instead of de-elevating.
        /// </summary>
        private bool isElevated()
        {
            Log.Information("WindowsProcessLauncher.isElevated()");
            // Check UAC Registry first
            RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System");
            // A missing policy key is treated as UAC off, so the process counts as not elevated.
            if (k == null)
            {
                Log.Information("[WPL]UAC Registry Key (System) Doeesn't Exist, assuming not elevated: " + Win32PInvoke.LastError());
                return false;
            }

            // The value is read before the key is closed, so none of the early returns below
            // leaves the key open.
            var value = k.GetValue("EnableLUA");
            k.Close();
            if (value == null)
            {
                Log.Information("[WPL]UAC Registry value Doeesn't Exist, assuming not elevated: " + Win32PInvoke.LastError());
                return false;
            }

            // Only an int value is accepted; a registry DWORD comes back as int, and any other
            // type is treated as UAC off.
            if (!(value is int))
            {
                Log.Information("[WPL]UAC Registry value is not an int, assuming not elevated: " + Win32PInvoke.LastError());
                return false;
            }

            if (((int)value) == 0)
            {
                Log.Information("[WPL]UAC Registry Key == 0, assuming not elevated: " + Win32PInvoke.LastError());
                return false;
            }

            // Reg value is enabled, check for elevation

            IntPtr tok = IntPtr.Zero;
            IntPtr hproc = Win32PInvoke.GetCurrentProcess();
            if (hproc == IntPtr.Zero)
            {
                Log.Information("[WPL]Error getting current process, assuming not elevated: " + Win32PInvoke.LastError());
                return false;
            }

            // The token is opened with query rights only and is closed by the outer finally,
            // whatever path returns.
            if (!Win32PInvoke.OpenProcessToken(hproc, Win32PInvoke.TOKEN_QUERY, out tok))
            {
                Log.Information("[WPL]Error opening process information for current process, assuming not admin: " + Win32PInvoke.LastError());
                return false;
            }

            try
            {
                // The struct is zeroed so the buffer holds defined content before the call fills
                // it.
                Win32PInvoke.TOKEN_ELEVATION info;
                info.TokenIsElevated = 0;
                int size = Marshal.SizeOf(info);
                // The unmanaged buffer is freed in the inner finally even on the early returns
                // inside it.
                IntPtr infoPtr = Marshal.AllocHGlobal(size);
                try
                {
                    uint retLen = 0;
                    Marshal.StructureToPtr(info, infoPtr, true);
                    if (!Win32PInvoke.GetTokenInformation(tok, Win32PInvoke.TOKEN_INFORMATION_CLASS.TokenElevation, infoPtr, (uint)size, out retLen))
                    {
                        Log.Information("[WPL]Unable to get Token Information, assuming not admin: " + Win32PInvoke.LastError());
                        return false;
                    }

                    // The returned length must equal the struct size exactly; any other length
                    // counts as not elevated.
                    if (size != retLen)
                    {
                        Log.Information("[WPL]Size mismatch on return, assuming not admin: " + Win32PInvoke.LastError());
                        return false;
                    }

                    info = (Win32PInvoke.TOKEN_ELEVATION)Marshal.PtrToStructure(infoPtr,
                        typeof(Win32PInvoke.TOKEN_ELEVATION));
                }
                finally
                {
                    Marshal.FreeHGlobal(infoPtr);
                }

                // Any non-zero flag means elevated.
                return info.TokenIsElevated != 0;
            }
            finally
            {
                Win32PInvoke.CloseHandle(tok);
            }
        }



        /// <summary>
        /// Strips directory and extension, e.g. a path ending in foo.exe looks for processes named
        /// foo, wherever they were started from.
        /// </summary>
        private Process[] getProcessesByName(string pathToFile)
        {
            return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(pathToFile));
        }

        /// <summary>
        /// Returns true if at least one matching process was killed, false when none match or none
        /// is fully suspended.
        /// </summary>
        public bool TryKillSuspendedProcesses(string pathToFile)
        {
            Process[] procs = getProcessesByName(pathToFile);
            if (procs == null)
            {
                return false;
            }

            bool wasKilled = false;
            for (int i = 0; i < procs.Length; i++)
            {
                // Check threads for suspended
                bool canKill = true;
                foreach (ProcessThread pt in procs[i].Threads)
                {
                    // A process is killed only if every one of its threads is suspended (waiting with
                    // the Suspended reason). One thread that is not keeps the whole process alive.
                    if (pt.ThreadState != ThreadState.Wait || pt.WaitReason != ThreadWaitReason.Suspended)
                    {
                        canKill = false;
                    }
                }

                // A process whose thread list is empty keeps canKill true and is killed as well.
                if (canKill)
                {
                    procs[i].Kill();
                    wasKilled = true;
                }
            }

            return wasKilled;
        }

        /// <summary>
        /// True when any process with the same base name exists, the calling process included if
        /// its name matches.
        /// </summary>
        public bool IsRunning(string pathToFile)
        {
            return getProcessesByName(pathToFile).Length > 0;
        }

        /// <summary>
        /// Returns the first match; Dispose on the others only releases their Process objects and
        /// does not end those processes.
        /// </summary>
        public bool IsRunning(string pathToFile, out Process outProcess)
        {
            Process[] processes = getProcessesByName(pathToFile);

            if (processes.Length == 0)
            {
                outProcess = null;
                return false;
            }

            // This can happen (e.g. esrb.exe) where two copies would be launched without this check
            outProcess = processes.First();

            // Do a force cleanup on the other processes.
            processes.Skip(1).ToList().ForEach((p) => { p.Dispose(); });

            return true;
        }

        /// <summary>
        /// Polls every checkIntervalMs, 200 by default, with no time limit, so the task completes
        /// only once no process with that name remains.
        /// </summary>
        public async Task WaitOnASync(string pathToFile, int checkIntervalMs = 200)
        {
            while (IsRunning(pathToFile))
            {
                await Task.Delay(checkIntervalMs);
            }
        }

        /// <summary>
        /// Compared against Win32Exception.NativeErrorCode in LaunchProcess.
        /// </summary>
        private static class Win32ErrCodes
        {
            public const int ERROR_EXE_MACHINE_TYPE_MISMATCH = 216;
        }

        /// <summary>
        /// Takes a bare process name without extension. Both the null and the empty case return a
        /// new empty array, so callers can test Length alone.
        /// </summary>
        private Process[] findOtherProcessesByName(string name)
        {
            // We don't need to keep launching copies of ourselves, focus on existing copy.
            Process[] sameNameProcesses = Process.GetProcessesByName(name);
            if (sameNameProcesses == null)
            {
                Log.Information("[WPL] GetProcessesByName Result was Null");
                return new Process[0];
            }
            else if (sameNameProcesses.Length == 0)
            {
                Log.Information("[WPL] GetProcessByName returned no results for " + name);
                return new Process[0];
            }
            else
            {
                Log.Information($"[WPL] Found {sameNameProcesses.Length} matching processes for {name}");
            }

            // Filtering on the current process id keeps the launcher from focusing itself when it
            // searches for its own name.
            int selfProcessId = Process.GetCurrentProcess().Id;
            return sameNameProcesses.Where(p => p.Id != selfProcessId).ToArray();
        }

        /// <summary>
        /// Returns true only when another same-named process had a main window and was focused. The
        /// method itself ends no process; acting on true is left to the caller.
        /// </summary>
        public bool FocusOrQuitIfRunning(string processName)
        {
            Process[] list = findOtherProcessesByName(processName);
            if (list.Length == 0)
            {
                Log.Information("[WPL] FocusOrQuitIfRunning: No other processes for name " + processName);
                return false;
            }

            return Focus(list);
        }

        /// <summary>
        /// Stops at the first process that has a main window and returns true; windowless processes
        /// are skipped, and false means none had one.
        /// </summary>
        private bool Focus(Process[] list)
        {
            foreach (var proc in list)
            {
                IntPtr h = IntPtr.Zero;
                try
                {
                    // Reading MainWindowHandle can throw, for example once the process has exited;
                    // that case is treated as having no window.
                    h = proc.MainWindowHandle;
                }
                catch (Exception)
                {
                    // Swallow
                }

                if (h == IntPtr.Zero)
                {
                    Log.Information($"[WPL] Process {proc.Id} has no main window handle");
                    continue;
                }

                Log.Information($"[WPL] Focusing Process {proc?.Id}: {proc?.ProcessName}");

                try
                {
                    // https://stackoverflow.com/questions/2034854/forcing-windows-to-bring-a-window-to-the-front
                    // WM_SYSCOMMAND 0x0112, SC_RESTORE 0xF120
                    SendMessage(h, 0x0112, new IntPtr(0xF120), IntPtr.Zero);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Unable to send restore window message");
                }

                try
                {
                    //https://docs.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-setforegroundwindow
                    SetForegroundWindow(h);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Unable to set foreground window");
                }

                // Returns true even if both calls threw, since their errors are only logged.
                return true;
            }

            return false;
        }



        /// <summary>
        /// Looks only at other processes, so the calling process is never focused, even when the
        /// path names its own executable.
        /// </summary>
        public bool Focus(string pathToFile)
        {
            Log.Information("WindowsProcessLauncher.Focus(" + pathToFile + ")");
            var name = Path.GetFileNameWithoutExtension(pathToFile);
            Process[] list = findOtherProcessesByName(name);
            return Focus(list);
        }

        /// <summary>
        /// Returns null when the config has no Main entry; otherwise returns the LaunchResult from
        /// LaunchProcessOrFocus, possibly with a changed status.
        /// </summary>
        public LaunchResult LaunchGame(string sdkLocation, string rootFolder, LaunchConfig cfg, string gameSession,
            string[] customArgs = null, bool productArgsIgnoreAppCfg = false)
        {
            Log.Information($"WindowsProcessLauncher.LaunchGame({sdkLocation}, {rootFolder}, {cfg?.ToJson()}, {customArgs})");
            if (cfg.Main == null)
            {
                return null;
            }

            // Command is taken as relative to rootFolder; a working subfolder override below
            // changes only the working directory, not this path.
            string fullPathToExe = Path.Combine(rootFolder, cfg.Main.Command);
            
            string sdkDllWithPath = Path.Combine(sdkLocation, ENV_LAUNCHER_SDK_DLL_PREFIX);
            
            // For example sdkLocation D:\sdk gives the deprecated variable D:\sdk and the newer
            // one D:\sdk joined with the prefix constant.
            Dictionary<string, string> envVars = new Dictionary<string, string>()
            {
                {ENV_FUEL_DIR, sdkLocation},
                {ENV_LAUNCHER_SDK_DIR, sdkDllWithPath}
            }; 
            
            string launchFolder = rootFolder;
            // The dev-mode variables exist only when dev mode is on, and their value is the text
            // of a true bool.
            if (_osDriver.IsDevMode)
            {
                envVars.Add(ENV_FUEL_DEV_MODE, _osDriver.IsDevMode.ToString());
                envVars.Add(ENV_LAUNCHER_DEV_MODE, _osDriver.IsDevMode.ToString());
            }
            // Add throws on a duplicate key; every key here is a different constant, so each is
            // added once.
            envVars.Add(ENV_GAME_SESSION, gameSession);
            envVars.Add(ENV_LAUNCHER_GAME_SESSION, gameSession);

            // Config arguments come first unless productArgsIgnoreAppCfg is set, then custom ones
            // are appended. With config args -a -b and custom -c the array grows to 2, then 3, and
            // -c is copied at index 2; with the flag set only -c remains.
            string[] resizedArray = new string[0];
            if (!productArgsIgnoreAppCfg)
            {
                Array.Resize(ref resizedArray, cfg.Main.Args.Length);
                cfg.Main.Args.CopyTo(resizedArray, 0);
            }

            if (customArgs?.Length > 0)
            {
                Array.Resize(ref resizedArray, resizedArray.Length + customArgs.Length);
                customArgs.CopyTo(resizedArray, resizedArray.Length - customArgs.Length);
            }

            // The override is appended to rootFolder, e.g. rootFolder G:\game with override bin
            // gives G:\game\bin as working directory.
            if (!string.IsNullOrEmpty(cfg.Main.WorkingSubdirOverride))
            {
                FuelLog.Info("Overriding working path for launch", new { path = cfg.Main.WorkingSubdirOverride});
                launchFolder = Path.Combine(launchFolder, cfg.Main.WorkingSubdirOverride);
            }

            // runas lets LaunchProcess de-elevate when the launcher runs elevated.
            LaunchResult launchResult = LaunchProcessOrFocus("LaunchGame", launchFolder,
                fullPathToExe, resizedArray, envVars, eLaunchUac: ELaunchUAC.runas, bringToForeground: true, hideWindow: false);
            // Counts every non-success status, AlreadyRunning included.
            if (launchResult.Status != LaunchResult.EStatus.Success)
            {
                _metrics.AddCounter(MetricStrings.SOURCE_LaunchResultDetail, launchResult.Status.ToString());
            }

            string postRunLink = cfg.Main.PostRunLink;

            // We do this now so we won't lose it if launchResult is overwritten
            if (launchResult.Status == LaunchResult.EStatus.Exception)
            {
                Log.Error(launchResult.Exception,
                    "[" + cfg.Main.Command + "] Exception thrown when attempting to launch the game");
                return launchResult;
            }

            // An already running game also returns here, so the post-run link is hooked only to a
            // fresh launch.
            if (launchResult.Status != LaunchResult.EStatus.Success)
            {
                Log.Error(
                    $"[{cfg.Main.Command}] Couldn't Launch, Status: {launchResult.Status}");
                return launchResult;
            }

            try
            {
                if (!string.IsNullOrEmpty(postRunLink))
                {
                    // Exited fires only when EnableRaisingEvents is on, which LaunchAsSameUser
                    // sets. The link is checked when the game exits and opened only if it is an
                    // absolute http or https address.
                    launchResult.Process.Exited += (sender, e) =>
                    {
                        if (Uri.TryCreate(postRunLink, UriKind.Absolute, out var uriResult)
                            && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps))
                            LaunchLink(postRunLink);
                    };
                }
            }
            catch (Exception e)
            {
                // The process still started; only the status is changed, and the result is
                // returned with its Process.
                launchResult.Status = LaunchResult.EStatus.ExceptionLinking;
                Log.Error("[" + cfg.Main.Command + "] " + e.Message);
            }

            return launchResult;
        }




        // Uses relative launchFolder and launchFile
        public LaunchResult LaunchProcessOrFocus(string description, string launchFolder, string pathToFile,
            string[] args,
            Dictionary<string, string> envVars = null, ELaunchUAC eLaunchUac = ELaunchUAC.runas,
            bool bringToForeground = true, bool hideWindow = false)
        {
            Log.Information(
                $"WindowsProcessLauncher.LaunchProcessOrFocus({description}, {launchFolder}, {pathToFile}, eLaunchUac:{eLaunchUac}, bringToForeground:{bringToForeground})");

            // If it's already running, just focus that
            LaunchResult result;
            // If running, the result is AlreadyRunning with the first match. Focus by path first
            // targets same-named processes other than this one, and when bringToForeground is set
            // the returned process is focused again.
            if (IsRunning(pathToFile, out Process runningProcess))
            {
                Focus(pathToFile);
                result = new LaunchResult()
                {
                    Status = LaunchResult.EStatus.AlreadyRunning,
                    Process = runningProcess
                };

                if (bringToForeground)
                {
                    Focus(new[] { result.Process });
                }
            }
            else
            {
                // bringToForeground is passed as true here whatever the caller gave, and
                // waitForExit as false.
                result = LaunchProcess(description, launchFolder, pathToFile, args,
                    waitForExit: false, validateAgainstReturnCodes: null, envVars: envVars, eLaunchUac: eLaunchUac,
                    bringToForeground: true, hideWindow: hideWindow);
            }


            return result;
        }

        /// <summary>
        /// maxWaitSec of zero or less means no time limit; the loop ends when a main window
        /// appears, the process exits, or time runs out. With 5 seconds and 50 ms it checks about
        /// 100 times.
        /// </summary>
        public async Task<bool> TryWaitOnProcessMainWndAndFocusAsync(Process process, float maxWaitSec = 0f, int checkIntervalMs = 50)
        {
            Stopwatch s = new Stopwatch();
            s.Start();
            while ((maxWaitSec <= 0f || s.Elapsed.TotalSeconds < maxWaitSec) && !process.HasExited)
            {
                if (process.MainWindowHandle != IntPtr.Zero)
                {
                    SetForegroundWindow(process.MainWindowHandle);
                    return true;
                }
                await Task.Delay(checkIntervalMs);
            }
            return false;
        }

        public LaunchResult LaunchProcess(string description, string launchFolder, string pathToFile, string[] args,
            bool waitForExit = false, int[] validateAgainstReturnCodes = null, Dictionary<string, string> envVars = null,
            ELaunchUAC eLaunchUac = ELaunchUAC.runas, bool bringToForeground = true, bool hideWindow = false)
        {
            Log.Information(
                $"WindowsProcessLauncher.LaunchProcess({description}, {launchFolder}, {pathToFile}, SKIP, {waitForExit}, {validateAgainstReturnCodes}, SKIP, {eLaunchUac}, {hideWindow})");

            // A null argument list becomes empty so the command-line join gets an array.
            if (args==null)
            {
                args = new string[]{};
            }
            
            // File.Exists resolves a relative path against the current directory, not against
            // launchFolder.
            if (!File.Exists(pathToFile))
            {
                LaunchResult fileDoesNotExist = new LaunchResult();
                fileDoesNotExist.Status = LaunchResult.EStatus.FileNotFound;
                Log.Error($"[{description}] {pathToFile} not found");
                return fileDoesNotExist;
            }

            string commandLine = CLIUtilities.ArgsToCmdline(args);

            LaunchResult launchResult;

            // Three cases: not elevated starts as the same user; elevated with runas goes through
            // the de-elevation service; elevated with any other mode starts as the same user and
            // so inherits elevation.
            if (!isElevated())
            {
                launchResult = LaunchAsSameUser(launchFolder, pathToFile, waitForExit, envVars, commandLine, hideWindow);
            }
            else if (eLaunchUac == ELaunchUAC.runas)
            {

                Log.Information("Launching de-elevated");
                if (hideWindow)
                {
                    // The de-elevation service takes no window style, so hideWindow has no effect
                    // on this path.
                    Log.Warning("Launch hidden not supported in this mode");
                }
                launchResult = _deelevatedLaunchService.LaunchUnelevated(launchFolder, pathToFile,
                    waitForExit, envVars, commandLine);

                if (launchResult.Status != LaunchResult.EStatus.Success)
                {
                    
                    Log.Warning("De-elevated launch failure, LastError: " + Win32PInvoke.LastError());
                }
                if (launchResult.DelevationFailure)
                {
                    _metrics.AddCounter(MetricStrings.SOURCE_LaunchGame, MetricStrings.METRIC_LaunchDeelevationFailure);
                }
            }
            else
            {
                launchResult = LaunchAsSameUser(launchFolder, pathToFile, waitForExit, envVars, commandLine, hideWindow);
            }

            // Reading HasExited or Id can throw for a failed or exited process, so both are read
            // in a try and default to false and -1.
            if (launchResult.Status != LaunchResult.EStatus.Success)
            {
                bool hasExited = false;
                int processId = -1;
                try
                {
                    hasExited = launchResult.Process?.HasExited == true;
                    processId = launchResult.Process?.Id ?? -1;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Couldn't get process exited/id");
                }
                Log.Error($"LaunchProcess result failure: status:{launchResult.Status}, delevationFailure:{launchResult.DelevationFailure}, exitCode:{launchResult.ExitCode}, processExited:{hasExited}, processId:{processId}");
            }

            if (launchResult.Exception != null)
            {
                Log.Error(launchResult.Exception, "LaunchProcess exception detail");

                // This overrides whatever status was set before, including Exception, UacDenial or
                // RequireElevation.
                if (launchResult.Exception is System.ComponentModel.Win32Exception win32Ex &&
                    win32Ex.NativeErrorCode == Win32ErrCodes.ERROR_EXE_MACHINE_TYPE_MISMATCH)
                {
                    Log.Warning($"Architecture mismatch detected, 64bit:'{Environment.Is64BitOperatingSystem}', err:'{win32Ex.NativeErrorCode}', msg:'{win32Ex.Message}'");
                    launchResult.Status = LaunchResult.EStatus.ArchitectureMismatch;
                }
            }

            // Return codes are checked only for a successful launch that waited for exit, with a
            // non-empty list; e.g. codes 0 and 3010 with exit code 1 give ReturnCodeInvalid.
            if ((launchResult.Status == LaunchResult.EStatus.Success) & waitForExit &&
                validateAgainstReturnCodes != null &&
                validateAgainstReturnCodes.Length > 0)
            {
                if (!validateAgainstReturnCodes.Contains(launchResult.ExitCode))
                {
                    // Builds the log text, e.g. codes 0 and 1 give "0 " + "1 " + " ".
                    string validCodesS = validateAgainstReturnCodes.Select(r => r + " ")
                        .Aggregate((a, b) => a + b + " ");
                    Log.Information(
                        $"Return code failed check: {launchResult.ExitCode}, expecting one of {validCodesS}");
                    launchResult.Status = LaunchResult.EStatus.ReturnCodeInvalid;
                }
            }

            // Focus runs for any result holding a Process, failed ones included; a process waited
            // on has already exited and has no window to focus.
            if (bringToForeground && launchResult?.Process != null)
            {
                Log.Information("Focusing process");
                Focus(new[] { launchResult.Process });
            }

            return launchResult;
        }

        private LaunchResult LaunchAsSameUser(string launchFolder, string pathToFile,
            bool waitForExit, Dictionary<string, string> envVars, string argsStr, bool hideWindow = false)
        {
            Log.Information($"WindowsProcessLauncher.LaunchAsSameUser({launchFolder}, {pathToFile}, {waitForExit}, SKIP, SKIP, {hideWindow})");
            LaunchResult result = new LaunchResult();

            // argsStr is the already joined command line from LaunchProcess.
            ProcessStartInfo psi = new ProcessStartInfo(pathToFile, argsStr);
            if (hideWindow)
            {
                psi.WindowStyle = ProcessWindowStyle.Hidden;
            }
            if (launchFolder != null)
            {
                psi.WorkingDirectory = launchFolder;
            }

            if (envVars != null)
            {
                // Setting EnvironmentVariables needs UseShellExecute off, so it is switched off
                // only when variables are supplied.
                psi.UseShellExecute = false;
                foreach (KeyValuePair<string, string> entry in envVars)
                {
                    psi.EnvironmentVariables[entry.Key] = entry.Value;
                }
            }

            try
            {
                if (_osDriver.IsDevMode)
                    FuelLog.Info("Run process", new { psi.FileName, psi.Arguments, psi.UseShellExecute, EnvironmentVariables = !psi.UseShellExecute ? psi.EnvironmentVariables : null });
                result.Process = Process.Start(psi);
                // Needed so the Exited handler that LaunchGame attaches for the post-run link
                // fires.
                result.Process.EnableRaisingEvents = true;
                if (waitForExit)
                {
                    // Blocks the calling thread until the child exits, then records its exit code
                    // for the return-code check in LaunchProcess.
                    result.Process.WaitForExit();
                    result.ExitCode = result.Process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                FuelLog.Error(ex, "Error during launch", new { psi.FileName });
                // Exception is the default; the two checks below may replace it with a more
                // specific status based on the native error code.
                result.Status = LaunchResult.EStatus.Exception;

                if (isUacDenial(ex))
                {
                    result.Status = LaunchResult.EStatus.UacDenial;
                }

                if (isRequireElevation(ex))
                {
                    result.Status = LaunchResult.EStatus.RequireElevation;
                }

                // The exception is kept so LaunchProcess can log it and test it for an
                // architecture mismatch.
                result.Exception = ex;
                return result;
            }

            if (result.Process != null)
            {
                result.Status = LaunchResult.EStatus.Success;
            }
            else
            {
                result.Status = LaunchResult.EStatus.ExceptionLinking;
            }

            return result;
        }

        private bool isUacDenial(Exception ex)
        {
            // Exceptions that are not Win32Exception give a null code here and so return false.
            return (ex as System.ComponentModel.Win32Exception)?.NativeErrorCode == 1223;
        }

        private bool isRequireElevation(Exception ex)
        {
            return (ex as System.ComponentModel.Win32Exception)?.NativeErrorCode == 740;
        }

        // Launches one of the following - URL, html file, handled file extension
        public bool LaunchLink(string url)
        {
            // The URL is wrapped in quotes, with inner quotes replaced by %22 so it stays one
            // argument, e.g. a"b becomes "a%22b". It always returns true; errors from
            // Process.Start reach the caller.
            Log.Information("WindowsProcessLauncher.LaunchLink(" + url + ")");

            var info = new ProcessStartInfo("explorer", "\"" + url?.Replace("\"", "%22") + "\"");
            Process.Start(info);

            return true;
        }
    }
}
