/*
 * Resolves where game data, logs, uninstallers and game libraries live on Windows, and manages
 * directories and their access control lists. Most locations derive from per-user and machine-wide
 * application data roots. The IsDevMode flag switches the parent folder name, so it must be set
 * before any path is read. Directory creation, ACL writing and ACL checks all share the same
 * FileSystemAccessRule shapes: rules built by the two rule-set methods are the ones later compared
 * field by field. TryDeleteProtected and WipeData remove data but refuse roots and special
 * folders, or log IO failures instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Amazon.Fuel.Common.Constants;
using Amazon.Fuel.Common.Contracts;
using Amazon.Fuel.Logging;
using Serilog;
using Directory = System.IO.Directory;
using File = System.IO.File;


namespace Amazon.Fuel.Plugin.PlatformServices_Windows.Models
{
    public class WindowsFileSystemDriver : IOSDriver
    {
        /// <summary>
        /// Capacity of the character buffer handed to SHGetSpecialFolderPath, which writes a
        /// null-terminated path into it.
        /// </summary>
        private const int MAX_PATH = 260;
        private const int CSIDL_COMMON_STARTMENU = 0x16; // All Users start menu
        private const int CSIDL_USER_STARTMENU = 0xb;    // Current User start menu

        /// <summary>
        /// Writes the folder identified by nFolder into lpszPath; fCreate is passed as false, so
        /// the folder is not created when it is missing.
        /// </summary>
        [DllImport("shell32.dll", CallingConvention = CallingConvention.StdCall)]
        static extern bool SHGetSpecialFolderPath(IntPtr hwndOwner, [Out] StringBuilder lpszPath, int nFolder, bool fCreate);


        public bool IsDevMode { get; set; }
        public string IsHelperProcess { get; set; }

        /// <summary>
        /// Every data and log path below is built on this folder name, so flipping IsDevMode moves
        /// all of them at once.
        /// </summary>
        public string AppDataPathParent => IsDevMode ? "Amazon Games Dev" : "Amazon Games";

        public string ApplicationDataOverride { get; set; }

        /// <summary>
        /// A non-null ApplicationDataOverride replaces the roaming application data folder for
        /// every per-user path, including the log directory.
        /// </summary>
        public virtual string EnvironmentApplicationData => ApplicationDataOverride ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        public virtual string EnvironmentCommonApplicationData => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        public string AppDataPathFull => Path.Combine(EnvironmentApplicationData, AppDataPathParent, "Games");
        public string CurseLogDirectory => Path.Combine(EnvironmentApplicationData, AppDataPathParent, "Logs");
        /// <summary>
        /// The machine-wide counterpart of the per-user paths, rooted at the common application
        /// data folder shared by all users.
        /// </summary>
        public string SystemDataPathBase => Path.Combine(EnvironmentCommonApplicationData, AppDataPathParent);
        public string SystemDataPathFull => Path.Combine(SystemDataPathBase, "Games");
        public string GameDataPath => Path.Combine(SystemDataPathFull, "GameData");

        public string PrimaryLibraryRoot
        {
            get
            {
                // The primary library always sits under the 32-bit Program Files folder, joined
                // with the constant subfolder from Paths.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Paths.PrimaryLibraryPathSubdir);
            }
        }

        public string GetSecondaryLibraryRoot(string pathRoot)
        {
            return Path.Combine(pathRoot, Paths.SecondaryLibraryPathSubdir);
        }

        /// <summary>
        /// Returns the primary root first, then one secondary root for each other eligible drive,
        /// in the order DriveInfo.GetDrives reports them.
        /// </summary>
        public string[] AllLibraryRoots
        {
            get
            {
                var libraryRoots = new List<string>();

                // Make sure the primary library is always the first one in the list.
                var primaryLibraryRoot = PrimaryLibraryRoot;
                libraryRoots.Add(primaryLibraryRoot);

                // And loop over everything else
                var primaryDrive = new DriveInfo(Path.GetPathRoot(primaryLibraryRoot));
                foreach (var drive in DriveInfo.GetDrives())
                {
                    // Drive names compare as root strings such as "C:\", so the drive holding
                    // Program Files is skipped rather than getting a second, secondary-style
                    // entry.
                    if (primaryDrive.Name == drive.Name)
                    {
                        // We're already got the primary library, skip it.
                        continue;
                    }

                    // Only drives that are ready and are not optical, network or RAM drives get a
                    // secondary library root; IsReady is checked first, before DriveType is read.
                    if (drive.IsReady
                        && drive.DriveType != DriveType.CDRom
                        && drive.DriveType != DriveType.Network
                        && drive.DriveType != DriveType.Ram)
                    {
                        libraryRoots.Add(GetSecondaryLibraryRoot(drive.RootDirectory.FullName));
                    }
                }

                return libraryRoots.ToArray();
            }
        }

        public string CommonGameRemoverPath => Path.Combine(SystemDataPathFull, "Uninstaller");
        public virtual string UserDesktopPath => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        public string CommonDesktopPath => Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
        public string CommonStartMenuPath => getSpecialPath(CSIDL_COMMON_STARTMENU);
        public string UserStartMenuPath => getSpecialPath(CSIDL_USER_STARTMENU);

        /// <summary>
        /// Builds the Programs subfolder of a start menu; pathId is one of the two CSIDL constants
        /// above.
        /// </summary>
        private string getSpecialPath(int pathId)
        {
            Log.Information($"WindowsFileSystemDriver.getSpecialPath({pathId})");
            StringBuilder path = new StringBuilder(MAX_PATH);
            SHGetSpecialFolderPath(IntPtr.Zero, path, pathId, false);
            return Path.Combine(path.ToString(), "Programs");
        }
        /// <summary>
        /// Returns true when the directory is gone afterwards, including when it never existed, and
        /// false when deletion is refused or an IO error occurs.
        /// </summary>
        public bool TryDeleteProtected(string path, bool recurse)
        {
            try
            {
                // If this is a root (.Parent is nul) refuse to delete.
                if (Directory.GetParent(path) == null)
                {
                    Log.Error("TryRecursiveDeleteProtected(): Trying to delete root! '" + path + "'");
                    return false;
                }

                string testStr = path.TrimEnd(' ', Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // Check for and refuse to delete special folders (we don't want to nuke someone's My Documents folder
                // or whatever).
                foreach (Environment.SpecialFolder specFolder in Enum.GetValues(typeof (Environment.SpecialFolder)))
                {
                    string specFolderPath = Environment.GetFolderPath(specFolder);
                    // Special folders that resolve to an empty string on this machine are skipped;
                    // otherwise any path ending in a special folder's full path is refused.
                    if (!String.IsNullOrEmpty(specFolderPath) && testStr.EndsWith(specFolderPath))
                    {
                        Log.Error($"TryRecursiveDeleteProtected(): Trying to delete special folder '{specFolder}':'{path}', aborted");
                        return false;
                    }
                }

                // If we're recursing we just try to delete everything.
                // If we're not recursing we have to make sure there are no nested dirs.
                if (!recurse)
                {
                    // Top-level files are removed before the subdirectory check, so they are
                    // already deleted even when the method then returns false.
                    var nestedFiles = Directory.GetFiles(path);
                    foreach (var file in nestedFiles)
                    {
                        File.Delete(file);
                    }

                    // A non-recursive Directory.Delete needs an empty directory, so any remaining
                    // subdirectory ends the attempt with false.
                    var nestedDirs = Directory.GetDirectories(path);
                    if (nestedDirs.Length > 0)
                    {
                        FuelLog.Warn("Can't remove directory (not empty)", new { path });
                        return false;
                    }
                }

                // With recurse true, nested files and directories are removed here in one call.
                Directory.Delete(path, recurse);

                return true;
            }
            // We didn't find it and that's what we were trying to do.
            catch (DirectoryNotFoundException)
            {
                // This catch must precede the IOException catch because DirectoryNotFoundException
                // derives from IOException.
                return true;
            }
            // Catch known conditions that could trigger this while still providing accurate info de which permissions could be needed
            catch (IOException e)
            {
                Log.Error(e, "TryRecursiveDeleteProtected(): Couldn't delete directory at '" + path + "'");
                return false;
            }
        }

        /// <summary>
        /// Removes both the per-user and the machine-wide Games trees; each deletion is attempted
        /// independently, so a failure on the first does not stop the second.
        /// </summary>
        public void WipeData()
        {
            Log.Information("WipeData");
            try
            {
                Directory.Delete(AppDataPathFull, recursive: true);
            }
            catch (IOException exc)
            {
                // A missing directory surfaces as DirectoryNotFoundException, an IOException, and
                // is only logged; UnauthorizedAccessException is not an IOException and reaches
                // the caller.
                Log.Information(exc, "Unable to remove " + AppDataPathFull);
            }

            try
            {
                Directory.Delete(SystemDataPathFull, recursive: true);
            }
            catch (IOException exc)
            {
                Log.Information(exc, "Unable to remove " + SystemDataPathFull);
            }
        }

        /// <summary>
        /// Gives SYSTEM, Administrators and all local Users full control; for directories the rules
        /// are inherited by subfolders and files, for files they carry no inheritance.
        /// </summary>
        public IEnumerable<FileSystemAccessRule> GetAllUsersProtectionAccessRules(bool isDirectory)
        {
            return new[]
            {
                new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                    FileSystemRights.FullControl,
                    isDirectory ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit : InheritanceFlags.None, PropagationFlags.None,
                    AccessControlType.Allow),
                new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                    FileSystemRights.FullControl,
                    isDirectory ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit : InheritanceFlags.None, PropagationFlags.None,
                    AccessControlType.Allow),
                new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                    FileSystemRights.FullControl, isDirectory ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit : InheritanceFlags.None, PropagationFlags.None,
                    AccessControlType.Allow)
            };
        }
        /// <summary>
        /// Same as the all-users set except that local Users get only ReadAndExecute, so only
        /// SYSTEM and Administrators can modify the content.
        /// </summary>
        public IEnumerable<FileSystemAccessRule> GetElevatedProtectionAccessRules(bool isDirectory)
        {
            return new[]
            {
                new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                    FileSystemRights.FullControl,
                    isDirectory ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit : InheritanceFlags.None, PropagationFlags.None,
                    AccessControlType.Allow),
                new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                    FileSystemRights.FullControl,
                    isDirectory ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit : InheritanceFlags.None, PropagationFlags.None,
                    AccessControlType.Allow),
                new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                    FileSystemRights.ReadAndExecute, isDirectory ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit : InheritanceFlags.None,
                    PropagationFlags.None,
                    AccessControlType.Allow)
            };
        }
        /// <summary>
        /// True only when every given rule matches an existing rule exactly; see
        /// PathHasPermissions.
        /// </summary>
        public bool DirectoryHasPermissions(string directory, IEnumerable<FileSystemAccessRule> directoryPermissions)
        {
            return PathHasPermissions(directory, directoryPermissions, isDirectory: true);
        }
        public bool FileHasPermissions(string file, IEnumerable<FileSystemAccessRule> filePermissions)
        {
            return PathHasPermissions(file, filePermissions, isDirectory: false);
        }
        /// <summary>
        /// A null rule set is treated as empty, so with overwriteOldPermissions and protection on,
        /// the directory ends up with only the copied inherited rules or none.
        /// </summary>
        public void SetPermissionsOnDirectory(string directory, IEnumerable<FileSystemAccessRule> inputDirectoryPermissions, bool overwriteOldPermissions,
            bool protectPermissionsFromInheritance = true)
        {
            var directoryPermissions = inputDirectoryPermissions ?? Enumerable.Empty<FileSystemAccessRule>();
            FuelLog.Info("Setting dir with given permissions.", new { directory, count = directoryPermissions.Count() });

            // Overwriting starts from an empty security descriptor; otherwise the new rules are
            // added to the directory's current ACL.
            var directoryAcl = overwriteOldPermissions ? new DirectorySecurity() : Directory.GetAccessControl(directory);
            // With true, inheritance from the parent is blocked and the currently inherited rules
            // are kept as explicit copies; with false, inheritance stays on.
            directoryAcl.SetAccessRuleProtection(protectPermissionsFromInheritance, protectPermissionsFromInheritance);
            foreach (var directoryPermission in directoryPermissions)
            {
                directoryAcl.AddAccessRule(directoryPermission);
            }

            // The ACL is written to disk only here; the earlier steps change just the in-memory
            // object.
            Directory.SetAccessControl(directory, directoryAcl);
        }
        /// <summary>
        /// Mirrors SetPermissionsOnDirectory for a single file, using FileSecurity in place of
        /// DirectorySecurity.
        /// </summary>
        public void SetPermissionsOnFile(string filePath, IEnumerable<FileSystemAccessRule> inputDirectoryPermissions, bool overwriteOldPermissions,
            bool protectPermissionsFromInheritance = true)
        {
            var fileAccessRules = inputDirectoryPermissions ?? Enumerable.Empty<FileSystemAccessRule>();
            FuelLog.Info("Setting file with given permissions.", new { filePath, count = fileAccessRules.Count() });

            var fileAcl = overwriteOldPermissions ? new FileSecurity() : File.GetAccessControl(filePath);
            fileAcl.SetAccessRuleProtection(protectPermissionsFromInheritance, protectPermissionsFromInheritance);
            foreach (var filePermission in fileAccessRules)
            {
                fileAcl.AddAccessRule(filePermission);
            }

            File.SetAccessControl(filePath, fileAcl);
        }

        /// <summary>
        /// Writes a security object whose only change is turning access-rule protection off, so the
        /// directory again receives rules inherited from its parent.
        /// </summary>
        public void InheritParentPermissionsOnDirectory(string directory)
        {
            var directoryAcl = new DirectorySecurity();
            directoryAcl.SetAccessRuleProtection(false, false);
            Directory.SetAccessControl(directory, directoryAcl);
        }

        /// <summary>
        /// An existing directory is left untouched, ACL included; only a newly created one gets the
        /// given rules applied.
        /// </summary>
        public void CreateDirectoryWithPermissions(string directory, IEnumerable<FileSystemAccessRule> inputDirectoryPermissions, bool overwriteOldPermissions,
            bool protectPermissionsFromInheritance = true)
        {
            var directoryPermissions = inputDirectoryPermissions ?? Enumerable.Empty<FileSystemAccessRule>();

            // Make sure the game directory exists and has been set up with the proper ACL.
            if (Directory.Exists(directory))
            {
                // The existing directory's ACL is neither checked nor changed on this path.
                FuelLog.Info("Game directory already exists.", new { directory, directoryPermissions });
                return;
            }

            FuelLog.Info("Creating new dir with given permissions.", new { directory, directoryPermissions });

            // This is a new directory - we create it.
            Directory.CreateDirectory(directory);

            // We don't check if the directory had proper ACL because we call SetPermissionsOnDirectory
            // which will unconditionally override permissions on the directory we just created
            SetPermissionsOnDirectory(directory, inputDirectoryPermissions, overwriteOldPermissions, protectPermissionsFromInheritance);
        }


        #region protected methods

        /// <summary>
        /// Every desired rule must equal one existing rule in identity, rights, inheritance,
        /// propagation and allow/deny type; an empty set of desired rules therefore yields true.
        /// </summary>
        private bool PathHasPermissions(string path, IEnumerable<FileSystemAccessRule> desiredPermissions, bool isDirectory)
        {
            FileSystemSecurity security;
            if (!isDirectory)
            {
                security = File.GetAccessControl(path);
            }
            else
            {
                security = Directory.GetAccessControl(path);
            }

            // Both explicit and inherited rules are read, and identities are resolved as SIDs so
            // their values compare with the SIDs in the desired rules.
            var dirAcls = security.GetAccessRules(true, true, typeof(SecurityIdentifier));

            foreach (FileSystemAccessRule desiredPermission in desiredPermissions)
            {
                bool ruleExists = false;
                foreach (FileSystemAccessRule acl in dirAcls)
                {
                    if (acl != null && acl.IdentityReference.Value == desiredPermission.IdentityReference.Value)
                    {
                        // Rights must be identical, not merely included: an existing FullControl
                        // rule does not satisfy a desired ReadAndExecute rule.
                        if (acl.FileSystemRights == desiredPermission.FileSystemRights
                            &&
                            acl.InheritanceFlags == desiredPermission.InheritanceFlags &&
                            acl.PropagationFlags == desiredPermission.PropagationFlags &&
                            acl.AccessControlType == desiredPermission.AccessControlType)
                        {
                            ruleExists = true;
                            break;
                        }
                    }
                }
                if (!ruleExists)
                {
                    return false;
                }
            }
            return true;
        }    

        /// <summary>
        /// Builds the same Users full-control rule found in GetAllUsersProtectionAccessRules, so
        /// both checks and writes agree on its exact shape.
        /// </summary>
        private FileSystemAccessRule CreateAllUserAccessRule(bool isDirectory)
        {
            return new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.FullControl, isDirectory ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit : InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow);
        }
        /// <summary>
        /// True as soon as any explicit or inherited rule equals the Users full-control rule in
        /// every compared field.
        /// </summary>
        private bool SecurityHasAllUsersPermissions(FileSystemSecurity security, bool isDirectory)
        {
            var dirAcls = security.GetAccessRules(true, true, typeof(SecurityIdentifier));

            var desiredPermissions = CreateAllUserAccessRule(isDirectory);

            foreach (FileSystemAccessRule acl in dirAcls)
            {
                if (acl != null && acl.IdentityReference.Value == desiredPermissions.IdentityReference.Value)
                {
                    if (acl.FileSystemRights == desiredPermissions.FileSystemRights &&
                        acl.InheritanceFlags == desiredPermissions.InheritanceFlags &&
                        acl.PropagationFlags == desiredPermissions.PropagationFlags &&
                        acl.AccessControlType == desiredPermissions.AccessControlType)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Any error while reading the ACL, such as a missing directory, is logged and reported as
        /// false.
        /// </summary>
        public bool DirectoryHasAllUsersPermissions(string directory)
        {
            try
            {
                return SecurityHasAllUsersPermissions(Directory.GetAccessControl(directory), isDirectory: true);
            }
            catch (Exception e)
            {
                FuelLog.Error(e, "Couldn't determine permissions on directory", new { directory });
            }

            return false;
        }
        public bool FileHasAllUsersPermissions(string file)
        {
            try
            {
                return SecurityHasAllUsersPermissions(File.GetAccessControl(file), isDirectory: false);
            }
            catch (Exception e)
            {
                FuelLog.Error(e, "Couldn't determine permissions on file", new { file });
            }

            return false;
        }
        #endregion

        #region public methods
        /// <summary>
        /// Checks the ACL entries that apply to the current user or any of the user's groups; a
        /// single rule must cover every requested bit before it counts as an allow or a deny.
        /// </summary>
        public bool HasPermissions(string path, FileSystemRights rights)
        {
            try
            {
                var info = new FileInfo(path);
                using (var userIdentity = WindowsIdentity.GetCurrent())
                {
                    var accessControlList = info.GetAccessControl();
                    var accessControlRules = accessControlList.GetAccessRules(true, true, typeof (SecurityIdentifier));
                    var groups = userIdentity.Groups;
                    bool retval = false;
                    Func<FileSystemRights, FileSystemAccessRule, bool> bothIncludeFlags =
                        (right, rule) => (right & rule.FileSystemRights) == right;
                    foreach (FileSystemAccessRule rule in accessControlRules)
                    {
                        if (userIdentity.User.Equals(rule.IdentityReference) ||
                            groups.Any(g => g.Equals(rule.IdentityReference)))
                        {
                            if (bothIncludeFlags(rights, rule))
                            {
                                // A matching deny rule returns false at once, even when an earlier
                                // allow rule already matched.
                                if (AccessControlType.Deny.Equals(rule.AccessControlType))
                                {
                                    return false;
                                }
                                if (AccessControlType.Allow.Equals(rule.AccessControlType))
                                {
                                    retval = true;
                                }
                            }
                        }
                    }
                    return retval;
                }
            }
            catch (UnauthorizedAccessException)
            {
                FuelLog.Error("Unauthorized access trying to obtain permissions", new {path, rights});
                return false;
            }
            catch (Exception e)
            {
                FuelLog.Error(e, "Couldn't retrieve permissions", new { path, rights });
                return false;
            }
        }

        /// <summary>
        /// Tries each named FileSystemRights value separately through HasPermissions and lists the
        /// ones the current user holds, or "None".
        /// </summary>
        public string DescribePermissions(string path)
        {
            try
            {
                List<string> rights = new List<string>();
                foreach (string rightName in Enum.GetNames(typeof(FileSystemRights)))
                {
                    FileSystemRights val;
                    // Each name comes from the enum itself, so parsing turns it back into its
                    // value; names that share a value each produce the same check.
                    if (Enum.TryParse(rightName, out val))
                    {
                        if (HasPermissions(path, val))
                        {
                            rights.Add(rightName);
                        }
                    }
                }

                return rights.Count == 0 ? "None" : String.Join(",", rights);
            }
            catch
            {
                return "[couldn't_retrieve]";
            }
        }

        #endregion
    }
}
