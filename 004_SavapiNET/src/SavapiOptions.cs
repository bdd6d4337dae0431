using System;
using System.Globalization;
using System.Text;

namespace SavapiNET
{
    using nint = System.IntPtr;

    /// <summary>
    /// The options of one scanner instance, each read from and written to the engine
    /// </summary>
    public class SavapiOptions
    {
        private readonly nint savapi_fd;

        /// <summary>
        /// Holds only the handle and caches nothing, so every get asks the engine and every set
        /// writes at once.
        /// </summary>
        internal SavapiOptions(nint savapi_fd)
        {
            this.savapi_fd = savapi_fd;
        }

        public string SavapiGetString(Options option)
        {
            // The capacity goes to the engine as the size, so an answer is cut at 4096 characters.
            StringBuilder buffer = new StringBuilder(4096);
            Savapi.CheckResult(NativeMethods.SAVAPI_get(savapi_fd, option, buffer, buffer.Capacity));
            return buffer.ToString();
        }

        public void SavapiSetString(Options option, string value)
        {
            Savapi.CheckResult(NativeMethods.SAVAPI_set(savapi_fd, option, value));
        }

        // An option the engine holds no value for reads as 0 / false.
        internal static uint ToUInt(string value) { uint.TryParse(value, out uint result); return result; }
        /// <summary>
        /// Only "1" is true; "true", "yes" or an empty answer read as false.
        /// </summary>
        internal static bool ToBool(string value) { return value == "1"; }
        internal static string FromBool(bool value) { return value ? "1" : "0"; }

        private uint GetUInt(Options option) { return ToUInt(SavapiGetString(option)); }
        private void SetUInt(Options option, uint value) { SavapiSetString(option, value.ToString()); }
        private bool GetBool(Options option) { return ToBool(SavapiGetString(option)); }
        private void SetBool(Options option, bool value) { SavapiSetString(option, FromBool(value)); }

