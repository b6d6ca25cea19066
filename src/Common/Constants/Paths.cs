/*
 * Holds the library subfolder, relative to a root; the secondary one is the same path as the
 * primary.
 */
using System.IO;

namespace Amazon.Fuel.Common.Constants
{
    public static class Paths
    {
        public static readonly string PrimaryLibraryPathSubdir = Path.Combine("Amazon Games", "Library");
        public static readonly string SecondaryLibraryPathSubdir = PrimaryLibraryPathSubdir;
    }
}
