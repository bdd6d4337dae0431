using System;

namespace SavapiNET
{
    using nint = System.IntPtr;

    /// <summary>
    /// A scanned item
    /// </summary>
    [Serializable]
    public class FileDetails
    {
        public string Name;
        public FileType Type;
        /// <summary>
        /// Depth inside archives, 0 for the item given to the scan
        /// </summary>
        public uint Level;
    }

    [Serializable]
    public class MalwareInfo
    {
        public string Name;
        public string Type;
        public string Message;
        public uint Removable;
    }

    public class FileStatusData
    {
        public ScanStatus ScanAnswer;
        public FileDetails FileDetails;
        /// <summary>
        /// The scanner fills this for every file-status report, found or not; read ScanAnswer
        /// before trusting its strings.
        /// </summary>
        public MalwareInfo MalwareInfo;
    }

    public class PreScanData
    {
        public FileDetails FileDetails;
    }

    public class OpenArchiveData
    {
        public FileDetails FileDetails;
    }

    public class OnAccessFileResult
    {
        public string Filename;
    }

    public class ReportData
    {
        public string Data;
    }

    public class ReportProgressData
    {
        public string Message;
    }

    public class ErrorData
    {
        public FileDetails FileDetails;
        public int Code;
        public ErrorCategory Category;
        public ErrorLevel ErrorLevel;
    }

    /// <summary>
    /// What the user of a scanner keeps about its current item
    /// </summary>
    public class ScannerUserData
    {
        public bool malwareFound;
        public string malwareName;
    }

    public class SavapiUpdateProgress
    {
        public string Filename;
        public int PercentDone;
    }

    internal class OnAccessPtrScanners
    {
        /// <summary>
        /// Pairs an engine handle with the scanner that wraps it.
        /// </summary>
        public nint savapi_fd;
        public Scanner scanner;
    }

    /// <summary>
    /// These args hand handlers the data object itself, whose fields are public, so a change made
    /// by one handler is seen by the handlers after it in the same raise.
    /// </summary>
    public class FileStatusEventArgs : EventArgs
    {
        public FileStatusEventArgs(FileStatusData data) { FileStatusData = data; }
        public FileStatusData FileStatusData { get; private set; }
    }

    public class PreScanEventArgs : EventArgs
    {
        public PreScanEventArgs(PreScanData data) { PreScanData = data; }
        public PreScanData PreScanData { get; private set; }
    }

    public class OpenArchiveEventArgs : EventArgs
    {
        public OpenArchiveEventArgs(OpenArchiveData data) { OpenArchiveData = data; }
        public OpenArchiveData OpenArchiveData { get; private set; }
    }

    public class OnAccessFileResultEventArgs : EventArgs
    {
        public OnAccessFileResultEventArgs(OnAccessFileResult result) { OnAccessFileResult = result; }
        public OnAccessFileResult OnAccessFileResult { get; private set; }
        /// <summary>
        /// What the engine does with the access; a handler sets DenyAccess to block it
        /// </summary>
        public OnAccessScanAction OnAccessScanAction { get; set; }
    }

    public class OnAccessInstanceEventArgs : EventArgs
    {
        /// <summary>
        /// A public field: subscribers take this scanner and hook their handlers to its events.
        /// </summary>
        public Scanner scanner;

        /// <summary>
        /// An on-access instance was created: wraps it in a scanner for the subscribers
        /// </summary>
        public OnAccessInstanceEventArgs(ref nint savapi_fd) { scanner = new Scanner(ref savapi_fd); }

        /// <summary>
        /// Reuses a scanner that already exists; wrapping the same handle again would register a
        /// second callback on it.
        /// </summary>
        public OnAccessInstanceEventArgs(ref Scanner scanner) { this.scanner = scanner; }
    }

    public class ReloadEngineEventArgs : EventArgs
    {
        public ReloadEngineEventArgs(ReloadEvent e) { ReloadEvent = e; }
        public ReloadEvent ReloadEvent { get; private set; }
    }

    public class LoggerEventArgs : EventArgs
    {
        public LoggerEventArgs(LoggingLevel level, string message) { LoggingLevel = level; LogMessage = message; }
        public LoggingLevel LoggingLevel { get; private set; }
        public string LogMessage { get; private set; }
    }

    public class UpdateFinishedEventArgs : EventArgs
    {
        public UpdateFinishedEventArgs(UpdateResult result) { UpdateResult = result; }
        public UpdateResult UpdateResult { get; private set; }
    }

    public class ApcScanEventArgs : EventArgs
    {
        /// <summary>
        /// Left untyped; a subscriber must know what the raiser put here before casting.
        /// </summary>
        public object ApcScanResult { get; set; }
    }

    public class ReportScanDetailsEventArgs : EventArgs
    {
        public ReportData ReportScanDetails { get; set; }
    }

    public class ReportContentEventArgs : EventArgs
    {
        public ReportData ReportContentData { get; set; }
    }

    public class ReportProgressEventArgs : EventArgs
    {
        public ReportProgressData ReportProgressData { get; set; }
    }

    public class ErrorEventArgs : EventArgs
    {
        public ErrorData ErrorData { get; set; }
        public Exception Exception { get; set; }
        public string ErrorCode { get; set; }
    }
}
