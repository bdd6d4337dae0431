using System;

namespace SavapiNET
{
    /// <summary>
    /// Status of an engine call
    /// </summary>
    public enum Status
    {
        Success = 0,
        Busy,
        InvalidParameter,
        NotInitialized,
        AlreadyInitialized,
        FileNotFound,
        FileInaccessible,
        FileAlreadyScanning,
        Expired,
        NotEnoughRights_NApi2009_OADriverNotInitialized,
        Error
    }

    /// <summary>
    /// Verdict of the engine on a scanned item
    /// </summary>
    public enum ScanStatus
    {
        Clean = 0,
        Infected,
        Suspicious,
        Error,
        Deleted,
        Disinfected,
        NoScanNecessary,
        Unchecked
    }

    /// <summary>
    /// Kind of a scanned item: a file on disk, an archive, a self-extracting archive, or an item inside an archive
    /// </summary>
    public enum FileType
    {
        File = 0,
        Archive,
        Sfx,
        NonArchive
    }

    public enum Flags
    {
        None = 0
    }

    public enum LoggingLevel
    {
        None = 0,
        Error,
        Warning,
        Info,
        Debug
    }

    /// <summary>
    /// Option identifiers of the engine; the read-only ones are answered from the definitions
    /// </summary>
    public enum Options
    {
        SAVAPI_OPTION_ARCHIVE_SCAN = 1,
        SAVAPI_OPTION_ARCHIVE_MAX_COUNT,
        SAVAPI_OPTION_ARCHIVE_MAX_RATIO,
        SAVAPI_OPTION_ARCHIVE_MAX_REC,
        SAVAPI_OPTION_ARCHIVE_MAX_SIZE,
        SAVAPI_OPTION_HEUR_LEVEL,
        SAVAPI_OPTION_HEUR_MACRO,
        SAVAPI_OPTION_MAILBOX_SCAN,
        SAVAPI_OPTION_MIME_SCAN,
        SAVAPI_OPTION_PGP_SCAN,
        SAVAPI_OPTION_REPAIR,
        SAVAPI_OPTION_REPORT_ENCRYPTED_MIME,
        SAVAPI_OPTION_SCAN_MODE,
        SAVAPI_OPTION_PROGRESS_REPORT,
        SAVAPI_OPTION_SCAN_TIMEOUT,
        SAVAPI_OPTION_DETECT_SELECTABLE,
        SAVAPI_OPTION_TEMP_DIR,
        SAVAPI_OPTION_FPC,
        SAVAPI_OPTION_FPC_TIMEOUT,
        SAVAPI_OPTION_APC_FILE_EXT_POLICY,
        SAVAPI_OPTION_APC_FILE_EXT_CHECK_ONLY,
        // on-access
        SAVAPI_OPTION_OA_EXTENSIONS = 50,
        SAVAPI_OPTION_OA_EXCEPTED_FILES,
        SAVAPI_OPTION_OA_EXCEPTED_PROCESSES,
        SAVAPI_OPTION_OA_SCAN_AT_FILE_CHANGES,
        SAVAPI_OPTION_OA_SCAN_NETWORK_DRIVES,
        SAVAPI_OPTION_OA_CACHE_NETWORK_DRIVES,
        SAVAPI_OPTION_OA_SCAN_TIMEOUT,
        // read-only, answered by the engine
        SAVAPI_OPTION_PRODUCT_VERSION = 100,
        SAVAPI_OPTION_ENGINE_VERSION,
        SAVAPI_OPTION_VDF_VERSION,
        SAVAPI_OPTION_VDF_SIGNATURES,
        SAVAPI_OPTION_EXPIRE,
        SAVAPI_OPTION_MALWARE_NAMES_FILE
    }

    /// <summary>
    /// Heuristic detection level; names that mean the same level share its value
    /// </summary>
    public enum HeuristicDetectionLevels
    {
        LevelError = -1,
        Off = 0,
        Disable = Off,
        Lazy = 1,
        LevelVeryLow = Lazy,
        Normal = 2,
        LevelDefault = Normal,
        High = 3,
        LevelHigh = High
    }

    public enum ProtectionCloud
    {
        Disabled,
        Enabled
    }

    public enum OnAccessScan
    {
        Disabled,
        Enabled
    }

    public enum EngineReloadHandling
    {
        Automatic
    }

    public enum ReloadEvent
    {
        ReloadStarted,
        SignalReloadDone,
        ReleaseScannerForEngineReload,
        ReinitializeScanner
    }

    public enum OnAccessScanAction
    {
        AllowAccess = 0,
        DenyAccess = 1
    }

    /// <summary>
    /// Result of a definitions update; 0 is no result yet
    /// </summary>
    public enum UpdateResult
    {
        UpdateSuccess = 1,
        NotNeeded,
        Failed
    }

    public enum ErrorCategory
    {
        None
    }

    public enum ErrorLevel
    {
        None
    }
}
