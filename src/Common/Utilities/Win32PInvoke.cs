/*
 * Declares the Win32 calls for asking whether the current process token is elevated: open the
 * process token with TOKEN_QUERY, read its TokenElevation class into a TOKEN_ELEVATION, then close
 * the handle.
 */
using System;
using System.Runtime.InteropServices;

namespace Amazon.Fuel.Common.Utilities
{
    public static class Win32PInvoke
    {
        public const uint TOKEN_QUERY = 0x0008;

        public enum TOKEN_INFORMATION_CLASS
        {
            TokenElevation = 20
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct TOKEN_ELEVATION
        {
            /// <summary>
            /// Nonzero means elevated; the struct stays a single int, so its size matches the
            /// length passed to GetTokenInformation.
            /// </summary>
            public int TokenIsElevated;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool GetTokenInformation(IntPtr tokenHandle, TOKEN_INFORMATION_CLASS tokenInformationClass,
            IntPtr tokenInformation, uint tokenInformationLength, out uint returnLength);

        /// <summary>
        /// The last Win32 error of a P/Invoke call on this thread. Managed, so it runs where kernel32 does not exist.
        /// </summary>
        public static int LastError()
        {
            // Meaningful only right after a call declared with SetLastError = true, because any
            // interop call in between can overwrite it.
            return Marshal.GetLastWin32Error();
        }
    }
}
