/*
 * Exercises the Windows file-system driver through TempDriver, whose per-user and machine-wide
 * data roots both sit in the test's temporary folder, so paths, deletes and wipes stay inside it.
 * The tests fix the folder layout derived from the two roots and dev mode, which paths protected
 * deletes refuse, what a wipe leaves, the two rule sets, and the permission queries on a missing
 * path.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using Amazon.Fuel.Plugin.PlatformServices_Windows.Models;
using Xunit;

namespace Tests
{
    public class WindowsFileSystemDriverTests : TempFolderTest
    {
        /// <summary>Moves the machine-wide data folder into the test's folder, as ApplicationDataOverride moves the per-user one.</summary>
        private class TempDriver : WindowsFileSystemDriver
        {
            public string CommonApplicationData;
            public override string EnvironmentCommonApplicationData => CommonApplicationData;
        }

        private TempDriver NewDriver(bool devMode = false)
        {
            return new TempDriver
            {
                IsDevMode = devMode,
                ApplicationDataOverride = Path.Combine(Temp, "user"),
                CommonApplicationData = Path.Combine(Temp, "common")
            };
        }

        [Fact]
        public void DataFoldersFollowDevModeAndOverride()
        {
            var driver = NewDriver(devMode: true);
            // With dev mode on, both roots get the dev-mode folder, and the Games, Logs and
            // GameData paths all hang from it.
            string user = Path.Combine(Temp, "user", "Amazon Games Dev");
            string system = Path.Combine(Temp, "common", "Amazon Games Dev");
            Assert.Equal(Path.Combine(user, "Games"), driver.AppDataPathFull);
            Assert.Equal(Path.Combine(user, "Logs"), driver.CurseLogDirectory);
            Assert.Equal(system, driver.SystemDataPathBase);
            Assert.Equal(Path.Combine(system, "Games", "GameData"), driver.GameDataPath);
            Assert.Equal(Path.Combine(system, "Games", "Uninstaller"), driver.CommonGameRemoverPath);

            // Clearing the override falls back to the real ApplicationData folder; only the string
            // is compared, so nothing is created there.
            driver.IsDevMode = false;
            driver.ApplicationDataOverride = null;
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Amazon Games", "Games"),
                driver.AppDataPathFull);
        }

        [Fact]
        public void SecondaryLibraryRootIsUnderTheDrive()
        {
            Assert.Equal(Path.Combine(Temp, "Amazon Games", "Library"), NewDriver().GetSecondaryLibraryRoot(Temp));
        }

        [Fact]
        public void TryDeleteProtectedRefusesSpecialAndNestedFoldersOnly()
        {
            // The root refusal is left untested: here the only root is "/", and a broken check would delete from it.
            var driver = NewDriver();
            string personal = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // Concatenated, not combined, so the Personal folder's full path is rebuilt inside
            // Temp: a Temp of /tmp/psw-x and a Personal of /home/u give /tmp/psw-x/home/u.
            string special = Temp + personal;
            Directory.CreateDirectory(special);
            Assert.False(driver.TryDeleteProtected(special + Path.DirectorySeparatorChar, recurse: true));
            Assert.True(Directory.Exists(special));

            // nested is the folder nested/sub, which holds f; its parent, nested, holds sub and a
            // file f of its own.
            string nested = Path.GetDirectoryName(WriteFile(Path.Combine("nested", "sub", "f"), "x"));
            string file = WriteFile(Path.Combine("nested", "f"), "x");
            // A non-recursive delete of a folder with a subfolder is refused, yet its top-level
            // file is expected gone and the subfolder kept; a folder with only files is deleted,
            // and a missing path counts as deleted.
            Assert.False(driver.TryDeleteProtected(Path.GetDirectoryName(nested), recurse: false));
            Assert.False(File.Exists(file));
            Assert.True(Directory.Exists(nested));

            Assert.True(driver.TryDeleteProtected(nested, recurse: false));
            Assert.False(Directory.Exists(nested));
            Assert.True(driver.TryDeleteProtected(Path.Combine(Temp, "missing"), recurse: false));
        }

        [Fact]
        public void WipeDataRemovesUserAndSystemGameData()
        {
            var driver = NewDriver();
            // The driver paths are absolute, so Path.Combine inside WriteFile returns them as
            // given, and the files land in the driver's folders under Temp.
            WriteFile(Path.Combine(driver.AppDataPathFull, "a"), "x");
            WriteFile(Path.Combine(driver.GameDataPath, "b"), "x");
            driver.WipeData();
            Assert.False(Directory.Exists(driver.AppDataPathFull));
            // The wipe takes SystemDataPathFull but keeps SystemDataPathBase; the second call
            // checks that wiping already-removed data does not throw.
            Assert.False(Directory.Exists(driver.SystemDataPathFull));
            Assert.True(Directory.Exists(driver.SystemDataPathBase));
            driver.WipeData();
        }

        [Fact]
        public void RuleSetsGiveUsersFullControlOrReadAndExecute()
        {
            var driver = NewDriver();
            // Last() takes the final rule of each set, and both final rules are expected to name
            // the same users identity.
            FileSystemAccessRule allUsers = driver.GetAllUsersProtectionAccessRules(isDirectory: true).Last();
            FileSystemAccessRule elevated = driver.GetElevatedProtectionAccessRules(isDirectory: false).Last();
            Assert.Equal(FileSystemRights.FullControl, allUsers.FileSystemRights);
            Assert.Equal(InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, allUsers.InheritanceFlags);
            // Synchronize is masked off because an allow rule may carry it along with
            // ReadAndExecute.
            Assert.Equal(FileSystemRights.ReadAndExecute, elevated.FileSystemRights & ~FileSystemRights.Synchronize);
            Assert.Equal(InheritanceFlags.None, elevated.InheritanceFlags);
            Assert.Equal(allUsers.IdentityReference, elevated.IdentityReference);
            Assert.All(driver.GetElevatedProtectionAccessRules(true).Take(2),
                rule => Assert.Equal(FileSystemRights.FullControl, rule.FileSystemRights));
        }

        [Fact]
        public void PermissionChecksAnswerNoForAMissingPath()
        {
            var driver = NewDriver();
            string missing = Path.Combine(Temp, "missing");
            Assert.False(driver.DirectoryHasAllUsersPermissions(missing));
            Assert.False(driver.FileHasAllUsersPermissions(missing));
            Assert.False(driver.HasPermissions(missing, FileSystemRights.Read));
            Assert.Equal("None", driver.DescribePermissions(missing));

            // There is no assertion; the test passes as long as applying rules to an existing
            // folder does not throw.
            driver.CreateDirectoryWithPermissions(Temp, driver.GetAllUsersProtectionAccessRules(true), overwriteOldPermissions: true);
        }
    }
}
