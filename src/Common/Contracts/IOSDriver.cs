/*
 * Puts the platform's per-user and machine-wide data folders, the game library roots, the shortcut
 * folders and the ACL work on game files behind one contract. The path properties are derived
 * values, and in the Windows driver they follow IsDevMode and ApplicationDataOverride, which a
 * caller can change between reads. The permission members take System.Security.AccessControl
 * rules, so a caller can build a rule set with one of the Get…AccessRules methods and then check
 * it against a folder or file or apply it.
 */
using System.Collections.Generic;
using System.Security.AccessControl;

namespace Amazon.Fuel.Common.Contracts
{
    /// <summary>
    /// The platform's folders, protected deletes and file-system permissions.
    /// </summary>
    public interface IOSDriver
    {
        bool IsDevMode { get; set; }
        string IsHelperProcess { get; set; }
        string AppDataPathParent { get; }
        string ApplicationDataOverride { get; set; }
        string EnvironmentApplicationData { get; }
        string EnvironmentCommonApplicationData { get; }
        string AppDataPathFull { get; }
        string CurseLogDirectory { get; }
        string SystemDataPathBase { get; }
        string SystemDataPathFull { get; }
        string GameDataPath { get; }
        string PrimaryLibraryRoot { get; }
        /// <summary>
        /// The tests expect the library subfolder joined under the given root.
        /// </summary>
        string GetSecondaryLibraryRoot(string pathRoot);
        string[] AllLibraryRoots { get; }
        string CommonGameRemoverPath { get; }
        string UserDesktopPath { get; }
        string CommonDesktopPath { get; }
        string CommonStartMenuPath { get; }
        string UserStartMenuPath { get; }
        /// <summary>
        /// The tests expect false for a refused path and true for one that does not exist.
        /// </summary>
        bool TryDeleteProtected(string path, bool recurse);
        void WipeData();
        IEnumerable<FileSystemAccessRule> GetAllUsersProtectionAccessRules(bool isDirectory);
        IEnumerable<FileSystemAccessRule> GetElevatedProtectionAccessRules(bool isDirectory);
        bool DirectoryHasPermissions(string directory, IEnumerable<FileSystemAccessRule> directoryPermissions);
        bool FileHasPermissions(string file, IEnumerable<FileSystemAccessRule> filePermissions);
        void SetPermissionsOnDirectory(string directory, IEnumerable<FileSystemAccessRule> inputDirectoryPermissions, bool overwriteOldPermissions,
            bool protectPermissionsFromInheritance = true);
        void SetPermissionsOnFile(string filePath, IEnumerable<FileSystemAccessRule> inputDirectoryPermissions, bool overwriteOldPermissions,
            bool protectPermissionsFromInheritance = true);
        void InheritParentPermissionsOnDirectory(string directory);
        void CreateDirectoryWithPermissions(string directory, IEnumerable<FileSystemAccessRule> inputDirectoryPermissions, bool overwriteOldPermissions,
            bool protectPermissionsFromInheritance = true);
        bool DirectoryHasAllUsersPermissions(string directory);
        bool FileHasAllUsersPermissions(string file);
        bool HasPermissions(string path, FileSystemRights rights);
        string DescribePermissions(string path);
    }
}
