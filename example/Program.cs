/*
 * Launches the game of a JSON launch config named on the command line, with a Windows process
 * launcher wired to console metrics, a no-op de-elevation service and the Windows file-system
 * driver. The config's folder becomes the game's root and a new GUID its session id, and any
 * further arguments follow the config's own; the program then waits for the game's process to
 * exit.
 */
using System;
using System.IO;
using System.Linq;
using Amazon.Fuel.Common.Contracts;
using Amazon.Fuel.Common.Data;
using Amazon.Fuel.Plugin.PlatformServices_Windows.Models;
using Newtonsoft.Json;
using Serilog;

namespace Example
{
    /// <summary>
    /// Does the host's part: creates the plug-in's classes and launches the game of a launch config.
    /// </summary>
    internal static class Program
    {
        private class ConsoleMetrics : IMetricsPlugin
        {
            public void AddCounter(string source, string metric)
            {
                Console.WriteLine($"metric: {source} {metric}");
            }
        }

        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Example.exe <game folder>/<config>.json [custom args...]");
                // 2 marks a usage error; a failed launch still ends with 0.
                return 2;
            }

            Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
            IProcessLauncher launcher = new WindowsProcessLauncher(new LaunchUnelevatedServiceNoop(), new ConsoleMetrics(),
                new WindowsFileSystemDriver());

            // Made absolute so the root folder is never empty, as GetDirectoryName would make it
            // for a bare file name.
            string configPath = Path.GetFullPath(args[0]);
            var config = JsonConvert.DeserializeObject<LaunchConfig>(File.ReadAllText(configPath));
            LaunchResult result = launcher.LaunchGame(AppDomain.CurrentDomain.BaseDirectory, Path.GetDirectoryName(configPath),
                config, Guid.NewGuid().ToString(), args.Skip(1).ToArray());

            // A config without Main gives no result.
            Console.WriteLine("status: " + (result?.Status.ToString() ?? "none"));
            if (result?.Process != null)
            {
                // The post-run link is opened when the game exits.
                result.Process.WaitForExit();
                Console.WriteLine("exit code: " + result.Process.ExitCode);
            }

            return 0;
        }
    }
}
