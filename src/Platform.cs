/*
 * Detects the host OS once, in the static constructor: Windows by a backslash separator, Mac by
 * libc uname reporting "Darwin".
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Xamarin.Components {
    public static class Platform {

        public static readonly bool IsWindows;
        public static readonly bool IsMac;

        [DllImport("libc", EntryPoint = "uname")]
        private static extern int uname(IntPtr buf);

        static Platform ()
        {
            IsWindows = Path.DirectorySeparatorChar == '\\';
            IsMac = !IsWindows && IsRunningOnMac ();
        }

        static bool IsRunningOnMac ()
        {
            var buffer = IntPtr.Zero;
            try {
                // The large buffer holds the utsname struct; reading it as ANSI stops at the first
                // null, leaving only the system name. Any failure, such as missing libc, gives
                // false.
                buffer = Marshal.AllocHGlobal (8192);
                if (uname (buffer) == 0) {
                    string os = Marshal.PtrToStringAnsi (buffer);
                    return os == "Darwin";
                }
            }
            catch {
            }
            finally {
                if (buffer != IntPtr.Zero)
                    Marshal.FreeHGlobal (buffer);
            }
            return false;
        }
    }
}
