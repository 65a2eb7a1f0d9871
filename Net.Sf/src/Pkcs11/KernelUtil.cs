/*
 * Detects the host platform from Environment.OSVersion; IsUnix is true on Unix and on macOS, and a
 * Unix report counts as macOS when /System/Library/CoreServices exists.
 */
using System;
using System.IO;

namespace Net.Sf.Pkcs11
{
    /// <summary>
    /// Tells which kind of system the process runs on.
    /// </summary>
    public static class KernelUtil
    {
        public static bool IsUnix
        {
            get { return Environment.OSVersion.Platform == PlatformID.Unix || IsMacOs; }
        }

        public static bool IsMacOs
        {
            get
            {
                return Environment.OSVersion.Platform == PlatformID.MacOSX ||
                       Environment.OSVersion.Platform == PlatformID.Unix && Directory.Exists("/System/Library/CoreServices");
            }
        }
    }
}