        /// <summary>
        /// The engine gives dates as yyyyMMdd; none means no licence, not one that never expires
        /// </summary>
        private DateTime GetDate(Options option)
        {
            DateTime date;
            // Exactly eight digits parse; any other form or an empty answer gives
            // DateTime.MinValue.
            return DateTime.TryParseExact(SavapiGetString(option), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                ? date : DateTime.MinValue;
        }

        /// <summary>
        /// Each get and each set is one engine call whose result goes through CheckResult.
        /// </summary>
        public bool ScanArchive { get { return GetBool(Options.SAVAPI_OPTION_ARCHIVE_SCAN); } set { SetBool(Options.SAVAPI_OPTION_ARCHIVE_SCAN, value); } }
        public uint ArchiveMaxCount { get { return GetUInt(Options.SAVAPI_OPTION_ARCHIVE_MAX_COUNT); } set { SetUInt(Options.SAVAPI_OPTION_ARCHIVE_MAX_COUNT, value); } }
        public uint ArchiveMaxRatio { get { return GetUInt(Options.SAVAPI_OPTION_ARCHIVE_MAX_RATIO); } set { SetUInt(Options.SAVAPI_OPTION_ARCHIVE_MAX_RATIO, value); } }
        public uint ArchiveMaxRecursion { get { return GetUInt(Options.SAVAPI_OPTION_ARCHIVE_MAX_REC); } set { SetUInt(Options.SAVAPI_OPTION_ARCHIVE_MAX_REC, value); } }
        public uint ArchiveMaxSize { get { return GetUInt(Options.SAVAPI_OPTION_ARCHIVE_MAX_SIZE); } set { SetUInt(Options.SAVAPI_OPTION_ARCHIVE_MAX_SIZE, value); } }

        public HeuristicDetectionLevels HeuristicLevel
        {
            // An answer that is not a number reads as 0, cast to the enum even when no member has
            // that value.
            get { int.TryParse(SavapiGetString(Options.SAVAPI_OPTION_HEUR_LEVEL), out int level); return (HeuristicDetectionLevels)level; }
            // Written as the member's number, not its name.
            set { SavapiSetString(Options.SAVAPI_OPTION_HEUR_LEVEL, ((int)value).ToString()); }
        }

        public bool HeuristicMacroDetection { get { return GetBool(Options.SAVAPI_OPTION_HEUR_MACRO); } set { SetBool(Options.SAVAPI_OPTION_HEUR_MACRO, value); } }
        public bool MailboxScan { get { return GetBool(Options.SAVAPI_OPTION_MAILBOX_SCAN); } set { SetBool(Options.SAVAPI_OPTION_MAILBOX_SCAN, value); } }
        public bool MimeScan { get { return GetBool(Options.SAVAPI_OPTION_MIME_SCAN); } set { SetBool(Options.SAVAPI_OPTION_MIME_SCAN, value); } }
        public bool PgpScan { get { return GetBool(Options.SAVAPI_OPTION_PGP_SCAN); } set { SetBool(Options.SAVAPI_OPTION_PGP_SCAN, value); } }
        public bool Repair { get { return GetBool(Options.SAVAPI_OPTION_REPAIR); } set { SetBool(Options.SAVAPI_OPTION_REPAIR, value); } }
        public bool ReportEncryptedMime { get { return GetBool(Options.SAVAPI_OPTION_REPORT_ENCRYPTED_MIME); } set { SetBool(Options.SAVAPI_OPTION_REPORT_ENCRYPTED_MIME, value); } }
        /// <summary>
        /// Strings pass as they are, with no check of their form.
        /// </summary>
        public string ScanMode { get { return SavapiGetString(Options.SAVAPI_OPTION_SCAN_MODE); } set { SavapiSetString(Options.SAVAPI_OPTION_SCAN_MODE, value); } }
        public bool ScanProgress { get { return GetBool(Options.SAVAPI_OPTION_PROGRESS_REPORT); } set { SetBool(Options.SAVAPI_OPTION_PROGRESS_REPORT, value); } }
        public uint ScanTimeout { get { return GetUInt(Options.SAVAPI_OPTION_SCAN_TIMEOUT); } set { SetUInt(Options.SAVAPI_OPTION_SCAN_TIMEOUT, value); } }
        public string SelectableDetect { get { return SavapiGetString(Options.SAVAPI_OPTION_DETECT_SELECTABLE); } set { SavapiSetString(Options.SAVAPI_OPTION_DETECT_SELECTABLE, value); } }
        public string TempDirectory { get { return SavapiGetString(Options.SAVAPI_OPTION_TEMP_DIR); } set { SavapiSetString(Options.SAVAPI_OPTION_TEMP_DIR, value); } }
        public bool Fpc { get { return GetBool(Options.SAVAPI_OPTION_FPC); } set { SetBool(Options.SAVAPI_OPTION_FPC, value); } }
        public uint FpcTimeout { get { return GetUInt(Options.SAVAPI_OPTION_FPC_TIMEOUT); } set { SetUInt(Options.SAVAPI_OPTION_FPC_TIMEOUT, value); } }
        public string ApcFileExtensionsPolicy { get { return SavapiGetString(Options.SAVAPI_OPTION_APC_FILE_EXT_POLICY); } set { SavapiSetString(Options.SAVAPI_OPTION_APC_FILE_EXT_POLICY, value); } }
        public string ApcFileExtensionsCheckOnly { get { return SavapiGetString(Options.SAVAPI_OPTION_APC_FILE_EXT_CHECK_ONLY); } set { SavapiSetString(Options.SAVAPI_OPTION_APC_FILE_EXT_CHECK_ONLY, value); } }

        public Version SavapiVersion { get { return new Version(SavapiGetString(Options.SAVAPI_OPTION_PRODUCT_VERSION)); } }
        public Version SavapiEngineVersion { get { return new Version(SavapiGetString(Options.SAVAPI_OPTION_ENGINE_VERSION)); } }
        public Version VdfVersion { get { return new Version(SavapiGetString(Options.SAVAPI_OPTION_VDF_VERSION)); } }
        public uint VdfNumberOfSignatures { get { return GetUInt(Options.SAVAPI_OPTION_VDF_SIGNATURES); } }
        public DateTime SavapiExpirationData { get { return GetDate(Options.SAVAPI_OPTION_EXPIRE); } }
        public DateTime VdfExpirationData { get { return GetDate(Options.SAVAPI_OPTION_EXPIRE); } }
    }

    /// <summary>
    /// Options of the engine as a whole
    /// </summary>
    internal class SavapiGlobalOptions
    {
    }
}
