/*
 * Gives each xUnit test instance a uniquely named folder under the system temp path, which is
 * created in the constructor and deleted recursively on Dispose, plus a helper that writes files
 * inside it. Parallel test runs are switched off for the assembly, since the tests change
 * process-wide state such as PATH.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Gives each test a temporary folder of its own and removes it afterwards.
    /// </summary>
    public abstract class TempFolderTest : IDisposable
    {
        protected readonly string Temp = Path.Combine(Path.GetTempPath(), "psw-" + Guid.NewGuid().ToString("N"));

        protected TempFolderTest()
        {
            Directory.CreateDirectory(Temp);
        }

        protected string WriteFile(string relativePath, string text, bool executable = false)
        {
            string path = Path.Combine(Temp, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            if (executable)
            {
                // Scripts must be marked executable to start as processes, which needs chmod on
                // PATH.
                using (var chmod = System.Diagnostics.Process.Start("chmod", "+x \"" + path + "\""))
                {
                    chmod.WaitForExit();
                }
            }
            return path;
        }

        public virtual void Dispose()
        {
            Directory.Delete(Temp, true);
        }
    }
}
