using System;
using System.Threading;

namespace SavapiNET
{
    using nint = System.IntPtr;

    /// <summary>
    /// What the service scans through: one scanner or a pool of them
    /// </summary>
    public interface IScanner
    {
        SavapiOptions Options { get; }
        event EventHandler<FileStatusEventArgs> OnReportFileStatus;
        event EventHandler<PreScanEventArgs> OnPreScan;
        event EventHandler<OpenArchiveEventArgs> OnArchiveOpen;
        void ScanDirectory(string directory);
        void ScanDirectory(string directory, string filter);
        void AbortScan();
    }

    /// <summary>
    /// One engine scanner instance: its options, its scans and the events the engine reports them through
    /// </summary>
    public class Scanner : IScanner, IDisposable
    {
        /// <summary>
        /// Held while scanners are told about an engine reload
        /// </summary>
        internal static Mutex globalMutex;
        /// <summary>
        /// Raised to every scanner user when the engine reload releases or reinitializes scanners
        /// </summary>
        public static EventHandler<ReloadEngineEventArgs> EngineReload;

        public ScannerUserData userData = new ScannerUserData();

        public event EventHandler<PreScanEventArgs> OnPreScan;
        public event EventHandler<FileStatusEventArgs> OnReportFileStatus;
        public event EventHandler<OpenArchiveEventArgs> OnArchiveOpen;
        public event EventHandler<OnAccessFileResultEventArgs> OnAccessFileResult;

        private nint savapi_fd;
        /// <summary>
        /// On-access instances belong to the engine, which releases them itself
        /// </summary>
        private readonly bool ownsInstance;
        /// <summary>
        /// Kept referenced for the life of the instance: the engine holds only a function pointer
        /// </summary>
        private readonly ScanCallback callback;

        public SavapiOptions Options { get; private set; }

        internal Scanner()
        {
            Savapi.CheckResult(NativeMethods.SAVAPI_create_instance(out savapi_fd));
            ownsInstance = true;
            callback = OnEngineCallback;
            Attach();
        }

        internal Scanner(ref nint savapi_fd)
        {
            this.savapi_fd = savapi_fd;
            callback = OnEngineCallback;
            Attach();
        }

        private void Attach()
        {
            Options = new SavapiOptions(savapi_fd);
            Savapi.CheckResult(NativeMethods.SAVAPI_register_callback(savapi_fd, callback));
        }

        internal static void CreateSyncStrctures()
        {
            globalMutex = new Mutex();
        }

        internal static void DisposeSyncStructures()
        {
            globalMutex?.Dispose();
            globalMutex = null;
        }

        /// <summary>
        /// Scans a file, reporting it through the events; returns the engine's status
        /// </summary>
        public Status ScanFile(string path)
        {
            return NativeMethods.SAVAPI_scan(savapi_fd, path, null);
        }

        public void ScanDirectory(string directory)
        {
            ScanDirectory(directory, null);
        }

        /// <summary>
        /// Scans every file under the directory whose name matches filter (a wildcard mask)
        /// </summary>
        public void ScanDirectory(string directory, string filter)
        {
            Status status = NativeMethods.SAVAPI_scan(savapi_fd, directory, filter);
            if (status != Status.Success)
                LoggingHelper.TraceMessage("ScanDirectory " + directory + ": " + status);
        }

        public void AbortScan()
        {
            Savapi.CheckResult(NativeMethods.SAVAPI_abort_scan(savapi_fd));
        }

        private int OnEngineCallback(CallbackEvent callbackEvent, string name, FileType type, uint level,
            ScanStatus answer, string malwareName, string malwareType, string message)
        {
            FileDetails details = new FileDetails { Name = name, Type = type, Level = level };
            switch (callbackEvent)
            {
                case CallbackEvent.PreScan:
                    OnPreScan.SafeInvoke(this, new PreScanEventArgs(new PreScanData { FileDetails = details }));
                    break;
                case CallbackEvent.ArchiveOpen:
                    OnArchiveOpen.SafeInvoke(this, new OpenArchiveEventArgs(new OpenArchiveData { FileDetails = details }));
                    break;
                case CallbackEvent.FileStatus:
                    OnReportFileStatus.SafeInvoke(this, new FileStatusEventArgs(new FileStatusData
                    {
                        ScanAnswer = answer,
                        FileDetails = details,
                        MalwareInfo = new MalwareInfo { Name = malwareName, Type = malwareType, Message = message }
                    }));
                    break;
                case CallbackEvent.OnAccessFileResult:
                    OnAccessFileResultEventArgs args = new OnAccessFileResultEventArgs(new OnAccessFileResult { Filename = name });
                    OnAccessFileResult.SafeInvoke(this, args);
                    return (int)args.OnAccessScanAction;
            }
            return 0;
        }

        public void Dispose()
        {
            if (ownsInstance && savapi_fd != nint.Zero)
                NativeMethods.SAVAPI_release_instance(savapi_fd);
            savapi_fd = nint.Zero;
        }
    }
}
