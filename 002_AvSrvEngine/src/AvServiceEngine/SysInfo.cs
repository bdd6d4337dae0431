using System;

namespace AvServiceEngine
{
    /// <summary>
    /// Facts of the operating system the service runs on.
    /// </summary>
    public static class SysInfo
    {
        public static bool Is64BitOS => Environment.Is64BitOperatingSystem;

        public static bool IsWin10 => Environment.OSVersion.Version.Major >= 10;

        /// <summary>
        /// Windows 8 is version 6.2.
        /// </summary>
        public static bool IsEightAndAbove => Environment.OSVersion.Version >= new Version(6, 2);
    }
}
