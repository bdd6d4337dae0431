namespace SavapiNET
{
    /// <summary>
    /// The options of on-access (real-time) scanning, written to the engine
    /// </summary>
    public class OnAccess
    {
        private static void Set(Options option, string value)
        {
            Savapi.CheckResult(NativeMethods.SAVAPI_OA_set(option, value));
        }

        /// <summary>
        /// Extensions scanned on access, as ".exe;.doc"; empty scans every file
        /// </summary>
        public string ExtensionsList { set { Set(Options.SAVAPI_OPTION_OA_EXTENSIONS, value); } }
        public string ExceptedFiles { set { Set(Options.SAVAPI_OPTION_OA_EXCEPTED_FILES, value); } }
        public string ExceptedProcesses { set { Set(Options.SAVAPI_OPTION_OA_EXCEPTED_PROCESSES, value); } }
        public bool ScanAtFileChanges { set { Set(Options.SAVAPI_OPTION_OA_SCAN_AT_FILE_CHANGES, SavapiOptions.FromBool(value)); } }
        public bool ScanNetworkDrives { set { Set(Options.SAVAPI_OPTION_OA_SCAN_NETWORK_DRIVES, SavapiOptions.FromBool(value)); } }
        public bool CacheScanNetworkDrives { set { Set(Options.SAVAPI_OPTION_OA_CACHE_NETWORK_DRIVES, SavapiOptions.FromBool(value)); } }
        public uint ScanTimeout { set { Set(Options.SAVAPI_OPTION_OA_SCAN_TIMEOUT, value.ToString()); } }
    }

    /// <summary>
    /// The cloud false-positive control, started with the engine when protection cloud is enabled
    /// </summary>
    public class FalsePositiveControl
    {
    }
}
