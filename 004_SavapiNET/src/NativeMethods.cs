using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SavapiNET
{
    using nint = System.IntPtr;

    /// <summary>
    /// The entry points of the native scanning engine (savapi.dll) and of kernel32 that the wrapper calls.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// The loader resolves this at the first call; a module of that name already loaded into
        /// the process, as through LoadLibrary, is the one used.
        /// </summary>
        private const string SavapiLibrary = "savapi.dll";

        /// <summary>
        /// CharSet.Ansi binds LoadLibraryA, so a path character outside the ANSI code page cannot
        /// be passed.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        internal static extern nint LoadLibrary(string path);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool FreeLibrary(nint module);

        [DllImport(SavapiLibrary, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_get_version(ref SAVAPI_version version);

        [DllImport(SavapiLibrary, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_engine_versions_get(ref SAVAPI_version engine, ref SAVAPI_version enginePack, ref SAVAPI_version vdf);

        /// <summary>
        /// The struct's strings are marshalled as ANSI pointers that live only for the call.
        /// </summary>
        [DllImport(SavapiLibrary, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_initialize(ref GlobalInitProperties properties);

        [DllImport(SavapiLibrary, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_uninitialize();

        [DllImport(SavapiLibrary, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_reload_engine();

        [DllImport(SavapiLibrary, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_reload_engine_ex(ref GlobalInitProperties properties);

        /// <summary>
        /// The marshaller holds the delegate only during this call; the caller must keep it
        /// referenced for as long as the engine may log.
        /// </summary>
        [DllImport(SavapiLibrary, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_set_log_callback(LogCallback callback, LoggingLevel level, int userData);

        [DllImport(SavapiLibrary, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_extract_malware_names(string directory);

        [DllImport(SavapiLibrary, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_APC_initialize(ref ApcInitData data);

        [DllImport(SavapiLibrary, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_APC_uninitialize();

        [DllImport(SavapiLibrary, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_OA_initialize(ref OnAccessInitData data);

        [DllImport(SavapiLibrary, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_OA_uninitialize();

        /// <summary>
        /// Both delegates must stay referenced while on-access instances can be created or
        /// released.
        /// </summary>
        [DllImport(SavapiLibrary, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_OA_create_instances(OnAccessInstanceCallback init, OnAccessInstanceCallback uninit);

        [DllImport(SavapiLibrary, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_OA_start_scan();

        [DllImport(SavapiLibrary, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_OA_stop_scan();

        [DllImport(SavapiLibrary, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_OA_set(Options option, string value);

        [DllImport(SavapiLibrary, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_create_instance(out nint savapi_fd);

        [DllImport(SavapiLibrary, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_release_instance(nint savapi_fd);

        /// <summary>
        /// As with every callback, the delegate must outlive the registration.
        /// </summary>
        [DllImport(SavapiLibrary, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_register_callback(nint savapi_fd, ScanCallback callback);

        [DllImport(SavapiLibrary, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_set(nint savapi_fd, Options option, string value);

        /// <summary>
        /// size is the StringBuilder's capacity in characters; the engine writes no more than that.
        /// </summary>
        [DllImport(SavapiLibrary, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_get(nint savapi_fd, Options option, StringBuilder buffer, int size);

        /// <summary>
        /// Scans a file, or every file under a directory whose name matches filter (all when null).
        /// </summary>
        [DllImport(SavapiLibrary, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_scan(nint savapi_fd, string path, string filter);

        [DllImport(SavapiLibrary, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_abort_scan(nint savapi_fd);
    }

    /// <summary>
    /// Cdecl must match the convention the engine calls back with; a mismatch corrupts the stack on
    /// x86.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void LogCallback(LoggingLevel level, string message, nint userData);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int OnAccessInstanceCallback(nint savapi_fd);

    /// <summary>
    /// What the engine reports about one scanned item; for <see cref="CallbackEvent.OnAccessFileResult"/>
    /// the return value is the <see cref="OnAccessScanAction"/>.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int ScanCallback(CallbackEvent callbackEvent, string name, FileType type, uint level,
        ScanStatus answer, string malwareName, string malwareType, string message);

    /// <summary>
    /// Declaration order gives 0 to 3, and these values must match the engine's event codes; do not
    /// reorder.
    /// </summary>
    internal enum CallbackEvent
    {
        PreScan,
        ArchiveOpen,
        FileStatus,
        OnAccessFileResult
    }

    /// <summary>
    /// Four ints, 16 bytes, filled in by the engine.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SAVAPI_version
    {
        public int major;
        public int minor;
        public int build_major;
        public int build_minor;
    }

    /// <summary>
    /// Field order and widths are the native layout; the strings go out as ANSI char pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct GlobalInitProperties
    {
        public uint ProgramType;
        public uint ApiMajorVersion;
        public uint ApiMinorVersion;
        public string EngineDirectoryPath;
        public string VdfDirectoryPath;
        public string KeyFileName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct ApcInitData
    {
        public ApcScanMode ScanMode;
        public string LibraryPath;
        public string CertificatePath;
        public uint BlackoutRetries;
        public uint BlackoutTimeout;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct OnAccessInitData
    {
        public uint scmPendingTime;
        public uint threadsNumber;
    }

    /// <summary>
    /// CheckOnly is 0, the only value, which is also ApcInitData.ScanMode's default.
    /// </summary>
    internal enum ApcScanMode
    {
        CheckOnly
    }
}
