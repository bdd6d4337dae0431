using System.Text;

namespace SavapiNET
{
    /// <summary>
    /// The options of on-access (real-time) scanning, read from and written to the engine
    /// </summary>
    public class OnAccess
    {
        private static string Get(Options option)
        {
            StringBuilder buffer = new StringBuilder(4096);
            Savapi.CheckResult(NativeMethods.SAVAPI_OA_get(option, buffer, buffer.Capacity));
            return buffer.ToString();
        }

        private static void Set(Options option, string value)
        {
            Savapi.CheckResult(NativeMethods.SAVAPI_OA_set(option, value));
        }

        /// <summary>
        /// Extensions scanned on access, as ".exe;.doc"; empty scans every file
        /// </summary>
        public string ExtensionsList { get { return Get(Options.SAVAPI_OPTION_OA_EXTENSIONS); } set { Set(Options.SAVAPI_OPTION_OA_EXTENSIONS, value); } }
        public string ExceptedFiles { get { return Get(Options.SAVAPI_OPTION_OA_EXCEPTED_FILES); } set { Set(Options.SAVAPI_OPTION_OA_EXCEPTED_FILES, value); } }
        public string ExceptedProcesses { get { return Get(Options.SAVAPI_OPTION_OA_EXCEPTED_PROCESSES); } set { Set(Options.SAVAPI_OPTION_OA_EXCEPTED_PROCESSES, value); } }
        public bool ScanAtFileChanges { get { return SavapiOptions.ToBool(Get(Options.SAVAPI_OPTION_OA_SCAN_AT_FILE_CHANGES)); } set { Set(Options.SAVAPI_OPTION_OA_SCAN_AT_FILE_CHANGES, SavapiOptions.FromBool(value)); } }
        public bool ScanNetworkDrives { get { return SavapiOptions.ToBool(Get(Options.SAVAPI_OPTION_OA_SCAN_NETWORK_DRIVES)); } set { Set(Options.SAVAPI_OPTION_OA_SCAN_NETWORK_DRIVES, SavapiOptions.FromBool(value)); } }
        public bool CacheScanNetworkDrives { get { return SavapiOptions.ToBool(Get(Options.SAVAPI_OPTION_OA_CACHE_NETWORK_DRIVES)); } set { Set(Options.SAVAPI_OPTION_OA_CACHE_NETWORK_DRIVES, SavapiOptions.FromBool(value)); } }
        public uint ScanTimeout { get { return SavapiOptions.ToUInt(Get(Options.SAVAPI_OPTION_OA_SCAN_TIMEOUT)); } set { Set(Options.SAVAPI_OPTION_OA_SCAN_TIMEOUT, value.ToString()); } }
    }

    /// <summary>
    /// The cloud false-positive control, started with the engine when protection cloud is enabled
    /// </summary>
    public class FalsePositiveControl
    {
    }
}
