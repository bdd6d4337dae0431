using System;
using AvEngineCom;
using SavapiType;

namespace AvSrvEngine
{
    /// <summary>
    /// Unknown is -1 so every real scan kind stays at zero or above.
    /// </summary>
    public enum ScanTypes
    {
        /// <summary>
        /// Unknown scan type
        /// </summary>
        Unknown = -1,
        /// <summary>
        /// Quick scan
        /// </summary>       
        Quick = 0,
        /// <summary>
        /// Deep scan
        /// </summary>
        Deep = 1,
        /// <summary>
        /// Custom scan
        /// </summary>
        Custom = 2,
        /// <summary>
        /// Single file scan
        /// </summary>
        SingleFile = 3,
        /// <summary>
        /// Active Protection scan
        /// </summary>
        ActiveProtection = 4,
        QuickScan = Quick,
        FullScan = Deep,
        CustomScan = Custom,
        Invalid = Unknown,
    }

    /// <summary>
    /// Operations that can be left pending and run later.
    /// </summary>
    public enum PendingOperations
    {
        /// <summary>
        /// Pending database update
        /// </summary>
        UpdateDatabase = 0,
        /// <summary>
        /// Pending reload engine
        /// </summary>
        ReloadEngine = 1,
    }

    /// <summary>
    /// How a scan was started; values start at zero, with no Unknown member, unlike ScanTypes.
    /// </summary>
    public enum RunTypes
    {
        /// <summary>
        /// Active protection
        /// </summary>
        ActiveProtection = 0,
        /// <summary>
        /// Manual scan
        /// </summary>
        Manual = 1,
        /// <summary>
        /// Scheduler driven scan
        /// </summary>
        Scheduler = 2,
        /// <summary>
        /// Safe browsing
        /// </summary>
        SafeBrowsing = 3,
    }
}
