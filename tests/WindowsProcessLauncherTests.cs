/*
 * Runs the Windows process launcher against shell scripts on a Unix-like host. Each test gets a
 * launcher wired to a recording metrics sink and a fresh driver, with a PATH whose first entry
 * holds a script named explorer that logs each link it receives. Game scripts write their folder,
 * arguments and launcher variables next to themselves, so the assertions compare those lines with
 * the config, the custom arguments, the session and the SDK location passed in. Dispose restores
 * PATH and kills any sleeper before the base class deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Amazon.Fuel.Common.Contracts;
using Amazon.Fuel.Common.Data;
using Amazon.Fuel.Common.Utilities;
using Amazon.Fuel.Plugin.PlatformServices_Windows.Models;
using Xunit;

namespace Tests
{
    public class WindowsProcessLauncherTests : TempFolderTest
    {
        private class MetricsRecorder : IMetricsPlugin
        {
            public readonly List<string> Counters = new List<string>();

            public void AddCounter(string source, string metric)
            {
                Counters.Add(source + ":" + metric);
            }
        }

        private readonly string _path = Environment.GetEnvironmentVariable("PATH");
        private readonly MetricsRecorder _metrics = new MetricsRecorder();
        private readonly WindowsFileSystemDriver _driver = new WindowsFileSystemDriver();
        private readonly IProcessLauncher _launcher;
        private readonly string _links;
        private Process _sleeper;

        public WindowsProcessLauncherTests()
        {
            _launcher = new WindowsProcessLauncher(new LaunchUnelevatedServiceNoop(), _metrics, _driver);
            _links = Path.Combine(Temp, "links");
            // The explorer script appends its first argument to the links file, so the tests can
            // read which links the launcher opened.
            WriteFile(Path.Combine("bin", "explorer"), $"#!/bin/sh\necho \"$1\" >> '{_links}'\n", executable: true);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Temp, "bin") + Path.PathSeparator + _path);
        }

        public override void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", _path);
            // The sleeper runs for 30 seconds, so killing it keeps a finished test from leaving it
            // behind.
            if (_sleeper != null && !_sleeper.HasExited)
            {
                _sleeper.Kill();
            }
            base.Dispose();
        }

        /// <summary>A game that writes its folder, arguments and launcher variables to its path + ".out".</summary>
        private string WriteGame(string name, int exitCode = 0)
        {
            // Output lines: the working folder, then one arg: line per argument, then the
            // launcher's variables filtered by prefix and sorted by name, so the expected arrays
            // have a fixed order.
            return WriteFile(name, "#!/bin/sh\n{ pwd; for a in \"$@\"; do echo \"arg:$a\"; done; " +
                "env | grep -E '^(FUEL_|GAME_|AMAZON_)' | sort; } > \"$0.out\"\nexit " + exitCode + "\n", executable: true);
        }

        private LaunchResult LaunchGame(LaunchConfig.MainCommand main, string[] customArgs = null, bool ignoreAppCfg = false)
        {
            LaunchResult result = _launcher.LaunchGame("/sdk", Temp, new LaunchConfig { Main = main }, "session-1", customArgs, ignoreAppCfg);
            // Waits at most 10 seconds; a null result or one without a process passes, so launches
            // that return nothing can use the helper too.
            Assert.True(result?.Process?.WaitForExit(10000) ?? true);
            return result;
        }

        private string[] WaitForLinks()
        {
            // Polls every 20 ms for up to 10 seconds, because the link arrives through a separate
            // process after the game exits.
            for (var watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < 10000; Task.Delay(20).Wait())
            {
                if (File.Exists(_links) && File.ReadAllLines(_links).Length > 0)
                {
                    break;
                }
            }
            return File.Exists(_links) ? File.ReadAllLines(_links) : new string[0];
        }

        private Process StartSleeper()
        {
            string sleeper = Path.Combine(Temp, "sleeper");
            // The copy gives the process its own image name, unlikely to match any other process
            // that IsRunning could find.
            File.Copy("/bin/sleep", sleeper);
            _sleeper = Process.Start(sleeper, "30");
            return _sleeper;
        }

        [Fact]
        public void LaunchGameRunsTheGameInItsFolderAndOpensThePostRunLink()
        {
            string game = WriteGame("game.sh");
            Directory.CreateDirectory(Path.Combine(Temp, "work"));
            LaunchResult result = LaunchGame(new LaunchConfig.MainCommand
            {
                Command = "game.sh", Args = new[] { "-a", "two words" }, WorkingSubdirOverride = "work",
                PostRunLink = "https://example.com/after"
            }, new[] { "-b" });

            Assert.Equal(LaunchResult.EStatus.Success, result.Status);
            // The folder is the root plus the override, the config's args come before the custom
            // -b, and "two words" stays one argument; the SDK path is built from the /sdk location
            // passed in.
            Assert.Equal(new[]
            {
                Path.Combine(Temp, "work"), "arg:-a", "arg:two words", "arg:-b",
                "AMAZON_GAMES_GAME_SESSION=session-1", "AMAZON_GAMES_SDK_DLL_PATH=/sdk/AmazonGamesSDK", "FUEL_DIR=/sdk", "GAME_SESSION=session-1"
            }, File.ReadAllLines(game + ".out"));
            Assert.Equal(new[] { "https://example.com/after" }, WaitForLinks());
            Assert.Empty(_metrics.Counters);
        }

        [Fact]
        public void LaunchGameCanDropConfigArgsAndAddsDevModeVariables()
        {
            string game = WriteGame("game.sh");
            _driver.IsDevMode = true;
            LaunchGame(new LaunchConfig.MainCommand { Command = "game.sh", Args = new[] { "-a" } }, new[] { "-b" }, ignoreAppCfg: true);

            string[] lines = File.ReadAllLines(game + ".out");
            // ignoreAppCfg drops the config's -a, and with no override the game runs in the root
            // itself; the dev-mode variable sorts before the session one, so it comes third.
            Assert.Equal(new[] { Temp, "arg:-b", "AMAZON_GAMES_DEV_MODE=True" }, lines.Take(3));
            Assert.Contains("FUEL_DEV_MODE=True", lines);
        }

        [Fact]
        public void LaunchGameCountsFailuresAndNeedsMain()
        {
            LaunchResult result = LaunchGame(new LaunchConfig.MainCommand { Command = "missing.exe" });
            Assert.Equal(LaunchResult.EStatus.FileNotFound, result.Status);
            // A failed launch counts its status under the LaunchResultDetail source.
            Assert.Equal(new[] { "LaunchResultDetail:FileNotFound" }, _metrics.Counters);

            // With no Main the launcher returns null, which the helper's wait check lets through.
            Assert.Null(LaunchGame(null));
        }

        [Fact]
        public void PostRunLinkOpensOnlyForHttpAndHttps()
        {
            WriteGame("game.sh");
            // Only the http link reaches the script; the file: link of the first launch is not
            // opened.
            LaunchGame(new LaunchConfig.MainCommand { Command = "game.sh", PostRunLink = "file:///etc/passwd" });
            LaunchGame(new LaunchConfig.MainCommand { Command = "game.sh", PostRunLink = "http://example.com/" });
            Assert.Equal(new[] { "http://example.com/" }, WaitForLinks());
        }

        [Fact]
        public void LaunchProcessWaitsAndChecksTheExitCode()
        {
            string tool = WriteGame("tool.sh", exitCode: 3);
            // Exit code 3 is accepted because it is listed, and ExitCode reports it.
            LaunchResult result = _launcher.LaunchProcess("tool", Temp, tool, new[] { "x y" }, waitForExit: true,
                validateAgainstReturnCodes: new[] { 0, 3 }, hideWindow: true);
            Assert.Equal(LaunchResult.EStatus.Success, result.Status);
            Assert.Equal(3, result.ExitCode);
            Assert.Contains("arg:x y", File.ReadAllLines(tool + ".out"));

            // Null args are allowed, and 3 is not in { 0 }, so the status is ReturnCodeInvalid; a
            // path that does not exist gives FileNotFound.
            result = _launcher.LaunchProcess("tool", Temp, tool, null, waitForExit: true, validateAgainstReturnCodes: new[] { 0 });
            Assert.Equal(LaunchResult.EStatus.ReturnCodeInvalid, result.Status);

            result = _launcher.LaunchProcess("tool", Temp, Path.Combine(Temp, "missing"), null);
            Assert.Equal(LaunchResult.EStatus.FileNotFound, result.Status);
        }

        [Fact]
        public void LaunchProcessOrFocusReturnsTheRunningProcess()
        {
            Process running = StartSleeper();
            // The sleeper's own path finds it running, so the launcher returns that process
            // instead of starting a second one with the argument 1.
            LaunchResult result = _launcher.LaunchProcessOrFocus("sleeper", Temp, running.StartInfo.FileName, new[] { "1" });
            Assert.Equal(LaunchResult.EStatus.AlreadyRunning, result.Status);
            Assert.Equal(running.Id, result.Process.Id);
        }

        [Fact]
        public async Task IsRunningFollowsTheImageName()
        {
            Process running = StartSleeper();
            // A different folder and an .exe suffix still match, so only the file name without its
            // extension decides.
            string path = Path.Combine("elsewhere", "sleeper.exe");
            Assert.True(_launcher.IsRunning(path));
            Assert.True(_launcher.IsRunning(path, out Process found));
            Assert.Equal(running.Id, found.Id);

            running.Kill();
            Task wait = _launcher.WaitOnASync(path, 20);
            // WhenAny returns the wait task only if it ends within 10 seconds of the kill;
            // afterwards the out process is null.
            Assert.Same(wait, await Task.WhenAny(wait, Task.Delay(10000)));
            Assert.False(_launcher.IsRunning(path, out found));
            Assert.Null(found);
        }

        [Fact]
        public async Task WindowsOnlyFocusAndKillAnswerNoHere()
        {
            Assert.False(_launcher.TryKillSuspendedProcesses("no-such-image"));
            Assert.False(_launcher.Focus("no-such-image.exe"));
            Assert.False(_launcher.FocusOrQuitIfRunning("no-such-image"));
            Process tool = Process.Start(WriteGame("tool.sh"));
            // A script without a window gives false even with a 10-second limit.
            Assert.False(await _launcher.TryWaitOnProcessMainWndAndFocusAsync(tool, 10f));
        }

        [Fact]
        public void LaunchLinkHandsTheQuotedLinkToExplorer()
        {
            Assert.True(_launcher.LaunchLink("https://example.com/?q=\"a b\""));
            // The quotes arrive percent-encoded and the space is kept, all as one argument.
            Assert.Equal(new[] { "https://example.com/?q=%22a b%22" }, WaitForLinks());
        }

        [Fact]
        public void DeelevatedLaunchIsANoop()
        {
            // The no-op reports Success with no process, even for a file that does not exist.
            LaunchResult result = new LaunchUnelevatedServiceNoop().LaunchUnelevated(Temp, Path.Combine(Temp, "missing"), true, null, "");
            Assert.Equal(LaunchResult.EStatus.Success, result.Status);
            Assert.Null(result.Process);
        }

        [Fact]
        public void ArgsToCmdlineQuotesOnlyWhatItMust()
        {
            // plain and C:\dir\ pass unchanged and the empty argument becomes two quotes; in a\"b
            // the one backslash before the quote becomes three, two for itself and one escaping
            // the quote, and the trailing backslash of C:\my dir\ is doubled before the closing
            // quote.
            Assert.Equal(@"plain """" ""two words"" ""say \""hi\"""" C:\dir\ ""C:\my dir\\"" ""a\\\""b""",
                CLIUtilities.ArgsToCmdline(new[] { "plain", "", "two words", "say \"hi\"", @"C:\dir\", @"C:\my dir\", "a\\\"b" }));
        }
    }
}
