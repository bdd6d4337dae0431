using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Microsoft.Win32;
using AvServiceEngine;
using AvServiceEngine.Util;
using AvServiceEngine.ElamWrapper;
using AvSrvEngine.Util;
using Setup;
using SavapiNET;
using ErrorEventArgs = SavapiNET.ErrorEventArgs;

namespace AvSrvEngine
{
	/// <summary>
	/// Service that provides functions of AVIRA core engine. It inherits IAvServiceEng to enable NamedPipe communication with guest process.
	/// </summary>
	[CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple)]
	[ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = true, InstanceContextMode = InstanceContextMode.PerSession)]
    public class AvServiceEng : IAvServiceEng
    {
        /// <summary>
        /// Port of the loopback net.tcp endpoint that ConnectHost builds; it is static, so a host
        /// recreated by restart_host listens on the same port.
        /// </summary>
        public static int HostPort = 8766;
        /// <summary>
        /// The process-wide service host. ProcessCommand's restart_host closes it and ConnectHost
        /// replaces it; Close closes it and sets it to null.
        /// </summary>
        public static ServiceHost Host;
	    /// <summary>
	    /// Number of scanner instances CreateNewScanner asks for. It is only set here, to 1, so
	    /// IsScannerPool is false and a single engine scanner is created.
	    /// </summary>
	    private int _scannerInstanceCount = 1;
		#region private properties

		#region read and initialize only (multi-thread)

		/// <summary>
		/// List of file system watchers that observes FileSystemWatcherEx.All event on all NTFS drives.
		/// </summary>
		private static List<FileSystemWatcherEx> FileWatchers;
        
		/// <summary>
		/// Instance Id that subscribers are registered with. Used to uniquely identify client and should not be mixed with PID.
		/// </summary>
		private static Guid InstanceId;

		/// <summary>
		/// Current history file that represents currently loaded edition of history.
		/// </summary>
		private static HistoryFile HistoryFile;

		/// <summary>
		/// History that holds all of the completed scans and their results.
		/// </summary>
		private static History History = new History(SavapiHelper.HistoryFolder);

		/// <summary>
		/// Object that holds quarantined items.
		/// </summary>
		private static Quarantine Quarantine;

		/// <summary>
		/// Object that holds paths to excluded items
		/// </summary>
	    private static AlwaysAllowed _alwaysAllowedList;

	    #endregion

		#region accessed both at initialize and automatically or in commands over named pipe (multi-thread)

		/// <summary>
		/// State of AV. Some operations are not allowed while this value is != Idle
		/// </summary>
		private static volatile SavapiHelper.SavapiState State = SavapiHelper.SavapiState.SavapiInitializing;
		private static volatile bool IsApBusy;
		public static volatile bool IsApEnabled;

		private static volatile bool IsTimerBusy = false;
		private static volatile bool IsScanInProgress = false;
		/// <summary>
		/// DispatchScanResults keeps polling ScanDataQueue until this flag is set and the queue is
		/// empty.
		/// </summary>
		private static volatile bool IsThreadQueueFinished = false;
		/// <summary>
		/// Counts pre-scan events in the current folder scan. ScanFolder resets it to 0, and
		/// OnScannerPreScan forwards an event only when the count is a multiple of 13 before
		/// incrementing it, so the 1st, 14th and 27th events reach the client.
		/// </summary>
		private static volatile uint Counter = 0;

		#endregion

		#region write only (main-thread)

		/// <summary>
		/// Handle used to lock access to AV databases while they are being updated. In such case, Lock() returns false.
		/// </summary>
		private static FileStream LockHandle;
		
		/// <summary>
		/// Handle used to block file deletion while service is loaded to keep track of running instances via persistant API.
		/// </summary>
		private static FileStream StatusFile;

		/// <summary>
		/// Watches for command files and calls ProcessCommand for each one; EngineReloaded also
		/// uses it to leave an update_gui command when no client is connected.
		/// </summary>
		private static CommandWatcher CommandWatcher;
        #endregion

        #endregion

        /// <summary>
        /// Download folders last sent by the client through SetDownloadFolderPath; a null list
        /// leaves the previous array in place.
        /// </summary>
        private static string[] DownloadFolders;

		#region private fields

        /// <summary>
        /// Updater of the last UpdateDatabase call, kept so that CancelUpdate and
        /// IsUpdateProgressActive can reach it.
        /// </summary>
        private static volatile Updater _updater = null;

		/// <summary>
		/// Scanner of this session's folder scan: CreateNewScanner builds it at the start of each
		/// ScanFolder and ScanFinished disposes it.
		/// </summary>
		private IScanner _scanner;

        /// <summary>
        /// When true, NeedNewScanner asks for the current scanner to be replaced; CreateNewScanner
        /// clears it again.
        /// </summary>
        private bool _shouldCreateNewScanner = false;

        private static bool _skipUpdateCheckOnFirstRun = false;


        /// <summary>
        /// Extension list for on-access scanning, rebuilt by both SetOptions overloads; it is an
        /// empty string when Settings.ScanAllFiles is set. Connect and the path-based SetOptions
        /// hand it to the on-access extension list.
        /// </summary>
        private static string ActiveExtensions;



        /// <summary>
        /// Infected findings from the engine's on-access scanners that wait to be written as report
        /// files. OnScannerInitCallback replaces the collection each time an on-access scanner is
        /// initialized.
        /// </summary>
        private static BlockingCollection<FileStatusData> _infectedFilesAp;
        /// <summary>
        /// Source of Token for the two watcher consumer loops. Connect and InitializeWatchers each
        /// create a new one, and Close cancels it.
        /// </summary>
        private CancellationTokenSource _cancellationToken;
        /// <summary>
        /// Paths from the watchers that wait to be scanned; SendFilesToScanner consumes them.
        /// </summary>
        private readonly BlockingCollection<string> _watcherFileCollection = new BlockingCollection<string>(new NoDuplicatesConcurrentQueue<string>());
        /// <summary>
        /// Paths that are queued or being scanned. OnActiveProtectionEvent puts a path here first
        /// and queues it for scanning only if this collection accepts it; SendFilesToScanner
        /// removes it shortly after the scan, so watcher events for the same file in that window
        /// queue nothing.
        /// </summary>
        private readonly BlockingCollection<string> _blockFileCollection = new BlockingCollection<string>(new NoDuplicatesConcurrentQueue<string>());
        /// <summary>
        /// Paths that could not be opened exclusively; RemoveFilesInUseFromCollection gives each
        /// one a single delayed retry.
        /// </summary>
        private readonly BlockingCollection<string> _fileInUseCollection = new BlockingCollection<string>(new NoDuplicatesConcurrentQueue<string>());
        private readonly BlockingCollection<string> _blockRestoreFileCollection = new BlockingCollection<string>(new NoDuplicatesConcurrentQueue<string>());
        

        /// <summary>
        /// Findings of the current folder scan, consumed by RemoveScannerFoundFilesFromCollection.
        /// ScanFolder creates a new collection for each scan, and ScanFinished sets it to null
        /// after draining it.
        /// </summary>
        private BlockingCollection<FileStatusData> _infectedFiles = new BlockingCollection<FileStatusData>(new NoDuplicatesConcurrentQueue<FileStatusData>());
        /// <summary>
        /// Names already reported in the current folder scan. ReportFileStatusData queues a finding
        /// only when this collection accepts its name. ScanFinished sets it to null, after which no
        /// finding is queued.
        /// </summary>
        private BlockingCollection<string> _malwareFoundFilePath = new BlockingCollection<string>(new NoDuplicatesConcurrentQueue<string>());


        /// <summary>
        /// Token of the watcher consumer loops; it is replaced whenever _cancellationToken is
        /// recreated.
        /// </summary>
        public CancellationToken Token = new CancellationToken();
        /// <summary>
        /// Token of RemoveScannerFoundFilesFromCollection. ScanFolder takes it from _scannerToken,
        /// which ScanFinished cancels.
        /// </summary>
        public CancellationToken TokenScanner = new CancellationToken();
        private CancellationTokenSource _scannerToken;


        /// <summary>
        /// Start-up argument given to Connect; "wscenable" and "wscdisable" change
        /// Settings.ApEnabled before on-access scanning is switched on or off.
        /// </summary>
        private string _argument;

        /// <summary>
        /// Name of the first archive opened in the current folder scan; ReportFileStatusData
        /// reports entries inside it under this name.
        /// </summary>
        private string ArchiveName;
        /// <summary>
        /// Names of archives opened after ArchiveName, each preceded by a backslash. They are put
        /// in front of entry names in pre-scan messages.
        /// </summary>
        private string SubArchiveName;
        private string ArchiveNameAp;
        private string SubArchiveNameAp;

        private int _count = 0;

        /// <summary>
        /// Observable state shared by all sessions; AvStates_PropertyChanged relays its property
        /// changes to the client.
        /// </summary>
        private static AvStates _avStates;

        /// <summary>
        /// Copy of AvStates.StatusInitialize, refreshed on every AvStates property change.
        /// </summary>
        public static volatile bool EngineInitialized;

        /// <summary>
        /// Sequence for on-access archive scanning. ScannerOnArchiveOpen replaces the whole queue
        /// for each archive, so its head is the archive opened last, and findings inside that
        /// archive are reported under its name.
        /// </summary>
        private static ConcurrentQueue<string> _concurrentQueueSequence;
        #endregion


		#region public properties

		/// <summary>
		/// Object that holds scan options.
		/// </summary>
		public static ScannerOptions Settings = new ScannerOptions();

        /// <summary>
        /// Channel to the subscribed client; the notifiers check IsOpen before calling Subscriber.
        /// </summary>
        public static CommunicationManager CommMgr = new CommunicationManager();

        /// <summary>
        /// List of operations that are scheduled to be executed after current scan.
        /// When service is running scan, this list holds operations that are called just before/while scan is in progress. These operations cannot be executed
        /// while scan is in progress and should be paused until scan completes - engine operations (reload engine, update engine and options) are queued 
        /// until scan completes.
        /// </summary>
        private static ConcurrentQueue<PendingOperations> PendingOperationsQueue = new ConcurrentQueue<PendingOperations>();

        private static ConcurrentQueue<string> ApQueue = new ConcurrentQueue<string>();
        private static List<WaitingFileData> WaitingFiles = new List<WaitingFileData>();
        private static ConcurrentQueue<string> ApRepeatQueue = new ConcurrentQueue<string>();
        private static ConcurrentQueue<string> ApRepeated = new ConcurrentQueue<string>();
        private static ConcurrentQueue<string> ApDownloadQueue = new ConcurrentQueue<string>();
        /// <summary>
        /// Findings queued by OnReportArchiveStatusDataRegular and sent to the client by
        /// DispatchScanResults.
        /// </summary>
        private static ConcurrentQueue<FileStatusData> ScanDataQueue = new ConcurrentQueue<FileStatusData>();
        private static ConcurrentQueue<string> FilesToScanQueue = new ConcurrentQueue<string>();

        /// <summary>
        /// Replays PendingOperationsQueue. Connect attaches the handler and sets a 5000 ms
        /// interval, Subscribe and InitializeEngine start it, UnSubscribe stops it, and Close stops
        /// it and sets it to null.
        /// </summary>
        private static System.Timers.Timer pendingOperationsTimer = new System.Timers.Timer();

		/// <summary>
		/// Object that holds log file. Each instance of object increments file name (Log.txt, Log.001.txt, Log.002.txt, ...).
		/// </summary>
        public static Log Log = new Log(SavapiHelper.LogPath, Environment.UserInteractive);

		/// <summary>
		/// Path to file that is used to determine if core engine desides to lock database files.
		/// </summary>
		public static readonly string LockFilePath = Setup.Installation.AppData + "\\s_lock";

        /// <summary>
        /// Path to file that is used to determine if core engine desides to lock database files.
        /// </summary>
        public static readonly string CleanLockFilePath = Setup.Installation.AppData + "\\c_lock";

		/// <summary>
		/// Path to file that determines current state of service. It is deleted when process is terminated so it provides automated maintance of
		/// confirming if service is running.
		/// </summary>
		public static readonly string StatusFilePath = Setup.Installation.AppData + "\\avstate.bin";

        public static readonly string ApStatusFilePath = Setup.Installation.AppData + "\\apstate.bin";

		/// <summary>
		/// Path to file that is used to persist collection of files that were found infected by latest completed scan.
		/// </summary>
		public static readonly string LastScanHistoryFilePath = Setup.Installation.AppData + "\\scanstats.bin";

		/// <summary>
		/// Path to file that is used to persist collection of Download folders.
		/// </summary>
		public static readonly string DownloadFolderListPath = Setup.Installation.AppData + "\\dwndirs.list";

		#endregion

		/// <summary>
		/// True when the major version is 5 and the minor version is 0 to 2.
		/// OnActiveProtectionEvent then ignores the restore folder under System Volume Information.
		/// </summary>
		private static bool IsXP = Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor < 3;

		#region private methods

        private static Dictionary<Scanner, string> ScannedArchive = new Dictionary<Scanner, string>();
        private static Dictionary<Scanner, string> ScannedArchiveAp = new Dictionary<Scanner, string>();

	    /// <summary>
	    /// Once Connect enables it, fires every 413579 ms (about 6 minutes 54 seconds) and sends a
	    /// keep-alive message to the client.
	    /// </summary>
	    private readonly System.Timers.Timer _keepAliveTimer = new System.Timers.Timer(413579);

        private readonly HashSet<int> _ignoreHashSet = new HashSet<int>();

        /// <summary>
        /// Serializes SavapiHelper.ScanArchive calls made from on-access archive-open events,
        /// across all sessions because it is static.
        /// </summary>
        private static object _lockAp = new object();

        /// <summary>
        /// Receives the state returned when WOW64 file-system redirection is turned off. Code that
        /// touches paths turns redirection off first, so a 32-bit process sees the real system
        /// folders rather than the redirected ones.
        /// </summary>
        public static IntPtr Wow64Value = IntPtr.Zero;

	    /// <summary>
	    /// Win32 call that turns off WOW64 file-system redirection for the calling thread; the
	    /// reference parameter receives the previous redirection state.
	    /// </summary>
	    [DllImport("kernel32.dll", EntryPoint = "Wow64DisableWow64FsRedirection", SetLastError = true)]
	    public static extern bool Wow64DisableWow64FsRedirection(ref IntPtr ptr);

        /// <summary>
        /// Turns off redirection through the direct P/Invoke and logs a failure instead of
        /// throwing; the result and the previous state are discarded.
        /// </summary>
        private static void DisableRedirection()
        {
            try
            {
                var ptr = new IntPtr();
                Wow64DisableWow64FsRedirection(ref ptr);
            }
            catch (Exception ex)
            {
                Log.Write(ex.StackTrace);
            }
        }

        /// <summary>
        /// Initializes core engine.
        /// </summary>
        public void InitializeEngine(bool skipCheckForUpdates)
        {
            // Redirection is turned off through both the interop helper and the direct call before
            // the engine loads any files.
            Wow64Interop.DisableWow64FSRedirection(ref Wow64Value);
            DisableRedirection();

            // A new AvStates is hooked up before any state change, so its property changes reach
            // the client. StatusInitialize stays false until Connect has finished.
            _avStates = new AvStates();
            _avStates.PropertyChanged += AvStates_PropertyChanged;
            _avStates.StatusInitialize = false;
            
            Log.Write("Initializing engine...");
            Log.Write("Initializing engine started at " + DateTime.Now);

            var initializeTimer = Stopwatch.StartNew();

            // Clients see SavapiInitializing while the engine starts.
            State = SavapiHelper.SavapiState.SavapiInitializing;
            OnAvStateChanged();

            // Limit for engine restarts after a FileNotFound error: at most three attempts, one
            // second apart.
            int reloadRetries = 3;
            try
            {
                // Initialization failures arrive as SavapiException. Each handled code below tries
                // to recover, and any other code is rethrown.
                SavapiHelper.InitializeSavapi();
            }
            catch (SavapiException eex)
            {
                Log.Write("ERROR INITIALIZING SAVAPI: " + eex.Message);
                

                switch (eex.Code)
                {
                    // Expired license: a new key is fetched and initialization is tried again; if
                    // the engine still reports the license as expired, the backed-up key is put
                    // back.
                    case SavapiNET.Status.Expired:
                        DownloadAndInstallNewLicense(false);
                        try
                        {
                            SavapiHelper.InitializeSavapi();
                        }
                        catch (SavapiException s)
                        {
                            if (s.Code == Status.Expired)
                            {
                                RestoreOldKey();
                            }
                        }
                        break;
                    case SavapiNET.Status.FileNotFound:
                        // The loop stops at the first restart that doesn't throw. If all three
                        // attempts fail, three errors are logged and about three seconds are spent
                        // sleeping.
                        while (reloadRetries > 0)
                        {
                            try
                            {
                                Savapi.RestartEngine();
                                break;
                            }
                            catch (SavapiException err)
                            {
                                Log.Write(string.Format("ERROR RELOADING ENGINE (retry = {0}): {1}", reloadRetries, err.Message));
                                System.Threading.Thread.Sleep(1000);
                                reloadRetries--;
                            }
                        }
                        
                        break;
                    // Missing driver rights: if the helper folder contains the setup tool, it is
                    // run with "install" and given about 2.2 seconds. The engine is then
                    // uninitialized and the flag cleared, and the check below turns that into the
                    // Error state.
                    case Status.NotEnoughRights_NApi2009_OADriverNotInitialized:
                        if (!string.IsNullOrWhiteSpace(SavapiHelper.MotifLibFolder))
                        {
                            if (File.Exists(Path.Combine(SavapiHelper.MotifLibFolder, "ams_setup.exe")))
                            {
                                InstallDriver(Path.Combine(SavapiHelper.MotifLibFolder, "ams_setup.exe"), "install");
                                System.Threading.Thread.Sleep(2222);
                            }

                            try
                            {
                                Savapi.Uninitialize();
                            }
                            catch(Exception ex)
                            {
                                Log.Write("Uninitialize OADrivers ex ..." + ex.StackTrace);
                            }
                            SavapiHelper.IsSavapiInitialized = false;
                            Log.Write("Uninitialize OADrivers reload...");
                        }
                        break;

                    // Already initialized: the engine is uninitialized and the flag cleared, and
                    // the check below turns that into the Error state.
                    case Status.AlreadyInitialized:
                        Log.Write("Status.AlreadyInitialized...");

                        try
                        {
                            Savapi.Uninitialize();
                        }
                        catch (Exception ex)
                        {
                            Log.Write("Uninitialize ex ..." + ex.StackTrace);
                        }
                        SavapiHelper.IsSavapiInitialized = false;
                        Log.Write("Uninitialize reload...");


                        break;
                    // Any other code ends start-up by rethrowing the exception to the caller.
                    default:

                        Log.Write("Throwing exception: " + eex.Message);
                        throw eex;
                }
            }

            // When the helper recorded an error that didn't throw, State still moves to
            // SavapiInitialized and is broadcast.
            if (SavapiHelper.LastOccuredError == null)
            {
                Console.WriteLine("INITIALIZE OK");
            }
            else
            {
                Console.WriteLine("INITIALIZE: {0}", SavapiHelper.LastOccuredError);
                State = SavapiHelper.SavapiState.SavapiInitialized;
                OnAvStateChanged();
            }

            // Without an initialized engine nothing else is hooked up. State becomes Error and the
            // method returns, so no reload handler, key check or pending-operations timer is set
            // up.
            if (!SavapiHelper.IsSavapiInitialized)
            {     
                State = SavapiHelper.SavapiState.Error;
                OnAvStateChanged();
                return;
            }

			// Reload notifications move State through ReloadingEngine and ReloadEngineEnded to
			// Started.
			Savapi.EngineReloaded += EngineReloadedEvent;
            // The license expiry is checked now, which may download a new key.
            KeyExpiration();
            
			if (pendingOperationsTimer != null)
			{
				// Starts replaying queued updates and reloads; Connect attaches the timer's
				// handler and sets its 5000 ms interval.
				pendingOperationsTimer.Start();
			}
            Log.Write("Initializing engine finished at " + DateTime.Now);
            initializeTimer.Stop();
            Log.Write("Initializing elapsed " + (int)initializeTimer.Elapsed.TotalSeconds + " sec");
        }

        /// <summary>
        /// Runs the given executable elevated (runas verb) and hidden, and waits up to 9999 ms for
        /// it to exit. A failure to start it is logged and swallowed.
        /// </summary>
        public static void InstallDriver(string filePath, String args)
        {
            try
            {
                Process p = Process.Start(new ProcessStartInfo()
                {
                    Verb = "runas",
                    Arguments = args,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    FileName = filePath
                });
                if (p != null)
                {
                    p.WaitForExit(9999);
                }
            }
            catch (System.Exception err)
            {
                Logger.Write("MainWindow.PSIdmc():", 2081, err.Message, err.StackTrace);
            }
        }

        private static void KeyExpiration()
        {
            try
            {
                // GetKeyExpiration is called twice, once to test and once to read the value. A
                // blank result means there is no date, and the method returns below.
                var keyEx = !string.IsNullOrWhiteSpace(Savapi.GetKeyExpiration()) ? Savapi.GetKeyExpiration() : string.Empty;

                // format and convert date object string to datetime
                var provider = new CultureInfo("en-US", true);
                if (string.IsNullOrWhiteSpace(keyEx))
                {
                    return;
                }
                
                // The expiration arrives as an eight-digit year-month-day string. Any other format
                // throws FormatException, which the outer catch logs.
                var expirationDate = DateTime.ParseExact(keyEx, "yyyyMMdd", provider);

                var formatedDate = expirationDate.ToString("yyyy-MM-dd");

                // key date - check if date has passed the expiration date
                Log.Write("KeyExp: " + formatedDate);
                var today = DateTime.Today;
                // The result is negative when the expiration is earlier than today; only that case
                // downloads a new license, while equal and later dates are only logged.
                int result = DateTime.Compare(expirationDate, today);
                string relationship;

                if (result < 0)
                {
                    relationship = "date has passed the expiration date";
                    DownloadAndInstallNewLicense(false);
                }
                else if (result == 0)
                {
                    relationship = "date is an expiration date";
                }
                else
                {
                    relationship = "date is before the expiration date";
                }

                Log.Write("Key relationship",
                    string.Format("{0} {1} {2}", today.ToShortDateString(), relationship, expirationDate.ToShortDateString()));
			}
			catch (Exception ex)
			{
				Log.Write("KeyExp Ex: " + ex.StackTrace);
			}
        }

        /// <summary>
        /// Public entry for one license refresh; DownloadAndInstallNewLicense retries the download
        /// once if it fails.
        /// </summary>
        public static void DownloadNewLicense()
        {
            Log.Write("Initializing DownloadNewLicense ");
            DownloadAndInstallNewLicense(false);
        }

        /// <summary>
        /// Asks the back office whether a new license exists and installs it. The label, mark and
        /// app version are posted as a form; a reply of exactly "1" means a new key exists. The key
        /// is downloaded into the quarantine folder and the current key is backed up, and only then
        /// does WriteNewKey move the download over it. Any exception leads to one repeat call with
        /// secondTime set, so there are at most two attempts.
        /// </summary>
        private static void DownloadAndInstallNewLicense(bool secondTime)
        {
            WebRequest webRequest = WebRequest.Create(SavapiNET.Savapi.BackofficeLink);
            string postData = string.Format("avr=1&newlicense=1&labelid={0}&mark={1}&appver={2}",
                Savapi.LabelId, Savapi.Mark, Savapi.AppVer);

            byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(postData);
            webRequest.Method = "POST";
            webRequest.Timeout = 5000;
            webRequest.ContentType = "application/x-www-form-urlencoded";
            webRequest.ContentLength = byteArray.Length;

            try
            {
                Stream dataStream = webRequest.GetRequestStream();
                dataStream.Write(byteArray, 0, byteArray.Length);
                using (var webResponse = webRequest.GetResponse())
                using (Stream responseStream = webResponse.GetResponseStream())
                using (StreamReader reader = new StreamReader(responseStream))
                {
                    string result = reader.ReadToEnd();

                    // Any reply other than "1" leaves the current key untouched.
                    if (result != "1")
                    {
                        return;
                    }

                    // A leftover download is removed first; if it can't be deleted, the update
                    // stops.
                    var tempFile = Path.Combine(SavapiHelper.QuarantineFolder, "HBEDV.KEY");
                    if (File.Exists(tempFile))
                    {
                        try
                        {
                            File.Delete(tempFile);
                        }
                        catch (Exception)
                        {
                            return;
                        }
                    }

                    WebClient webClient = new WebClient();
                    webClient.DownloadFile(SavapiNET.Savapi.LicenseLink, tempFile);
                    
                    if (!File.Exists(tempFile))
                    {
                        return;
                    }

                    // The backup is tried twice. Without a backup the new key is not written, so
                    // the current key is never replaced without a saved copy.
                    var backupResult = BackupOldKey();
                    
                    if (!backupResult)
                    {
                        backupResult = BackupOldKey();
                    }

                    if (!backupResult)
                    {
                        return;
                    }

                    WriteNewKey(tempFile);
                }
            }
            catch (Exception)
            {
                if (!secondTime)
                {
                    DownloadAndInstallNewLicense(true);
                }
            }
        }
        
        /// <summary>
        /// Copies the key from the SDK folder into the application data folder. An existing backup
        /// counts as success and is kept, so the first saved key is never overwritten; copy errors
        /// return false.
        /// </summary>
        private static bool BackupOldKey()
        {
            if (File.Exists(Path.Combine(SavapiNET.Savapi.ApplicationDataPath, "HBEDV.KEY")))
            {
                return true;
            }

            try
            {
                File.Copy(
                    Path.Combine(SavapiNET.Savapi.SavapiSdkBinPath, "HBEDV.KEY"),
                    Path.Combine(SavapiNET.Savapi.ApplicationDataPath, "HBEDV.KEY"));

                return File.Exists(Path.Combine(SavapiNET.Savapi.ApplicationDataPath, "HBEDV.KEY"));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Replaces the SDK key with the downloaded file. The old key is deleted first, and if that
        /// fails nothing changes; errors from the move are swallowed.
        /// </summary>
        private static void WriteNewKey(string dlLocation)
        {
            if (File.Exists(Path.Combine(SavapiNET.Savapi.SavapiSdkBinPath, "HBEDV.KEY")))
            {
                try
                {
                    File.Delete(Path.Combine(SavapiNET.Savapi.SavapiSdkBinPath, "HBEDV.KEY"));
                }
                catch
                {
                    return;
                }
            }

            try
            {
                File.Move(dlLocation, Path.Combine(SavapiNET.Savapi.SavapiSdkBinPath, "HBEDV.KEY"));
            }
            catch
            {
                
            }
        }

        /// <summary>
        /// Returns the text of the SDK key file, or null when the file doesn't exist.
        /// </summary>
        private string GetOldKey()
        {
            var path = Path.Combine(SavapiNET.Savapi.SavapiSdkBinPath, "HBEDV.KEY");
            if (!File.Exists(path))
            {
                return null;
            }

            using (var stream = new StreamReader(path))
            {
                return stream.ReadToEnd();
            }
        }

        /// <summary>
        /// Handles the EngineReloadedEvent event of the Savapi control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="SavapiNET.ReloadEngineEventArgs" /> instance containing the event data.</param>
        private void EngineReloadedEvent(object sender, ReloadEngineEventArgs e)
        {
            // ReloadStarted sets ReloadingEngine. SignalReloadDone sets ReloadEngineEnded and
            // calls EngineReloaded, which refreshes the settings, notifies the client and ends at
            // Started. Every event, including ones not listed, broadcasts the current state.
            switch (e.ReloadEvent)
            {
                case SavapiNET.ReloadEvent.SignalReloadDone:
                    State = SavapiHelper.SavapiState.ReloadEngineEnded;
                    EngineReloaded();
                    break;
                case SavapiNET.ReloadEvent.ReloadStarted:
                    State = SavapiHelper.SavapiState.ReloadingEngine;
                    break;
            }
            OnAvStateChanged();
        }

        /// <summary>
        /// Reads a public property by name through reflection. Returns null when there is no such
        /// property, or when reading it throws, in which case the error is logged.
        /// </summary>
        public static object GetPropValue(object src, string propName)
        {
            try
            {
                return src.GetType().GetProperty(propName)?.GetValue(src, null);
            }
            catch (Exception ex)
            {
                Log.Write(ex.Message, ex.StackTrace);
            }

            return null;
        }

        /// <summary>
        /// Adds or removes the AvStates change handler; does nothing before InitializeEngine has
        /// created _avStates.
        /// </summary>
        public void ToggleAvPropertyChange(bool enable)
        {
            if (_avStates != null)
            {
                if (enable)
                {
                    _avStates.PropertyChanged += AvStates_PropertyChanged;
                }
                else
                {
                    _avStates.PropertyChanged -= AvStates_PropertyChanged;
                }
            }
        }

        /// <summary>
        /// Serializes the relay of AvStates changes across threads.
        /// </summary>
        private readonly object _stateChangedLock = new object();
 
        /// <summary>
        /// Relays an AvStates property change to the client as the property name and its value as a
        /// string. The handler detaches itself while it runs and reattaches in finally, so a change
        /// raised during the relay is not relayed again. A property missing from GetPropValue makes
        /// the ToString call throw, and the catch logs it.
        /// </summary>
        void AvStates_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            lock (_stateChangedLock)
            {
                try
                {

                    ToggleAvPropertyChange(false);
                    if (sender != null)
                    {
                        AvStates avStates = sender as AvStates;

                        if (avStates != null)
                        {
                            // EngineInitialized is refreshed on every property change, not only on
                            // a change of StatusInitialize.
                            EngineInitialized = avStates.StatusInitialize;
                            bool optionsLoaded = avStates.OptionsLoaded;

                            string sendVal = GetPropValue(sender, e.PropertyName).ToString();

                            string sendValue = e.PropertyName + " value => " + sendVal;
                            Log.Write("Service send: " + sendValue);
                            CommMgr?.Subscriber?.AvStatesPropertyChanged(e.PropertyName, sendVal);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(ex.Message, ex.StackTrace);
                }
                finally
                {
                    ToggleAvPropertyChange(true);
                }
            }

            
        }

        /// <summary>
        /// Deletes the current SDK key and copies the backup from the helper's app data folder in
        /// its place. If the delete fails nothing is copied; copy errors are swallowed.
        /// </summary>
        private void RestoreOldKey()
        {
            if (File.Exists(Path.Combine(SavapiNET.Savapi.SavapiSdkBinPath, "HBEDV.KEY")))
            {
                try
                {
                    File.Delete(Path.Combine(SavapiNET.Savapi.SavapiSdkBinPath, "HBEDV.KEY"));
                }
                catch
                {
                    return;
                }
            }

            try
            {
                File.Copy(
                    Path.Combine(SavapiHelper.AppDataFolder, "HBEDV.KEY"),
                    Path.Combine(SavapiNET.Savapi.SavapiSdkBinPath, "HBEDV.KEY"));
            }
            catch
            {

            }
        }

        /// <summary>
        /// Initializes FileSystemWatcherEx objects and deploys reactor methods.
        /// </summary>
        public void InitializeWatchers()
        {
            // Watchers from an earlier call are disposed before new ones are built, so repeated
            // calls don't keep old watchers running.
            if (FileWatchers != null)
            {
                foreach (var watcher in FileWatchers)
                {
                    watcher.Dispose();
                }
            }

            FileWatchers = new List<FileSystemWatcherEx>();
            Log.Write("Initializing watchers...");

            // One watcher per fixed drive. Removable, network and other drive types are skipped,
            // and a drive that fails is logged without stopping the rest.
            foreach (var logicalDrive in Environment.GetLogicalDrives())
            {
                try
                {
                    var di = new DriveInfo(logicalDrive);
                    if (di.DriveType != DriveType.Fixed)
                    {
                        continue;
                    }
                    // Watches the whole drive, subfolders included, for name, size, write, access
                    // and creation changes. The 64 KB buffer leaves more room before the system
                    // drops events under heavy disk activity.
                    var fileSystemWatcher = new FileSystemWatcherEx
                    {
                        NotifyFilter =
                              NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.LastAccess | NotifyFilters.CreationTime,
                        IncludeSubdirectories = true,
                        InternalBufferSize = 65536,
                        Filter = "*.*",
                        Path = logicalDrive
                    };
                    FileWatchers.Add(fileSystemWatcher);
                }
                catch (Exception ex)
                {
                    Log.Write("Failed to create watcher on drive " + logicalDrive, ex.ToString());
                }
            }

            // The handlers are attached before raising is enabled at the end, so no event arrives
            // without a handler.
            SetEventHandlersEnabled(true);

            // New token source for the two consumer loops; cancelling it, as Close does, ends both
            // loops.
            _cancellationToken = new CancellationTokenSource();
            Token = _cancellationToken.Token;
            // Both loops block in GetConsumingEnumerable, so they start as long-running tasks,
            // which hints the scheduler to give each its own thread.
            Task.Factory.StartNew(SendFilesToScanner, Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            Task.Factory.StartNew(RemoveFilesInUseFromCollection, Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);

            if (FileWatchers != null)
                foreach (var watcher in FileWatchers)
                {
                    watcher.EnableRaisingEvents = true;
                }
        }
        #endregion

        #region AvIface members
        
        public bool AutomaticInputSessionShutdown { get; set; }

        public static bool AvUpdateIsRunning { get; set; }

        /// <summary>
        /// Builds and opens the WCF host for IAvServiceEng on a loopback net.tcp address with
        /// unlimited message sizes and timeouts, and with exception details included in faults.
        /// Returns false after logging if anything throws; on success the status file is created if
        /// this process doesn't hold it yet.
        /// </summary>
        public bool ConnectHost()
        {
            try
            {
                Log.Write("Creating host");
                Host = new ServiceHost(typeof(AvServiceEng));

                ReliableSession rs = new ReliableSession(new ReliableSessionBindingElement
                {
                    InactivityTimeout = TimeSpan.MaxValue
                });
                rs.InactivityTimeout = TimeSpan.MaxValue;
                AutomaticInputSessionShutdown = false;

                ServiceDebugBehavior stp = Host.Description.Behaviors.Find<ServiceDebugBehavior>();
                // if not found - add behavior with setting turned on 
                if (stp == null)
                {
                    Host.Description.Behaviors.Add(
                         new ServiceDebugBehavior {IncludeExceptionDetailInFaults = true});
                }
                else
                {
                    // make sure setting is turned ON
                    if (!stp.IncludeExceptionDetailInFaults)
                        stp.IncludeExceptionDetailInFaults = true;
                }

                // The label name without spaces becomes the last segment of the endpoint address.
                string name = SavapiHelper.LabelNameNoSpace;

                Host.AddServiceEndpoint(typeof(IAvServiceEng),
                      new NetTcpBinding(SecurityMode.None)
                      {
                          MaxReceivedMessageSize = Int32.MaxValue,
                          MaxBufferPoolSize = Int32.MaxValue,
                          MaxBufferSize = Int32.MaxValue,
                          CloseTimeout = System.TimeSpan.MaxValue,
                          OpenTimeout = System.TimeSpan.MaxValue,
                          ReceiveTimeout = System.TimeSpan.MaxValue
                      },
                    // The loopback address keeps the listener to this machine, as a named pipe is.
                    new Uri($"net.tcp://127.0.0.1:{HostPort}/" + name));

                Host.Faulted += OnHostFaulted;
                Host.Opened += Host_Opened;
                Host.Closed += Host_Closed;
                Host.UnknownMessageReceived += OnHostUnknownMessageReceived;

                // Open comes after the endpoint and the event handlers are set up; the host
                // listens once it returns.
                Host.Open();
                try
                {
                    if (StatusFile == null)
                    {
                        // DeleteOnClose means the file exists only while this process holds the
                        // handle, so its presence shows that the service is running.
                        StatusFile = File.Create(StatusFilePath, 4, FileOptions.DeleteOnClose);
                    }
                }
                catch
                {
                    //ignored
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
                return false;
            }
        }

        void Host_Closed(object sender, EventArgs e)
        {
            Log.Write("Host_Closed");
        }

        void Host_Opened(object sender, EventArgs e)
        {
            Log.Write("Host_Opened");
        }

        /// <summary>
        /// Session start-up once the host is up. It needs an initialized engine, then loads the
        /// quarantine and the always-allowed list, starts the timers and the command watcher,
        /// creates the shared scanner, applies options, hooks the on-access callbacks, sets the
        /// on-access exclusions, applies the start-up argument and switches on-access scanning. It
        /// ends by marking AvStates initialized and broadcasting SavapiInitialized; it returns
        /// false only when the engine isn't initialized.
        /// </summary>
        public bool Connect(string argument)
        {
            if (!SavapiHelper.IsSavapiInitialized)
            {
                return false;
            }

            // New token source for this session's watcher consumer loops.
            _cancellationToken = new CancellationTokenSource();
            Token = _cancellationToken.Token;

            _argument = argument;

            WscNotifier.SubscribeToUpdateResultNotification();
            WscNotifier.UpdaterCheckAvailableUpdates();

            // removing old log files
            Log.Write("Removing old log files...");
            // Text and log files in the app data folder last written more than 2 days ago are
            // deleted.
            foreach (string txtFile in Directory.GetFiles(Setup.Installation.AppData, "*.txt"))
            {
                if ((DateTime.Now - File.GetLastWriteTime(txtFile)).TotalDays > 2)
                {
                    txtFile.SilentDelete();
                }
            }
            foreach (string logFile in Directory.GetFiles(Setup.Installation.AppData, "*.log"))
            {
                if ((DateTime.Now - File.GetLastWriteTime(logFile)).TotalDays > 2)
                {
                    logFile.SilentDelete();
                }
            }

            Log.Write("Loading quarantine...");
            Quarantine = new Quarantine();
            // The quarantine is first read from its saved metadata; when that fails, the
            // quarantine folder itself is loaded.
            if (!Quarantine.TryLoadFromMetadata(SavapiHelper.QuarantineFolder))
            {
                Quarantine.Load(SavapiHelper.QuarantineFolder);
            }
            

            Log.Write("Loading whitelist...");
            _alwaysAllowedList = AlwaysAllowed.Load();
            // Refreshes the white list of special files from the remote list.
            RetrieveRemoteList();

            _keepAliveTimer.AutoReset = true;
            _keepAliveTimer.Elapsed += _keepAliveTimer_Elapsed;
            _keepAliveTimer.Enabled = true;

            pendingOperationsTimer.Elapsed += OnPendingOperationsTimer;
            // Queued operations are checked every 5000 ms once the timer is running.
            pendingOperationsTimer.Interval = 5000;

            CommandWatcher = new CommandWatcher(ProcessCommand, startWatcher: true);
            CommandWatcher.Start();

            var version = Savapi.Version;
            Console.WriteLine(Savapi.EngineVersion);
            Console.WriteLine("SDK version: " + version);

            Log.Write("CREATING SCANNER");
            // Creates the shared SavapiHelper.Scanner, which ScanFile and the path-based
            // SetOptions use.
            SavapiHelper.CreateNewScanner();

            // Settings is rebuilt from the new scanner's options and the string form of the
            // previous settings, then gets the current definitions version.
            Settings = new ScannerOptions(SavapiHelper.Scanner.Options, Settings.ToString());
            var vdfVersion = Savapi.VdfVersion;

            if (Settings != null)
            {
                Settings.VdfVersion = vdfVersion;
            }

            if (SavapiHelper.Scanner != null)
            {
                // Pushes Settings into the shared scanner and also rebuilds ActiveExtensions,
                // which is read below for on-access scanning.
                SetOptions(SavapiHelper.Scanner);
            }

			Savapi.LogLevel = LoggingLevel.Info;
            Savapi.OnLoggerMessage += Savapi_OnLoggerMessage;

            // OnScannerInitCallback wires up each on-access scanner the engine initializes.
            Savapi.OnAccessScannerInitCallback += OnScannerInitCallback;
            Savapi.OnAccessScannerUninitCallback += OnScannerUnitCallback;

            // Archive findings that the helper reports go to OnReportArchiveStatusData, which
            // writes report files.
            SavapiHelper.FoundInArchive += OnReportArchiveStatusData;

            Savapi.OnAccessCreateScanners();

            // On-access file exclusions, separated by semicolons: the temp directory and the
            // helper's app data folder with trailing backslashes, then the program folder.
            string exceptedFiles = string.Format("{0}\\;{1}\\;{2};",
                Settings.TempDir,
                SavapiHelper.AppDataFolder,
                SavapiHelper.ProgramFolderPath);
            
            // Processes whose file access on-access scanning ignores: this product's executable
            // and four helper tools.
            string exceptedProcesses = string.Format("{0}.exe;{1};{2};{3};{4};",
                LabelSetup.LabelNameNoSpace,
                "InstCtrl.exe",
                "Push.exe",
                "SecDel.exe",
                "TaskTool.exe");

            var extensionsToScan = ActiveExtensions;

            // On-access scanning also runs on file changes and on network drives, caches network
            // results and uses a scan timeout of 25.
            Savapi.onAccess.ExtensionsList = extensionsToScan;
            Savapi.onAccess.ExceptedFiles = exceptedFiles;
            Savapi.onAccess.ExceptedProcesses = exceptedProcesses;
            Savapi.onAccess.ScanAtFileChanges = true;
            Savapi.onAccess.ScanNetworkDrives = true;
            Savapi.onAccess.ScanTimeout = 25;
            Savapi.onAccess.CacheScanNetworkDrives = true;

            Log.Write("WscNotifier.InitializeElamPpl started ");
            // WSC integration starts here, and its result is kept in IsWscNotifierInitialized.
            WscNotifier.IsWscNotifierInitialized = WscNotifier.InitializeElamPpl();
            Log.Write("IsWscNotifierInitialized: " + WscNotifier.IsWscNotifierInitialized);
            
            // The start-up argument can force on-access protection on ("wscenable", skipped while
            // a folder scan runs) or off ("wscdisable") before it is applied. Without Settings,
            // the value is written to the settings file instead.
            if (!string.IsNullOrWhiteSpace(_argument))
            {
                switch (_argument)
                {
                    case "wscenable":
                        if (State != SavapiHelper.SavapiState.ScanStarted)
                        {
                            if (Settings != null)
                            {
                                Settings.ApEnabled = true;
                            }
                            else
                            {
                                try
                                {
                                    var settings = new Settings(SavapiHelper.SettingsPath);
                                    settings.Load();
                                    settings.Set("ApEnabled", true);
                                }
                                catch (Exception ex)
                                {
                                    Log.Write("settings.Load SetApEnabled" + ex.StackTrace);
                                }
                            }
                        }

                        break;
                    case "wscdisable":
                        if (Settings != null)
                        {
                            Settings.ApEnabled = false;
                        }
                        else
                        {
                            try
                            {
                                var settings = new Settings(SavapiHelper.SettingsPath);
                                settings.Load();
                                settings.Set("ApEnabled", false);
                            }
                            catch (Exception ex)
                            {
                                Log.Write("settings.Load SetApEnabled" + ex.StackTrace);
                            }
                        }
                        break;
                }
            }

            // Starts or stops on-access scanning according to Settings.ApEnabled and reports the
            // result to WSC.
            SetApEnabled(Settings.ApEnabled);

            try
            {
                if (StatusFile == null)
                {
                    // ConnectHost may already have created the status file; it is created here
                    // only when this process doesn't hold it yet.
                    StatusFile = File.Create(StatusFilePath, 4, FileOptions.DeleteOnClose);
                }
            }
            catch
            {
                //ignored
            }

            // StatusInitialize becomes true only after all the set-up above, and
            // AvStates_PropertyChanged relays that change to the client.
            _avStates.StatusInitialize = true;
            State = SavapiHelper.SavapiState.SavapiInitialized;
            OnAvStateChanged();


            return true;
        }


        private void AvServiceEng_InfectedFound(object sender, OnAccessFileResultEventArgs accessFileResultEventArgs)
        {
            Log.WriteThread("Infected: " + accessFileResultEventArgs.OnAccessFileResult.Filename, Token);
        }

        private void Savapi_OnLoggerMessage(object sender, SavapiNET.LoggerEventArgs e)
        {
        }

        /// <summary>
        /// Adds to a blocking collection without throwing. BlockingCollection raises
        /// InvalidOperationException when adding has been completed or the underlying collection
        /// refuses the item, and both cases return false.
        /// </summary>
        private static bool AddItemAp<T>(BlockingCollection<T> blockingCollection, T item)
        {
            try
            {
                return blockingCollection.TryAdd(item);
            }
            catch (InvalidOperationException ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Takes one item without blocking. An empty collection gives false and a default value,
        /// and an InvalidOperationException also gives false.
        /// </summary>
        private static bool RemoveItemAp<T>(BlockingCollection<T> blockingCollection, out T data)
        {
            try
            {
                T retrievedItem;
                bool removeResult = blockingCollection.TryTake(out retrievedItem);

                data = retrievedItem;
                return removeResult;

            }
            catch (InvalidOperationException ex)
            {
                data = default(T);
                return false;
            }
        }

        /// <summary>
        /// Runs when the engine initializes an on-access scanner. It replaces the shared findings
        /// collection and hooks the pre-scan, file status, access decision and archive-open events;
        /// archive scanning follows Settings.ScanArchive.
        /// </summary>
        private void OnScannerInitCallback(object sender, OnAccessInstanceEventArgs args)
        {
            _infectedFilesAp = new BlockingCollection<FileStatusData>(new NoDuplicatesConcurrentQueue<FileStatusData>());
            args.scanner.OnPreScan += ScannerOnPrescan;
            args.scanner.OnReportFileStatus += ScannerOnReportFileStatus;
            args.scanner.OnAccessFileResult += ScannerOnAccessFileResult;
            args.scanner.OnArchiveOpen += ScannerOnArchiveOpen;
            args.scanner.Options.ScanArchive = Settings.ScanArchive;
        }

        /// <summary>
        /// Each opened item of type Archive starts a new sequence and drops the previous one; other
        /// types leave the sequence unchanged.
        /// </summary>
        private static void ScannerOnArchiveOpen(object sender, OpenArchiveEventArgs e)
        {
            var archiveName = e.OpenArchiveData.FileDetails.Name;

            if (e.OpenArchiveData.FileDetails.Type == FileType.Archive)
            {
                _concurrentQueueSequence = new ConcurrentQueue<string>();
                _concurrentQueueSequence.Enqueue(archiveName);
            }
        }

        private void OnScannerUnitCallback(object sender, OnAccessInstanceEventArgs args)
        {

        }

        /// <summary>
        /// Access decision of an on-access scan. When the scanner's flag shows malware in the
        /// current object, access is denied, except while a folder scan is running.
        /// </summary>
        private void ScannerOnAccessFileResult(object sender, OnAccessFileResultEventArgs args)
        {
            if (sender == null)
            {
                return;
            }

            Scanner scanner = (Scanner)sender;
            if (scanner.userData.malwareFound && State != SavapiHelper.SavapiState.ScanStarted)
            {
                // Deny File Access
                args.OnAccessScanAction = OnAccessScanAction.DenyAccess;
            }
        }

        /// <summary>
        /// Writes one pending on-access finding as a report on a background task. Nothing is taken
        /// while a folder scan runs, so findings wait in _infectedFilesAp.
        /// </summary>
        private void OnThreatFound()
        {
            if (State == SavapiHelper.SavapiState.ScanStarted)
            {
                return;
            }

            FileStatusData peekedData;
            if (RemoveItemAp(_infectedFilesAp, out peekedData))
            {
                Task.Factory.StartNew(() => OnThreatRemovedFromCollection(peekedData), Token);
            }
        }
      
        /// <summary>
        /// Serializes a finding into a new report file named by a braced GUID under
        /// TempDir\&lt;label&gt;, creating the folder when needed. A finding whose file no longer
        /// exists is dropped; a failed write is tried once more before it is logged.
        /// </summary>
        private static void OnThreatRemovedFromCollection(FileStatusData data)
        {
            if (data == null)
            {
                return;
            }
            var name = data.FileDetails.Name;
            if (!File.Exists(name))
            {
                return;
            }
            data.ScannedSoFar = 1;
            var reportDirPath = Path.Combine(Settings.TempDir, LabelSetup.LabelNameNoSpace);
            if (!Directory.Exists(reportDirPath))
            {
                Directory.CreateDirectory(reportDirPath);
            }
            var serTempPath = Path.Combine(reportDirPath, Guid.NewGuid().ToString("B"));

            if (!data.Serialize(serTempPath))
            {
                if (!data.Serialize(serTempPath))
                {
                    Log.Write("Failed to create report for a file: " + name);
                }
            }
        }

        /// <summary>
        /// A level 0 pre-scan starts a new top-level object, so the malware flag of the previous
        /// object is cleared; nested entries keep the flag of their container.
        /// </summary>
        private void ScannerOnPrescan(object sender, PreScanEventArgs args)
        {
            if (sender == null)
            {
                return;
            }
            var scanner = (Scanner)sender;

            if (args.PreScanData.FileDetails.Level == 0)
            {
                scanner.userData.malwareFound = false;
            }
        }

        /// <summary>
        /// Occurs when a malware has been found
        /// </summary>
        public event EventHandler<OnAccessFileResultEventArgs> InfectedFound;

        /// <summary>
        /// Status handler of the on-access scanners. NoScanNecessary ends an archive sequence once
        /// the archive itself reports, and triggers writing one pending finding. Infected sets the
        /// scanner's flag, so ScannerOnAccessFileResult can deny access, and queues a finding under
        /// the open archive's name, unless that name is always-allowed or white-listed. An excluded
        /// finding clears the flag again, so access is allowed.
        /// </summary>
        private void ScannerOnReportFileStatus(object sender, FileStatusEventArgs fileStatusEventArgs)
        {
            Scanner scanner = (Scanner)sender;
            if (scanner == null)
                return;

            var filename = fileStatusEventArgs.FileStatusData.FileDetails.Name;

            ScanStatus ss = fileStatusEventArgs.FileStatusData.ScanAnswer;

            if (ss == ScanStatus.NoScanNecessary)
            {
                // clean up the sequence of files
                string head;

                // The sequence is cleared only when its head is this file, which happens when the
                // archive that started the sequence reports its own status.
                if (_concurrentQueueSequence != null && _concurrentQueueSequence.TryPeek(out head) && head.Equals(filename))
                {
                    _concurrentQueueSequence.Clear();
                }

                OnThreatFound();
            }

            if (ss == ScanStatus.Infected)
            {
				scanner.userData.malwareFound = true;
				scanner.userData.malwareName = fileStatusEventArgs.FileStatusData.MalwareInfo.Name;

                string head;

                // When a sequence exists, its head names the finding; otherwise the file's own
                // name is used.
                if (_concurrentQueueSequence != null)
                {
                    if (!_concurrentQueueSequence.TryPeek(out head))
                    {
                        head = fileStatusEventArgs.FileStatusData.FileDetails.Name;
                    }
                }
                else
                {
                    head = fileStatusEventArgs.FileStatusData.FileDetails.Name;
                }

                ScanStatus apStatus = fileStatusEventArgs.FileStatusData.ScanAnswer;

                // Exclusions are checked against the reported name, so an always-allowed archive
                // also hides findings inside it.
                bool itemExcluded = false;
                if (_alwaysAllowedList != null)
                {
                    foreach (var item in _alwaysAllowedList.Items)
                    {
                        if (item.Match(head))
                        {
                            itemExcluded = true;
                            break;
                        }
                    }
                }
                if (SpecialFiles.IsOnWhiteList(head))
                {
                    itemExcluded = true;
                }

                if (!itemExcluded)
                {
                    var malName = fileStatusEventArgs.FileStatusData.MalwareInfo.Name;

                    FileStatusData statusData = SavapiHelper.CreateFileStatusDataSer(
                        apStatus,
                        head,
                        malName,
                        fileStatusEventArgs.FileStatusData.MalwareInfo.Type,
                        fileStatusEventArgs.FileStatusData.MalwareInfo.Message);
					// The finding carries the clean action configured in Settings.
					statusData.Action = Settings.CleanAction;

                    // Findings wait here until OnThreatFound takes them; if the collection refuses
                    // the add, the finding is dropped.
                    AddItemAp(_infectedFilesAp, statusData);
                    return;
                }
                else
                {
                    Log.Write("ScannerOnReportFileStatus: excluded? " + itemExcluded);
                    scanner.userData.malwareFound = false;
                }
            }
        }

        /// <summary>
        /// Writes a report file for a finding at once, under lockReport.
        /// </summary>
        private void OnThreatFound(FileStatusEventArgs fileStatusEventArgs)
        {
            lock (lockReport)
            {
                // as archives and sfx are scanned as a whole, filename should be the one existing in sequence
                // except for the top level of the sequence, where is maintained original file or archive/sfx itself

                string filename;

                if (_concurrentQueueSequence != null)
                {
                    if (!_concurrentQueueSequence.TryPeek(out filename))
                    {
                        filename = fileStatusEventArgs.FileStatusData.FileDetails.Name;
                    }
                }
                else
                {
                    filename = fileStatusEventArgs.FileStatusData.FileDetails.Name;
                }


                var malName = fileStatusEventArgs.FileStatusData.MalwareInfo.Name;

                var statusData = SavapiHelper.CreateFileStatusDataSer(
                    fileStatusEventArgs.FileStatusData.ScanAnswer,
                    filename,
                    malName,
                    fileStatusEventArgs.FileStatusData.MalwareInfo.Type,
                    fileStatusEventArgs.FileStatusData.MalwareInfo.Message);

                statusData.ScannedSoFar = 1;


                var reportDirPath = Path.Combine(Settings.TempDir, LabelSetup.LabelNameNoSpace);

                if (!Directory.Exists(reportDirPath))
                {
                    Directory.CreateDirectory(reportDirPath);
                }

                var serTempPath = Path.Combine(reportDirPath, Guid.NewGuid().ToString("B"));

                if (!statusData.Serialize(serTempPath))
                {
                    Log.Write("Failed to create report for a file: " + filename);
                }

            }
        }

        /// <summary>
        /// Refreshes the white list of special files. The local copy is deleted first, then the
        /// remote list is downloaded with each line lower-cased. Only a non-empty download is
        /// written back, and the list is loaded only if that file exists, so a failed or empty
        /// download means SpecialFiles is not reloaded.
        /// </summary>
        private static void RetrieveRemoteList()
        {
            try
            {
                Log.Write("Loading SpecialFiles...");

                var localListPath = Path.Combine(Installation.AppData, "list.bwl");
                localListPath.SilentDelete();
                List<string> rows = new List<string>();
                try
                {
                    using (var webClient = new WebClient())
                    using (var stream = webClient.OpenRead(@"http://updates.example/dbvercheck/list.bwl"))
                    {
                        if (stream != null)
                            using (var reader = new StreamReader(stream))
                            {
                                string line;
                                while ((line = reader.ReadLine()) != null)
                                {
                                    rows.Add(line.ToLower());
                                }
                            }
                    }

                }
                catch (Exception ex)
                {
                    Log.Write("GetRemoteWhitelist webclient" + ex.StackTrace);
                }

                if (rows.Count > 0)
                {
                    localListPath.SilentDelete();
                    using (var stream = new StreamWriter(localListPath, false))
                    {
                        foreach (string row in rows)
                        {
                            stream.WriteLine(row);
                        }
                    }
                }


                if (File.Exists(localListPath))
                {
                    SpecialFiles.Load(localListPath);
                }
            }
            catch (Exception ex)
            {
                Log.Write("Error during load of SpecialFiles: " + ex);
            }
        }

        /// <summary>
        /// Sends a keep-alive message to the subscribed client each time the timer fires.
        /// </summary>
        private void _keepAliveTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Console.WriteLine("Service send: Service is still alive");
            CommMgr?.Subscriber?.KeepAliveService("Service is still alive");
        }

        /// <summary>
        /// Replays one queued operation per tick. The timer is stopped while UpdateDatabase or
        /// ReloadEngine runs, so no further tick starts a second operation alongside it, and
        /// started again afterwards. An operation whose guard still blocks it, for example because
        /// a new scan has started, queues itself again.
        /// </summary>
        private void OnPendingOperationsTimer(object sender, ElapsedEventArgs e)
        {
            if (!PendingOperationsQueue.TryDequeue(out PendingOperations operation))
            {
                return;
            }

            pendingOperationsTimer.Stop();

            switch (operation)
            {
                case PendingOperations.UpdateDatabase:
                    UpdateDatabase();
                    break;
                case PendingOperations.ReloadEngine:
                    ReloadEngine();
                    break;
            }

            pendingOperationsTimer.Start();
        }
        #endregion

        #region event handlers

        private void OnHostUnknownMessageReceived(object sender, UnknownMessageReceivedEventArgs e)
        {
            Log.Write("UNKNOWN MESSAGE: " + e.Message?.ToString());
        }

        /// <summary>
        /// Only logs; this handler does not reopen a faulted host, which restart_host in
        /// ProcessCommand can do.
        /// </summary>
        private void OnHostFaulted(object sender, EventArgs e)
        {
            Log.Write("SERVER HOST FAULTED");
        }



        /// <summary>
        /// Attaches or detaches the watcher handlers; does nothing before InitializeWatchers has
        /// built the list.
        /// </summary>
        public void SetEventHandlersEnabled(bool add)
        {
            if (FileWatchers == null)
            {
                return;
            }
            if (add)
            {
                foreach (var fsWatcher in FileWatchers)
                {
                    fsWatcher.All += OnActiveProtectionEvent;
                    fsWatcher.Error += FileWatcher_Error;
                }
            }
            else
            {
                foreach (var fsWatcher in FileWatchers)
                {
                    fsWatcher.All -= OnActiveProtectionEvent;
                    fsWatcher.Error -= FileWatcher_Error;
                }
            }
        }

        private void FileWatcher_Error(object sender, System.IO.ErrorEventArgs e)
        {
            Log.Write(string.Format("ERROR Ap WATCHER: \"{0}\"", e.GetException().StackTrace));
        }

        /// <summary>
        /// True while fewer than the given number of seconds have passed since startTime; it limits
        /// polling loops.
        /// </summary>
        private static bool TimeNotElspsed(DateTime startTime, int seconds)
        {
            return DateTime.Now.Subtract(startTime).TotalSeconds < seconds;
        }
        
        /// <summary>
        /// Polls for up to 5 seconds until the file opens exclusively and is non-empty. Returns the
        /// path when the file is ready, and an empty string when it is missing or still busy. The
        /// loop retries without sleeping between attempts.
        /// </summary>
        public static string IsFileReady(string filename)
        {
            if (!File.Exists(filename))
            {
                return string.Empty;
            }

            var filepath = filename;

            bool ready = false;
            DateTime startTime = DateTime.Now;

            while (!ready && TimeNotElspsed(startTime, 5))
            {

                try
                {
                    using (FileStream inputStream = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        // A zero-length file counts as not ready, so a file that is still being
                        // created keeps the loop polling until the 5-second limit.
                        ready = inputStream.Length > 0;
                    }
                }
                catch (Exception ex)
                {
                    // Only an exact IOException is retried. The type is compared exactly, so
                    // subclasses such as FileNotFoundException are rethrown.
                    if (ex.GetType() == typeof(IOException))
                    {
                        ready = false;
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            return ready ? filepath : string.Empty;
        }

        /// <summary>
        /// Records an archive finding in the current HistoryFile and queues it for
        /// DispatchScanResults, unless the file is always-allowed or white-listed. Error answers
        /// are logged and still recorded.
        /// </summary>
        private void OnReportArchiveStatusDataRegular(FileStatusData e)
        {
            if (e.ScanAnswer == ScanStatus.Error)
            {
                Log.Write(string.Format("ERROR SCANNING FILE: \"{0}\"", e.FileDetails.Name));
            }
            var file = e.FileDetails.Name;
            var malware = e.MalwareInfo.Name;
            var scanStatus = e.ScanAnswer;
            var type = e.MalwareInfo.Type;
            var message = e.MalwareInfo.Message;

            if (_alwaysAllowedList != null)
            {
                foreach (var item in _alwaysAllowedList.Items)
                {
                    if (item.Match(file))
                        return;
                }
            }

            if (SpecialFiles.IsOnWhiteList(file))
            {
                return;
            }

            var fileStatusData = SavapiHelper.CreateFileStatusDataSer(scanStatus, file, malware, type, message);

            if (HistoryFile != null)
            {
                HistoryFile.FoundCount++;
                HistoryFile.IssueFiles.Add(fileStatusData);
                fileStatusData.ScannedSoFar = HistoryFile.TotalScanned;
            }

            ScanDataQueue.Enqueue(fileStatusData);
        }

        /// <summary>
        /// Handler for archive findings from the helper. It logs errors, skips NoScanNecessary and
        /// Unchecked answers and excluded files, and writes every other answer, errors included, as
        /// a report file.
        /// </summary>
        private void OnReportArchiveStatusData(FileStatusData e)
        {
            LoggingHelper.TraceMessage("---------------D------------");
            if (e.ScanAnswer == ScanStatus.Error)
            {
                Log.Write(string.Format("ERROR SCANNING FILE: \"{0}\"", e.FileDetails.Name));
            }

            if (e.ScanAnswer == ScanStatus.NoScanNecessary || e.ScanAnswer == ScanStatus.Unchecked)
            {
                return;
            }

            var file = e.FileDetails.Name;
            var malware = e.MalwareInfo.Name;
            var scanStatus = e.ScanAnswer;
            var type = e.MalwareInfo.Type;
            var message = e.MalwareInfo.Message;

            if (_alwaysAllowedList != null)
            {
                foreach (var item in _alwaysAllowedList.Items)
                {
                    if (item.Match(file))
                        return;
                }
            }

            if (SpecialFiles.IsOnWhiteList(file))
            {
                return;
            }

            var statusData = SavapiHelper.CreateFileStatusDataSer(scanStatus, file, malware, type, message);
            statusData.ScannedSoFar = 1;

            var reportDirPath = Path.Combine(Settings.TempDir, LabelSetup.LabelNameNoSpace);
            if (!Directory.Exists(reportDirPath))
            {
                Directory.CreateDirectory(reportDirPath);
            }

            var serTempPath = Path.Combine(reportDirPath, Guid.NewGuid().ToString("B"));
            if (!statusData.Serialize(serTempPath))
            {
                Log.Write("Failed to create report for a file: " + file);
            }
        }

        /// <summary>
        /// Tracks archive nesting in a folder scan: the first archive becomes ArchiveName and later
        /// ones are appended. Opening outer.zip and then inner.rar gives ArchiveName "outer.zip"
        /// and SubArchiveName "\inner.rar", because a null string concatenates as empty.
        /// </summary>
        private void OnScannerArchiveOpen(object sender, OpenArchiveEventArgs e)
        {
            var archiveName = e.OpenArchiveData.FileDetails.Name;

            if (ArchiveName == null)
            {
                ArchiveName = archiveName;
                return;
            }

            SubArchiveName = SubArchiveName + "\\" + archiveName;
        }

        /// <summary>
        /// On-access archive-open handler that scans the archive through the helper, one archive at
        /// a time across all sessions because the lock is static.
        /// </summary>
        private static void OnScannerArchiveOpenAp(object sender, OpenArchiveEventArgs e)
        {

            Log.Write("Archive opened: " + e.OpenArchiveData.FileDetails.Name);
            lock (_lockAp)
            {
                SavapiHelper.ScanArchive(e.OpenArchiveData.FileDetails.Name);
            }
        }

        /// <summary>
        /// Pre-scan handler of folder scans. It counts items into HistoryFile.TotalScanned, resets
        /// the archive names at each SFX, and sends a trimmed name to the client for a sample of
        /// items. A failed send aborts the scan, except when the client channel was aborted, which
        /// is only logged.
        /// </summary>
        private void OnScannerPreScan(object sender, PreScanEventArgs e)
        {
            if (e.PreScanData.FileDetails.Name == null)
            {
                return;
            }

            // Only items whose type isn't NonArchive are counted. The lock keeps concurrent calls
            // from losing increments.
            if (e.PreScanData.FileDetails.Type != FileType.NonArchive)
            {
                lock (this)
                {
                    if (HistoryFile != null)
                    {
                        HistoryFile.TotalScanned++;
                    }
                }
            }

            // A self-extracting file starts a new archive chain, so names from earlier archives
            // are not put in front of its entries.
            if (e.PreScanData.FileDetails.Type == FileType.Sfx)
            {
                ArchiveName = null;
                SubArchiveName = null;
            }

			// Only every 13th event is sent; when Counter is 0, 13 or 26 the event goes out, and
			// the others return here.
			bool prescanUi = (Counter % 13) == 0;
			++Counter;

			if (!prescanUi)
                return;

			PreScanFileData prescanData = new PreScanFileData();
			prescanData.FileDetails = e.PreScanData.FileDetails;

            if (e.PreScanData.FileDetails.Type == FileType.NonArchive)
            {
                // Entries inside archives are shown with the nested archive path in front, such as
                // "\inner.rar\doc.txt".
                prescanData.FileDetails.Name = SubArchiveName + "\\" + e.PreScanData.FileDetails.Name;
            }

            // Names longer than 250 characters are shortened to 250 before sending.
            if (prescanData.FileDetails.Name.Length > 250)
            {
                prescanData.FileDetails.Name = prescanData.FileDetails.Name.SquashPath(250);
            }

            // Only the name is sent; the other file details are left out of the message.
            prescanData.FileDetails = new FileDetails() {Name = prescanData.FileDetails.Name};

            if (HistoryFile != null)
            {
                prescanData.ScannedSoFar = HistoryFile.TotalScanned;
            }

            try
            {
                if (CommMgr.IsOpen)
                {
                    lock (lockReport) CommMgr.Subscriber.OnAvPreScan(prescanData);
                }
            }
            catch (CommunicationObjectAbortedException)
            {
                Log.Write("KLIJENT NESTAO");
            }
            catch (Exception ex)
            {
                try
                {
                    Log.Write("SCANNER PRE SCAN EXCEPTION: " + ex.Message);
                    AbortScan();
                    Log.Write("SCAN ABORTED");
                }
                catch (Exception aex)
                {
                    Log.Write("SCAN COULD NOT BE ABORTED: " + aex.Message);
                }
            }
        }

        /// <summary>
        /// On-access counterpart of the pre-scan handler. It resets the archive names at each SFX
        /// and builds the same prefixed, length-limited name, without counting or sending.
        /// </summary>
        private void OnScannerPreScanAp(object sender, PreScanEventArgs e)
        {
            if (e.PreScanData.FileDetails.Name == null)
            {
                return;
            }

            if (e.PreScanData.FileDetails.Type == FileType.Sfx)
            {
                ArchiveName = null;
                SubArchiveName = null;
            }
            
            PreScanFileData prescanData = new PreScanFileData();
            prescanData.FileDetails = e.PreScanData.FileDetails;

            if (e.PreScanData.FileDetails.Type == FileType.NonArchive)
            {
                prescanData.FileDetails.Name = SubArchiveName + "\\" + e.PreScanData.FileDetails.Name;
            }

            if (prescanData.FileDetails.Name.Length > 250)
            {
                prescanData.FileDetails.Name = prescanData.FileDetails.Name.SquashPath(250);
            }

            prescanData.FileDetails = new FileDetails() { Name = prescanData.FileDetails.Name };
        }

        /// <summary>
        /// Consumer loop for watcher paths: each path is scanned and released from
        /// _blockFileCollection 111 ms later, after which new events can queue it again.
        /// GetConsumingEnumerable blocks until a path arrives or Token is cancelled. Cancellation
        /// is swallowed and ends the loop; other errors are logged and the loop restarts through a
        /// recursive call.
        /// </summary>
        private void SendFilesToScanner()
        {
            while (_cancellationToken != null && !_cancellationToken.IsCancellationRequested)
            {
                try
                {
                    foreach (var path in _watcherFileCollection.GetConsumingEnumerable(Token))
                    {
                        if (path != null)
                        {
                            ScanFile(path, RunTypes.ActiveProtection);
                            // The release runs on its own task, so the next path can be scanned
                            // during the delay.
                            Task.Factory.StartNew(() =>
                            {
                                Thread.Sleep(111);
                                RemoveItem(_blockFileCollection, path);
                            }, Token);
                        }
                    }
                }
                catch (OperationCanceledException) { }
				catch (Exception err)
				{
					Log.Write("SendFilesToScanner Ex: " + err.StackTrace);
					if (_cancellationToken != null && !_cancellationToken.IsCancellationRequested)
					{
						// The recursive call runs the same loop. When it returns after
						// cancellation, this loop's condition ends it too.
						SendFilesToScanner();
					}
				}
            }
        }

        /// <summary>
        /// Retry loop for busy files. Each path waits 973 ms on its own task; if it can then be
        /// opened exclusively, it goes through the same block-then-queue step as a new watcher
        /// event. A file that is still busy is dropped until a later watcher event or ScanFile
        /// queues it again.
        /// </summary>
        private void RemoveFilesInUseFromCollection()
        {
            while (_cancellationToken != null && !_cancellationToken.IsCancellationRequested)
            {
                try
                {
                    foreach (var path in _fileInUseCollection.GetConsumingEnumerable(Token))
                    {
                        Task.Factory.StartNew(() =>
                        {
                            Thread.Sleep(973);
							try
							{
								Wow64Interop.DisableWow64FSRedirection(ref Wow64Value);
								if (FileStatusData.IsFileAccessible(path, FileMode.Open, FileAccess.Read, FileShare.None))
								{
									if (AddItem(_blockFileCollection, path))
									{
										AddItem(_watcherFileCollection, path);
									}
								}
							}
							catch (System.Exception aex)
							{
								Log.Write("RemoveFilesInUseFromCollection: " + aex.StackTrace);
							}
                            
                        }, Token);
                    }
                }
                catch (OperationCanceledException) { }
				catch (Exception err)
				{
					Log.Write("RemoveFilesInUseFromCollection Ex: " + err.StackTrace);
					if (_cancellationToken != null && !_cancellationToken.IsCancellationRequested)
					{
						RemoveFilesInUseFromCollection();
					}
				}
            }
        }

        /// <summary>
        /// Instance version of AddItemAp: TryAdd, with an InvalidOperationException turned into
        /// false.
        /// </summary>
        private bool AddItem<T>(BlockingCollection<T> blockingCollection, T item)
        {
            try
            {
                return blockingCollection.TryAdd(item);
            }
            catch (InvalidOperationException ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Removes one item from a queue-backed collection by rotation. Up to Count items are taken
        /// in turn, and each one that isn't the target goes back at the tail. Removing b from [a,
        /// b, c] takes a and adds it back, giving [b, c, a], then takes b and returns true, leaving
        /// [c, a]. Returns false after a full pass without a match.
        /// </summary>
        private bool RemoveItem<T>(BlockingCollection<T> blockingCollection, T item)
        {
            try
            {
                T retrievedItem;
                // Takes the items in turn and puts back all but the given one.
                lock (blockingCollection)
                {
                    // The lock only orders RemoveItem calls against each other; producers and
                    // consumers that don't take it can still add or take items during the
                    // rotation.
                    for (int count = blockingCollection.Count; count > 0 && blockingCollection.TryTake(out retrievedItem); count--)
                    {
                        if (EqualityComparer<T>.Default.Equals(retrievedItem, item))
                            return true;
                        AddItem(blockingCollection, retrievedItem);
                    }
                }
                return false;
            }
            catch (InvalidOperationException ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Takes the next item without blocking and returns it in data. Returns false when the
        /// collection is empty or throws InvalidOperationException.
        /// </summary>
        private bool RemoveItemEx<T>(BlockingCollection<T> blockingCollection, T item, out T data)
        {
            try
            {
                T retrievedItem;
                bool removeResult = blockingCollection.TryTake(out retrievedItem);

                data = retrievedItem;
                return removeResult;

            }
            catch (InvalidOperationException ex)
            {
                data = default(T);
                return false;
            }
        }

        /// <summary>
        /// Watcher event handler and start of the file path pipeline. It drops events while
        /// protection is off, as well as folders, excluded and own folders, temp file names and
        /// partial downloads. A file that can't be opened exclusively goes to _fileInUseCollection
        /// for a delayed retry; any other path is blocked and queued for SendFilesToScanner.
        /// </summary>
        private void OnActiveProtectionEvent(object sender, FileSystemEventArgs e)
        {
			string path = e.FullPath;
            if (!Settings.ApEnabled)
            {
                return;
            }
            
            if (string.IsNullOrEmpty(path))
                return;

            if(PathIsFolder(path))
                return;
            

            // Substring(3) skips the drive root, such as "C:\", so the restore folder matches at
            // the root of any drive.
            if (path.Contains("Windows Defender") 
                || (path.Substring(3).StartsWith(@"System Volume Information\_restore{") && IsXP))
            {
                 return;
            }

            // The service's own data and temp folders are skipped; the comparison ignores case.
            if (Installation.AppData != null && path.StartsWith(Installation.AppData ,StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }

            if (Settings.TempDirectory != null && path.StartsWith(Settings.TempDirectory, StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }

            if (Settings.TempDir != null && path.StartsWith(Settings.TempDir, StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }

            if (SavapiHelper.AppDataFolder != null && path.StartsWith(SavapiHelper.AppDataFolder, StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }
            
            // The temp file patterns below test the file name only: an 8-character name without an
            // extension, ~…tmp and ppt…tmp names, !$…pptx names, 12-character .tmp names such as
            // ABCD1234.tmp, and every name ending in xlsx.
            var fileName = Path.GetFileName(path);



            // get rid of temp files from Microsoft Office programs and Windows Explorer
            // neven excepted-from-scanning-extensions file can't have a empty name (match common pattern for temp files)
            if ((!Path.HasExtension(fileName) && fileName.Length == 8)
                || (fileName.StartsWith("~") && fileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                || (fileName.StartsWith("ppt", StringComparison.OrdinalIgnoreCase) && fileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                || (fileName.StartsWith("!$") && fileName.EndsWith(".pptx", StringComparison.OrdinalIgnoreCase))
                || (fileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) && fileName.Length == 12)
                || (fileName.EndsWith("xlsx", StringComparison.OrdinalIgnoreCase))
                )
            {
                return;
            }

            // check for extensions to be ignored
            var extension = Path.GetExtension(path);
            // Extensions are compared ignoring case, so .PART and .part are both skipped.
            if (extension.Equals(".part", StringComparison.OrdinalIgnoreCase)   // by Internet Download Manager (IDM)
                || extension.Equals(".crdownload", StringComparison.OrdinalIgnoreCase)      // by Chrome
                || extension.Equals(".partial", StringComparison.OrdinalIgnoreCase)         // by FDM
                || extension.Equals(".tmp", StringComparison.OrdinalIgnoreCase)
                )
            {
                return;
            }

            // check if file is in use
			Wow64Interop.DisableWow64FSRedirection(ref Wow64Value);
            // An exclusive open fails while another process still has the file open, so the path
            // waits for one delayed retry instead of being scanned now.
            if (!FileStatusData.IsFileAccessible(path, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                if (Settings.ApEnabled)
                {
                    AddItem(_fileInUseCollection, path);
                }

                // file in use
                return;
            }

            // A path is queued for scanning only when the block collection accepts it, so a path
            // that collection refuses, such as one it already holds, is not queued twice.
            if (Settings.ApEnabled && AddItem(_blockFileCollection, path))
            {
                AddItem(_watcherFileCollection, path);
            }


        }

        /// <summary>
        /// True only for an existing directory; any error, including a missing path, counts as not
        /// a folder.
        /// </summary>
        private bool PathIsFolder(string path)
        {
            Wow64Interop.DisableWow64FSRedirection(ref Wow64Value);
            try
            {
                if (Directory.Exists(path) && (File.GetAttributes(path) & FileAttributes.Directory) == FileAttributes.Directory)
                    return true;
            }
            catch (Exception)
            { }

            return false;
        }

        /// <summary>
        /// Background consumer of _infectedFiles for one ScanFolder run: each finding is recorded
        /// in the current HistoryFile and sent to the client. It exits when ScanFinished cancels
        /// TokenScanner or when the scan is aborted; other errors are logged and consuming resumes.
        /// </summary>
        private void RemoveScannerFoundFilesFromCollection()
        {
            while (!SavapiHelper.IsScanAborted)
            {
                try
                {
                    if (_infectedFiles != null)
                    {

                        foreach (var data in _infectedFiles.GetConsumingEnumerable(TokenScanner))
                        {
                            // recorded first: ScanFinished saves the history once the collection is empty
                            if (HistoryFile != null)
                            {
                                HistoryFile.FoundCount++;
                                HistoryFile.IssueFiles.Add(data);
                                data.ScannedSoFar = HistoryFile.TotalScanned;
                            }

                            if (CommMgr.IsOpen)
                            {
                                lock (lockReport) CommMgr.Subscriber.OnAvReportFileStatusData(data);
                            }
                        }
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception err) { Log.Write("RemoveScannerFoundFilesFromCollection Ex: " + err.StackTrace); }
            }
        }

        /// <summary>
        /// Status handler of folder scans. It turns Infected and Suspicious answers into findings,
        /// skipping NoScanNecessary, always-allowed and white-listed names. Entries inside an
        /// archive are named after ArchiveName, so several infected entries share one name, and a
        /// name the path collection refuses adds no second finding. After ScanFinished sets that
        /// collection to null, no finding is queued.
        /// </summary>
        private void ReportFileStatusData(object sender, FileStatusEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(e.FileStatusData.FileDetails.Name))
            {
                var name = e.FileStatusData.FileDetails.Name;

                if (e.FileStatusData.FileDetails.Type == FileType.NonArchive && !string.IsNullOrWhiteSpace(ArchiveName))
                {
                    name = ArchiveName;
                }

                bool isFileExcluded = _alwaysAllowedList != null && _alwaysAllowedList.Items.Any(item => item.Match(name));

                if (!(SpecialFiles.IsOnWhiteList(name) || isFileExcluded) && e.FileStatusData.ScanAnswer != ScanStatus.NoScanNecessary)
                {
                    if (e.FileStatusData.ScanAnswer == ScanStatus.Infected ||
                        e.FileStatusData.ScanAnswer == ScanStatus.Suspicious)
                    {
                        var malName = e.FileStatusData.MalwareInfo.Name;
                        var malType = e.FileStatusData.MalwareInfo.Type;
                        var malMessage = e.FileStatusData.MalwareInfo.Message;

                        // The finding keeps only the name, the malware details and the answer;
                        // CleanResult starts as Ignore until the client cleans the file.
                        FileStatusData fileStatusData = new FileStatusData()
                        {
                            FileDetails = new FileDetails() {Name = name},
                            MalwareInfo = new MalwareInfo() {Name = malName, Type = malType, Message = malMessage},
                            ScanAnswer = e.FileStatusData.ScanAnswer,
                            CleanResult = SavapiHelper.CleanAction.Ignore
                        };
                        if (_malwareFoundFilePath != null)
                        {
                            if (AddItem(_malwareFoundFilePath, fileStatusData.FileDetails.Name))
                            {
                                if (_infectedFiles != null)
                                {
                                    AddItem(_infectedFiles, fileStatusData);
                                }
                            }
                        }
                    }
                }
            }
        }

        // Also held around the request-reply callbacks OnAvPreScan and OnAvReportFileStatusData: Mono's duplex channel hands a reply to whichever call waits.
        private object lockReport = new object();

        /// <summary>
        /// Engine status handler that passes the status on to ReportApFileStatusData.
        /// </summary>
        private void OnScannerReportFileStatusData(object sender, FileStatusEventArgs e)
        {
		    ReportApFileStatusData(sender, e);
        }

        /// <summary>
        /// Writes a report file for a status unless the name is always-allowed or white-listed, or
        /// the finding type is SSN or CreditCardNumber. Every other answer is written, with
        /// ScannedSoFar set to 1.
        /// </summary>
        private void ReportApFileStatusData(object sender, FileStatusEventArgs e)
        {
            var name = e.FileStatusData.FileDetails.Name;
            var malName = e.FileStatusData.MalwareInfo.Name;
            var scanStatus = e.FileStatusData.ScanAnswer;

            
            if (_alwaysAllowedList != null)
            {
                foreach (var item in _alwaysAllowedList.Items)
                {
                    if (item.Match(name))
                        return;
                }
            }

            if (SpecialFiles.IsOnWhiteList(name))
            {
                return;
            }
            


            var statusData = SavapiHelper.CreateFileStatusDataSer(
                scanStatus, 
                name, 
                malName, 
                e.FileStatusData.MalwareInfo.Type, 
                e.FileStatusData.MalwareInfo.Message);


            // Input and society number 
            if(statusData.MalwareInfo.Type == "SSN" || statusData.MalwareInfo.Type == "CreditCardNumber") 
            {
                return;
            }

            statusData.ScannedSoFar = 1;

            var reportDirPath = Path.Combine(Settings.TempDir, LabelSetup.LabelNameNoSpace);

            if (!Directory.Exists(reportDirPath))
            {
                Directory.CreateDirectory(reportDirPath);
            }

            var serTempPath = Path.Combine(reportDirPath, Guid.NewGuid().ToString("B"));

            if (!statusData.Serialize(serTempPath))
            {
                Log.Write("Failed to create report for a file: " + name);
            }

        }

        #endregion

        #region message notificators

        /// <summary>
        /// Logs the current State and pushes it to the client when the channel is open. An aborted
        /// channel or any other send error is logged and not rethrown, so any code path can raise
        /// state changes.
        /// </summary>
        private void OnAvStateChanged()
        {
            try
            {
                Log.Write(string.Format("Current state: {0}", State));
                if (CommMgr != null && CommMgr.IsOpen)
                {
                    CommMgr.Subscriber.OnAvStateChanged(State);
                }
            }
            catch (CommunicationObjectAbortedException ex)
            {
                Log.Write("KLIJENT NESTAO: " + ex);
            }
            catch (Exception ex)
            {
                Log.Write("STATE CHANGED EXCEPTION:", ex.StackTrace);
            }
        }

        /// <summary>
        /// True once GetOptions has loaded non-empty options into _avStates.
        /// </summary>
        public bool SettingsLoaded { get { return _avStates != null && _avStates.OptionsLoaded; } }

        /// <summary>
        /// Answers a client's query for SettingsLoaded through the callback channel.
        /// </summary>
        public void GetSettingsLoaded()
        {
            try
            {
                Log.Write(string.Format("Current state SettingsLoaded: {0}", SettingsLoaded));
                if (CommMgr != null && CommMgr.IsOpen)
                {
                    CommMgr.Subscriber.ReturnSettingsLoaded(SettingsLoaded);
                }
            }
            catch (CommunicationObjectAbortedException ex)
            {
                Log.Write("KLIJENT NESTAO: " + ex);
            }
            catch (Exception ex)
            {
                Log.Write("STATE CHANGED EXCEPTION:", ex.StackTrace);
            }
        }

        /// <summary>
        /// Sends clean progress for non-blank file names; nothing is sent while the channel is
        /// closed.
        /// </summary>
        private void OnReportProgress(string file, int percentCompleted)
        {
			if (CommMgr.IsOpen)
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(file))
                    {
                        CommMgr.Subscriber.OnAvReportProgress(file, percentCompleted);
                    }
                }
                catch (CommunicationObjectAbortedException ex)
                {
                    Log.Write("OnReportProgress(): KLIJENT NESTAO: " + ex.Message);
                }
                catch (Exception ex)
                {
                    Log.Write("OnReportProgress(): STATE CHANGED EXCEPTION: " + ex.Message);
                }
            }
        }

		/// <summary>
		/// Sends quarantine restore progress to the client; send errors are logged.
		/// </summary>
		private void OnQuarantineRestoreProgress(string file, int percentCompleted)
		{
			if (CommMgr.IsOpen)
			{
				try
				{
				    CommMgr.Subscriber.OnQuarantineRestoreProgress(file, percentCompleted);
				}
				catch (CommunicationObjectAbortedException ex)
				{
					Log.Write("OnReportProgress(): KLIJENT NESTAO: " + ex.Message);
				}
				catch (Exception ex)
				{
					Log.Write("OnReportProgress(): STATE CHANGED EXCEPTION: " + ex.Message);
				}
			}
		}

        private void OnCleanCompleted(string path)
        {
            if (CommMgr.IsOpen)
            {
                try
                {
                    CommMgr.Subscriber.OnAvCleanCompleted(path);
                }
                catch (CommunicationObjectAbortedException)
                {
                    Log.Write("OnReportProgress(): KLIJENT NESTAO");
                }
                catch (Exception ex)
                {
                    Log.Write("OnReportProgress(): STATE CHANGED EXCEPTION: " + ex.Message);
                }
            }
        }

        private object _lockCleanCompleted = new object();

        private object _lockQuarantine = new object();

        /// <summary>
        /// Sends the result of cleaning one file; the lock sends these callbacks one at a time.
        /// </summary>
        private void OnCleanFileCompleted(FileStatusData data)
        {
            lock (_lockCleanCompleted)
            {
                if (CommMgr.IsOpen)
                {
                    try
                    {
                        CommMgr.Subscriber.OnAvCleanFileCompleted(data);
                    }
                    catch (CommunicationObjectAbortedException)
                    {
                        Log.Write("OnCleanCompleted(): KLIJENT NESTAO");
                    }
                    catch (Exception ex)
                    {
                        Log.Write("OnCleanCompleted(): STATE CHANGED EXCEPTION: " + ex.Message);
                    }
                }
            }
        }

		/// <summary>
		/// Saves the quarantine metadata, then sends the result of saving to the client; a failed
		/// save is logged and still reported.
		/// </summary>
		private void OnQuarantineUpdated()
		{
			bool quarantineMetaDataSaved = Quarantine.SerializeItems();
			if (!quarantineMetaDataSaved)
			{
				Log.Write("Failed to serialize Quarantine metadata.");
			}

			if (CommMgr.IsOpen)
			{
				try
				{
					CommMgr.Subscriber.OnQuarantineUpdated(quarantineMetaDataSaved);
				}
				catch (CommunicationObjectAbortedException)
				{
					Log.Write("KLIJENT NESTAO");
				}
				catch (Exception ex)
				{
					Log.Write("STATE CHANGED EXCEPTION: " + ex.Message);
				}
			}
		}

		private void OnHistoryOperationCompleted()
		{
			if (CommMgr.IsOpen)
			{
				try
				{
                    CommMgr.Subscriber.OnHistoryCompleted();
				}
				catch (CommunicationObjectAbortedException)
				{
					Log.Write("KLIJENT NESTAO");
				}
				catch (Exception ex)
				{
					Log.Write("STATE CHANGED EXCEPTION: " + ex.Message);
				}
			}
		}

        #endregion
        
        #region IAvIface members

        /// <summary>
        /// Called by the server to be sure in a clien-server comm established
        /// </summary>
        /// <param name="greeting">Sring to put in logs</param>
        public void Init(string greeting)
        {
            // Write the sent message to the console.
            Console.WriteLine("Init Caller sent: " + greeting);
        }

        /// <summary>
        /// Called by the server to be sure in a client-server comm established
        /// </summary>
        /// <param name="responseToGreeting">Sring to put in logs</param>
        public void Reply(string responseToGreeting)
        {
            // Write the Reply to the Console.
            Console.WriteLine("Reply: " + responseToGreeting);
        }

        /// <summary>
        /// Sets up the client comm manager on the service side so that service can send notifications to client
        /// </summary>
        /// <param name="guid">Client instance ID</param>
        /// <param name="greeting"></param>
        /// <returns></returns>
        public bool Subscribe(Guid guid, string greeting)
        {
            try
            {
                // An existing subscriber is released first. CommMgr is static, so a new client
                // replaces the previous one for all sessions.
                if (CommMgr?.Subscriber != null)
                {
                    UnSubscribe();
                }
                // InstanceId is static and holds the GUID of the latest subscriber.
                InstanceId = guid;

                CommMgr?.GetSubscriber(guid, greeting);
                // Queued updates and reloads resume once a client is subscribed.
                pendingOperationsTimer?.Start();

                return true;
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("CREATE SUBSCRIBER EXC: {0}", ex.StackTrace));
                return false;
            }
        }

        /// <summary>
        /// Stores the client's download folders; the try only guards the copy into an array.
        /// </summary>
        public void SetDownloadFolderPath(List<string> downloadsFolders)
        {
           try
            {
                if (downloadsFolders != null)
                    DownloadFolders = downloadsFolders.ToArray();
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("SetDownloadFolderPath(), Faild to read file:  {0}", ex.StackTrace));
            }
        }

        /// <summary>
        /// Unrigister comm manager on the server side
        /// </summary>
        public void UnSubscribe()
        {
            // Stopping the timer holds queued operations until the next Subscribe.
            Log.Write(string.Format("UNSUBSCRIBED"));
			if (pendingOperationsTimer != null)
			{
				pendingOperationsTimer.Stop();
			}

            if (CommMgr != null)
            {
                CommMgr.Unsubscribe();
            }
        }

        /// <summary>
        /// Performs file level scan on file placed at file_path
        /// </summary>
        /// <param name="filePath">File to scan for virus</param>
        /// <param name="runType">Type of run</param>
        [HandleProcessCorruptedStateExceptions]
        public void ScanFile(string filePath, RunTypes runType)
        {
            // HandleProcessCorruptedStateExceptions lets the catch below also receive
            // corrupted-state exceptions such as access violations from native code. The path is
            // scanned with the shared scanner; if the result is FileInaccessible while protection
            // is on, the path waits for the delayed retry.
            try
            {
                var history = new HistoryFile
                {
                    ScanType = ScanTypes.SingleFile,
                    RunType = runType,
                    DefinitionsVersion = Settings.VdfVersion.ToString(),
                    TotalScanned = 1
                };

                var scanStatus = SavapiHelper.Scanner.ScanFile(filePath);

                // locked and not accessible 
                if (scanStatus == Status.FileInaccessible && Settings.ApEnabled)
                {
                    AddItem(_fileInUseCollection, filePath); // collection to chech if file is back  
                }
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("ScanFile: {0}", ex.StackTrace));
            }
        }

        /// <summary>
        /// Copies the file into quarantine, then deletes the original. Add is retried every 100 ms;
        /// the pre-decrement allows 19 attempts, and if all of them fail the counter reaches 0 and
        /// false is returned with the file left in place. A failed delete schedules removal at
        /// reboot and returns false, and a file reported as in use also returns false.
        /// </summary>
        public bool QuarantineFile(FileStatusData data)
        {
            lock (_lockQuarantine)
            {
                int errQuarantineCnt = 20;
                while (--errQuarantineCnt > 0)
                {
                    try
                    {
                        Quarantine?.Add(data);
                        break;
                    }
                    catch (Exception ex)
                    {
                        Log.Write(string.Format("QuarantineFile Exception: {0} {1}", data.FileDetails.Name, ex.Message));
                        Thread.Sleep(100);
                    }
                }

                // Without a quarantine copy the file is kept.
                if (errQuarantineCnt == 0)
                    return false;

                var name = data.FileDetails.Name;

                bool wasInUse;
                if (!name.SilentDelete(out wasInUse))
                {
                    Log.Write(string.Format(
                      "File \"{0}\" is locked and cannot be deleted. Removal scheduled on next system reboot.", name));
                    AvServiceEngine.DeleteOnReboot.Delete(name);
                    return false;
                }

                if (wasInUse)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Deletes the file with up to 20 attempts 100 ms apart, about 1.9 seconds of waiting. If
        /// the file still exists, removal at reboot is scheduled and false is returned.
        /// </summary>
        public bool DeleteFile(FileStatusData data)
        {
            var name = data.FileDetails.Name;
            int errDeleteCnt = 20;
            while (!name.SilentDelete() && --errDeleteCnt > 0)
            {
                Thread.Sleep(100);
            }


			Wow64Interop.DisableWow64FSRedirection(ref Wow64Value);
            if (File.Exists(name))
            {
                Log.Write(string.Format("File \"{1}\" is locked and cannot be deleted. Removal scheduled on next system reboot.", InstanceId, name));
                AvServiceEngine.DeleteOnReboot.Delete(name);
                return false;
            }

            Log.Write(string.Format("Deleted file: {1}", InstanceId, name));
            return true;
        }

        /// <summary>
        /// Applies the client's choices from a serialized finding list at path. Unchecked or
        /// missing files become Ignore, Recommended means Quarantine, and Quarantine and Delete
        /// give Error when they fail. Progress is i*100/count, so 4 items report 0, 25, 50 and 75.
        /// The list with its results is written back to the same path, the clean lock file is
        /// removed, and the client then gets the quarantine and completion notices.
        /// </summary>
        public void Clean(string path)
        {
            Wow64Interop.DisableWow64FSRedirection(ref Wow64Value);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Log.Write("CLEAN: File path does not exist: " + path);
                return;
            }

            List<FileStatusData> filestatusDataCollection = null;

            try
            {
                filestatusDataCollection = DeserializeValues(path);
            }
            catch (Exception ex)
            {
                Log.Write("FAILED TO DESERIALIZE OBJECT: " + ex.Message);
            }

            if (filestatusDataCollection == null)
            {
                return;
            }

            for (int i = 0; i < filestatusDataCollection.Count; i++)
            {
                FileStatusData obj = filestatusDataCollection[i];
                if (!obj.Checked)
                {
                    obj.CleanResult = SavapiHelper.CleanAction.Ignore;
                    continue;
                }

                var name = obj.FileDetails.Name;
                Wow64Interop.DisableWow64FSRedirection(ref Wow64Value);
                if (!File.Exists(name))
                {
                    obj.CleanResult = SavapiHelper.CleanAction.Ignore;
                    OnReportProgress(name, ((int)((i * 100f) / filestatusDataCollection.Count)));
                    continue;
                }

                SavapiHelper.CleanAction action = obj.Action == SavapiHelper.CleanAction.Recommended
                    ? SavapiHelper.CleanAction.Quarantine
                    : obj.Action;
                // quarantine
                if (action == SavapiHelper.CleanAction.Quarantine)
                {
                    obj.CleanResult = QuarantineFile(obj) ? SavapiHelper.CleanAction.Quarantine : SavapiHelper.CleanAction.Error;
                }

                // delete
                if (action == SavapiHelper.CleanAction.Delete)
                {
                    obj.CleanResult = DeleteFile(obj) ? SavapiHelper.CleanAction.Delete : SavapiHelper.CleanAction.Error;
                }

                // ignore
                if (action == SavapiHelper.CleanAction.Ignore)
                {
                    obj.CleanResult = SavapiHelper.CleanAction.Ignore;
                }

                // Every result other than Error, Ignore included, increases CleanedCount of the
                // current scan's history.
                if (obj.CleanResult != SavapiHelper.CleanAction.Error && HistoryFile != null)
                {
                    HistoryFile.CleanedCount++;
                }
                OnReportProgress(name, ((int)((i * 100f) / filestatusDataCollection.Count)));
            }

            // The cleaned list replaces the scan's findings, and that history entry is added,
            // saved as the last scan and saved again with the whole history.
            if (HistoryFile != null)
            {

                HistoryFile.IssueFiles = filestatusDataCollection;
                
                History?.Add(HistoryFile);
                HistoryFile.Save(LastScanHistoryFilePath);
            }

            try
            {
                History?.Save();
                OnHistoryOperationCompleted();
            }
            catch (Exception ex)
            {
                Log.Write("CLEAN(): FAILED TO SAVE HISTORY FILE: " + ex.Message);
            }

            try
            {
                SerializeValues(path, filestatusDataCollection);
            }
            catch (Exception ex)
            {
                Log.Write("FAILED TO SERIALIZE FILE: " + ex.Message);
                return;
            }

            // Checks every 100 ms until SilentDelete reports the clean lock file gone; completion
            // is announced only after that.
            while (!CleanLockFilePath.SilentDelete())
            {
                Thread.Sleep(100);
            }


            if (filestatusDataCollection.Any(i => i.CleanResult == SavapiHelper.CleanAction.Quarantine))
            {
                OnQuarantineUpdated();
            }
            OnCleanCompleted(path);
        }

        private readonly object _lockDeleteFile = new object();

        /// <summary>
        /// Cleans one on-access finding with its chosen action. The lock runs concurrent requests
        /// one at a time, and null data or a missing file does nothing. Actions other than
        /// Quarantine, Delete and Ignore leave CleanResult unchanged. A result other than Error is
        /// stored as its own one-file history entry, counted as cleaned only for Quarantine or
        /// Delete, and sent to the client.
        /// </summary>
        public void CleanFile(FileStatusData data)
        {
            lock (_lockDeleteFile)
            {
                if (data == null)
                {
                    return;
                }
                if (!File.Exists(data.FileDetails.Name))
                {
                    return;
                }
                // quarantine
                switch (data.Action)
                {
                    case SavapiHelper.CleanAction.Quarantine:
                        data.CleanResult = QuarantineFile(data) ? SavapiHelper.CleanAction.Quarantine : SavapiHelper.CleanAction.Error;

                        break;
                    case SavapiHelper.CleanAction.Delete:
                        data.CleanResult = DeleteFile(data) ? SavapiHelper.CleanAction.Delete : SavapiHelper.CleanAction.Error;

                        break;
                    case SavapiHelper.CleanAction.Ignore:
                        data.CleanResult = SavapiHelper.CleanAction.Ignore;

                        break;
                }
                Log.Write("FILE: " + data.FileDetails.Name + " CLEANING RESULT: " + data.CleanResult);

                if (data.CleanResult != SavapiHelper.CleanAction.Error)
                {
                    HistoryFile history = new HistoryFile
                    {
                        ScanType = ScanTypes.SingleFile, // not use after ap
                        RunType = RunTypes.ActiveProtection,
                        DefinitionsVersion = Settings.VdfVersion.ToString()
                    };

                    history.IssueFiles.Add(data);

                    history.TotalScanned = 1;
                    history.FoundCount = 1;
                    if (data.CleanResult != SavapiHelper.CleanAction.Error
                        && data.CleanResult != SavapiHelper.CleanAction.Ignore)
                    {
                        history.CleanedCount = 1;
                    }

                    if (History != null)
                    {
                        History.Add(history);
                        try
                        {
                            History.Save();
                            OnHistoryOperationCompleted();
                        }
                        catch (Exception ex)
                        {
                            Log.Write("CLEAN FILE(): FAILED TO SAVE HISTORY FILE: " + ex.Message);
                        }
                    }


                    OnCleanFileCompleted(data);
                    if (data.CleanResult == SavapiHelper.CleanAction.Quarantine)
                    {
                        OnQuarantineUpdated();
                    }
                }
            }
        }

        /// <summary>
        /// Scans a collection of files passed over stdin
        /// </summary>
        /// <param name="folders">Comma separated string list of files to scan</param>
        /// <param name="typeOfScan"> </param>
        /// <param name="runType">Type of scan to run</param>
		public void ScanFolder(List<string> folders, ScanTypes typeOfScan, RunTypes runType)
        {
            // Runs a folder scan on the calling thread. It resets the counters and the history,
            // broadcasts ScanStarted, creates new finding collections and a scanner, and starts
            // the consumer task before scanning. An abort takes effect between folders. The
            // finally block always broadcasts ScanFinished, so after an exception clients see
            // Error and then ScanFinished.
            try
            {
                if (Settings?.TempDir != null && !Directory.Exists(Settings.TempDir))
                {
                    Directory.CreateDirectory(Settings.TempDir);
                }

                Counter = 0;

                string definitions = string.Empty;
                if (Settings != null && Settings.VdfVersion != null)
                {
                    definitions = Settings.VdfVersion.ToString();
                }

                HistoryFile = new HistoryFile
                {
                    ScanType = typeOfScan,
                    RunType = runType,
                    DefinitionsVersion = definitions
                };

                // The abort flag is cleared before the consumer starts, because that loop exits
                // once the flag is set.
                SavapiHelper.IsScanAborted = false;
                State = SavapiHelper.SavapiState.ScanStarted;
                OnAvStateChanged();

                // Each scan gets new collections; ScanFinished sets them to null, and the handlers
                // check for null.
                _malwareFoundFilePath = new BlockingCollection<string>(new NoDuplicatesConcurrentQueue<string>());
                _infectedFiles = new BlockingCollection<FileStatusData>(new NoDuplicatesConcurrentQueue<FileStatusData>());

                CreateNewScanner(typeOfScan);

                _scannerToken = new CancellationTokenSource();
                TokenScanner = _scannerToken.Token;

                Task.Factory.StartNew(
                    RemoveScannerFoundFilesFromCollection, 
                    TokenScanner,
                    TaskCreationOptions.LongRunning,
                    TaskScheduler.Default);

                Wow64Interop.DisableWow64FSRedirection(ref Wow64Value);
                foreach (var folder in folders)
                {

                    if (SavapiHelper.IsScanAborted)
                        break;

                    Log.Write(string.Format("SUB: {0} FolderToScan: {1}", InstanceId, folder));

                    // An entry "dir|rest" is split at the first bar: "D:\work|abc" scans D:\work
                    // with "abc" as the second argument.
                    if (folder.Contains('|'))
                    {
                        _scanner.ScanDirectory(folder.Remove(folder.IndexOf('|')), folder.Substring(folder.IndexOf('|') + 1));
                    }
                    else
                    {
                        _scanner.ScanDirectory(folder);
                    }
                }
                ScanFinished();
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("ScanFolder: {0}", ex.StackTrace));
                State = SavapiHelper.SavapiState.Error;
                OnAvStateChanged();
            }
            finally
            {
                State = SavapiHelper.SavapiState.ScanFinished;
                OnAvStateChanged();
            }
        }

        /// <summary>
        /// Closes a scan. It stops new findings, waits up to 66 seconds, polling every 200 ms, for
        /// the consumer to drain _infectedFiles into the history, then cancels the consumer. The
        /// history gets its duration, is added, saved as the last scan and saved with up to five
        /// attempts. The scanner is then disposed unless a replacement was requested.
        /// </summary>
        private void ScanFinished()
        {
            var now = DateTime.Now;

            try
            {
                // Once this collection is null, ReportFileStatusData queues no more findings.
                _malwareFoundFilePath = null;

                while (_infectedFiles != null && _infectedFiles.Count > 0 && TimeNotElspsed(now, 66))
                {
                    Log.Write("InfectedFiles.Count: " + _infectedFiles.Count);
                    Thread.Sleep(200);
                }

                if (_infectedFiles != null)
                {
                    Log.Write("InfectedFiles.Count: " + _infectedFiles.Count);
                }
                // Cancelling makes the consumer's GetConsumingEnumerable throw
                // OperationCanceledException, which ends its loop.
                _scannerToken?.Cancel();
                _infectedFiles = null;

                ArchiveName = null;
                SubArchiveName = null;
            }
            catch (Exception ex)
            {
                Log.Write("_scannerToken: " + ex.StackTrace);
            }


            // Duration runs from the history's TimeStarted to now.
            HistoryFile.Duration = DateTime.Now - HistoryFile.TimeStarted;

            if (History != null)
            {
                History.Add(HistoryFile);
                HistoryFile.Save(LastScanHistoryFilePath);

                int errScanFinishCnt = 5;
                for (var i = 0; i < errScanFinishCnt; i++)
                {
                    try
                    {
                        History.Save();
                    }
                    catch (Exception ex)
                    {
                        Log.Write("SCAN FOLDER(): FAILED TO SAVE HISTORY FILE: " + ex.Message);
                        Thread.Sleep(200);
                        continue;
                    }

                    break;
                }
            }

            // NeedNewScanner is false when a scanner exists and no replacement was requested; in
            // that case the scanner is disposed here, and CreateNewScanner builds a new one for
            // the next scan.
            if (!NeedNewScanner())
            {
                try
                {
                    DestroyScanner();
                }
                catch (Exception ex)
                {
                    Log.Write("ScanFinished: DestroyScanner: " + ex.Message);
                }
            }

        }

        /// <summary>
        /// Disposes an existing scanner unless a replacement was requested, in which case it only
        /// clears that request. It then creates one scanner, or a pool when the instance count is
        /// above 1, and sets its handlers and the options for the scan type.
        /// </summary>
        private void CreateNewScanner(ScanTypes typeOfScan)
        {
            if (!NeedNewScanner())
            {
                try
                {
                    DestroyScanner();
                }
                catch (Exception ex)
                {
                    Log.Write("CreateNewScanner: DestroyScanner: " + ex.Message);
                }
            }
            else
            {
                _shouldCreateNewScanner = false;
            }

            if (!IsScannerPool)
            {
                _scanner = Savapi.CreateScanner();
            }
            else
            {
                _scanner = new ScannerPool(_scannerInstanceCount);
            }

            SetEventHandlers();
            SetOptions(typeOfScan);
        }

        /// <summary>
        /// Copies Settings into the folder-scan scanner, each option in its own try, so one
        /// rejected value doesn't stop the others. Single-file scans turn off archive scanning,
        /// heuristics and macro detection. The extension policy is CUSTOM with an empty check-only
        /// list, and Fpc is off with a timeout of 1.
        /// </summary>
        private void SetOptions(ScanTypes typeOfScan)
        {
            if (Settings != null)
            {
                try
                {
                    // Archives are unpacked only in scans other than single-file scans, and only
                    // when Settings allow it.
                    _scanner.Options.ScanArchive = typeOfScan != ScanTypes.SingleFile && Settings.ScanArchive;
                }
                catch (Exception ex)
                {
                    Log.Write("CreateNewScanner: ScanArchive: " + ex.Message);
                }

                try
                {
                    _scanner.Options.ScanProgress = Settings.ScanProgress;
                }
                catch (Exception ex)
                {
                    Log.Write("CreateNewScanner: ScanProgress: " + ex.Message);
                }

                try
                {
                    _scanner.Options.ArchiveMaxCount = Settings.ArchiveMaxCount;
                }
                catch (Exception ex)
                {
                    Log.Write("CreateNewScanner: ArchiveMaxCount: " + ex.Message);
                }

                try
                {
                    _scanner.Options.ArchiveMaxRatio = Settings.ArchiveMaxRatio;
                }
                catch (Exception ex)
                {
                    Log.Write("CreateNewScanner: ArchiveMaxRatio: " + ex.Message);
                }

                try
                {
                    _scanner.Options.ArchiveMaxRecursion = Settings.ArchiveMaxRecursion;
                }
                catch (Exception ex)
                {
                    Log.Write("CreateNewScanner: ArchiveMaxRecursion: " + ex.Message);
                }

                try
                {
                    _scanner.Options.ArchiveMaxSize = Settings.ArchiveMaxSize;
                }
                catch (Exception ex)
                {
                    Log.Write("CreateNewScanner: ArchiveMaxSize: " + ex.Message);
                }

                try
                {
                    _scanner.Options.HeuristicLevel = typeOfScan == ScanTypes.SingleFile
                        ? HeuristicDetectionLevels.Off
                        : Settings.HeuristicLevel;
                }
                catch (Exception ex)
                {
                    Log.Write("CreateNewScanner: HeuristicLevel: " + ex.Message);
                }

                try
                {
                    _scanner.Options.HeuristicMacroDetection = typeOfScan != ScanTypes.SingleFile
                        && Settings.HeuristicMacroDetection;
                }
                catch (Exception ex)
                {
                    Log.Write("CreateNewScanner: HeuristicMacroDetection: " + ex.Message);
                }

                try
                {
                    _scanner.Options.ScanMode = Settings.ScanMode;
                }
                catch (Exception ex)
                {
                    Log.Write("CreateNewScanner: ScanMode: " + ex.Message);
                }

                try
                {
                    _scanner.Options.ApcFileExtensionsPolicy = "CUSTOM";
                }
                catch (Exception ex)
                {
                    Log.Write("CreateNewScanner: ScanMode: " + ex.Message);
                }
                try
                {
                    _scanner.Options.ApcFileExtensionsCheckOnly = "";
                }
                catch (Exception ex)
                {
                    Log.Write("CreateNewScanner: ScanMode: " + ex.Message);
                }
                try
                {
                    _scanner.Options.Fpc = false;
                }
                catch (Exception ex)
                {
                    Log.Write("CreateNewScanner: Fpc: " + ex.Message);
                }

                try
                {
                    _scanner.Options.FpcTimeout = 1;
                }
                catch (Exception ex)
                {
                    Log.Write("CreateNewScanner: FpcTimeout: " + ex.Message);
                }
                    
            }
        }

        /// <summary>
        /// Folder-scan handlers: status reports produce findings, pre-scan events drive counting
        /// and progress, and archive opens track archive names.
        /// </summary>
        private void SetEventHandlers()
        {
            _scanner.OnReportFileStatus += ReportFileStatusData;
            _scanner.OnPreScan += OnScannerPreScan;
            _scanner.OnArchiveOpen += OnScannerArchiveOpen;
        }

        private void ScannerOnOnApcScan(object sender, ApcScanEventArgs e)
        {
            var result = e.ApcScanResult;
        }

        private void OnLoggerMessage(object sender, LoggerEventArgs e)
        {
            Log.Write("OnLoggerMessage: " + e.LogMessage);
        }

        private void OnReportScanDetails(object sender, ReportScanDetailsEventArgs e)
        {
            Log.Write("OnReportScanDetails: " + e.ReportScanDetails.Data);
        }

        private void OnReportContent(object sender, ReportContentEventArgs e)
        {
            Log.Write("OnReportContent: " + e.ReportContentData.Data);
        }

        private void OnReportProgress(object sender, ReportProgressEventArgs e)
        {
            Log.Write("OnReportProgress: " + e.ReportProgressData.Message);
        }

        /// <summary>
        /// True when there is no scanner or a replacement was requested.
        /// </summary>
        private bool NeedNewScanner()
        {
            return _scanner == null || _shouldCreateNewScanner;
        }

        private bool IsScannerPool
        {
            get { return _scannerInstanceCount > 1; }
        }

        /// <summary>
        /// Disposes the scanner and clears the field only when the scanner implements IDisposable;
        /// otherwise it stays assigned.
        /// </summary>
        private void DestroyScanner()
        {
            var disposable = _scanner as IDisposable;
            if (disposable != null)
            {
                disposable.Dispose();
                _scanner = null;
            }
        }

        /// <summary>
        /// Logs every available detail of a scan error; each value starts empty and is filled only
        /// when present.
        /// </summary>
        private void OnReportError(object sender, ErrorEventArgs e)
        {
            string file = string.Empty;
            string errorCode = string.Empty;
            string exceptionMessage = string.Empty;
            int errorDataCode = 0;
            string stackTrace = string.Empty;
            string level = string.Empty;
            string type = string.Empty;

            Log.Write("SCAN FOLDER(): OnReportError event triggered: ");

            if (!string.IsNullOrWhiteSpace(e.ErrorData.FileDetails.Name))
            {
                file = e.ErrorData.FileDetails.Name;
            }
            if (!string.IsNullOrWhiteSpace(e.ErrorData.FileDetails.Level.ToString()))
            {
                level = e.ErrorData.FileDetails.Level.ToString();
            }
            if (!string.IsNullOrWhiteSpace(e.ErrorData.FileDetails.Type.ToString()))
            {
                type = e.ErrorData.FileDetails.Type.ToString();
            }
            if (e.Exception != null)
            {
                if (!string.IsNullOrWhiteSpace(e.Exception.StackTrace))
                {
                    stackTrace = e.Exception.StackTrace;
                }
                if (!string.IsNullOrWhiteSpace(e.Exception.Message))
                {
                    exceptionMessage = e.Exception.Message;
                }

                Log.Write("                                                      ----- OnReportError: Exception  message: " + exceptionMessage + " stacktrace: " + stackTrace);
            }

            if (!string.IsNullOrWhiteSpace(e.ErrorCode))
            {
                errorCode = e.ErrorCode;
            }

            errorDataCode = e.ErrorData.Code;
            ErrorCategory category = e.ErrorData.Category;
            ErrorLevel errorLevel = e.ErrorData.ErrorLevel;

            Log.Write("                                                      ----- File: " + file + " Level: " + level + " Type: " + type + " ErrorCode: " + errorCode);
            Log.Write("                                                      ----- ErrorCategory: " + category + " ErrorLevel: " + errorLevel + " errorDataCode: " + errorDataCode);
        }

        /// <summary>
        /// Only the first call does anything. It sets the shared abort flag, which also ends the
        /// folder loop and the findings consumer, asks the scanner to stop, and broadcasts
        /// ScanAborted; later calls return at once.
        /// </summary>
        public void AbortScan()
        {
            if (SavapiHelper.IsScanAborted)
            {
                return;
            }

            Log.Write("ABORTING SCAN");

            SavapiHelper.IsScanAborted = true;

            try
            {
                _scanner?.AbortScan();
            }
            catch (Exception ex)
            {
                Log.Write("ABORT SCAN(): AbortScan: " + ex.StackTrace);
            }

            State = SavapiHelper.SavapiState.ScanAborted;
            OnAvStateChanged();
        }
        
        /// <summary>
        /// Stores the flag in Settings and starts or stops the engine's on-access scanning. WSC
        /// then gets the state the engine reports afterwards, not the requested value.
        /// </summary>
        public void SetApEnabled(bool enable)
        {
            try
            {
                if (Settings != null)
                {
                    Settings.ApEnabled = enable;
                }
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("SetApEnabled: {0}", ex.StackTrace));
            }

            if (enable)
            {
                SavapiNET.Savapi.OnAccessStartScan();
            }
            else
            {
                SavapiNET.Savapi.OnAccessStopScan();
            }
                

            WscNotifier.UpdateStatus(SavapiNET.Savapi.IsOaAccessEnabled
                ? WSC_SECURITY_PRODUCT_STATE.WSC_SECURITY_PRODUCT_STATE_ON
                : WSC_SECURITY_PRODUCT_STATE.WSC_SECURITY_PRODUCT_STATE_OFF);
        }

        /// <summary>
        /// An expired license turns on-access protection off.
        /// </summary>
        public void NotifyExpired()
        {
            SetApEnabled(false);
        }

        /// <summary>
        /// Reports to WSC the number of days until the expiration date in the registry, rounded
        /// half away from zero: 2.5 days becomes 3, and a past date gives a negative count. Nothing
        /// is reported when no date is found.
        /// </summary>
        public void NotifyWscExpiration()
        {
            var expirationDate = this.ReadExpirationDateFromRegistry();
            Log.Write("NotifyWscExpiration expirationDate: " + expirationDate);
            if (expirationDate != DateTime.MaxValue)
            {
                int daysBeforeExpiration = (int)Math.Round((expirationDate - DateTime.Now).TotalDays, MidpointRounding.AwayFromZero);
                Log.Write("NotifyWscExpiration days: " + daysBeforeExpiration);
                bool notifyExpiration = WscNotifier.NotifyExpiration(daysBeforeExpiration);
                Log.Write("NotifyWscExpiration notifyExpiration result: " + notifyExpiration);
            }
        }

        /// <summary>
        /// Reads defaultExp under Software\&lt;label&gt; in HKLM. A missing key, an empty value or
        /// any error, including the ToString call throwing on a missing value, gives
        /// DateTime.MaxValue. A value that TryParse can't parse gives DateTime.MinValue.
        /// </summary>
        private DateTime ReadExpirationDateFromRegistry()
        {
            try
            {
                DateTime expirationDate = DateTime.MaxValue;
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(string.Format(@"Software\{0}", LabelSetup.LabelNameNoSpace)))
                {
                    if (key == null)
                    {
                        return expirationDate;
                    }
                    string expireDate = key.GetValue("defaultExp").ToString();
                    if (string.IsNullOrEmpty(expireDate))
                    {
                        return expirationDate;
                    }

                    DateTime.TryParse(expireDate, out expirationDate);
                    return expirationDate;
                }
            }
            catch
            {
                return DateTime.MaxValue;
            }
        }
        
        /// <summary>
        /// Reloads Settings from the file at path and writes changed values into the shared
        /// SavapiHelper.Scanner. Without a recursion limit the depth is set to 20, and Fpc is
        /// switched on with a timeout of 20. ActiveExtensions is rebuilt (empty when all files are
        /// scanned) and handed to the on-access extension list.
        /// </summary>
        public void SetOptions(string path)
        {
            if (Settings != null && Settings.Settings != null)
            {
               Settings.Settings.Path = path;
               Settings.Settings.Load();

               if (SavapiHelper.Scanner != null && SavapiHelper.Scanner.Options != null)
               {
                   if (SavapiHelper.Scanner.Options.ArchiveMaxCount != Settings.ArchiveMaxCount)
                   {
                       SavapiHelper.Scanner.Options.ArchiveMaxCount = Settings.ArchiveMaxCount;
                   }

                   if (SavapiHelper.Scanner.Options.ArchiveMaxRatio != Settings.ArchiveMaxRatio)
                   {
                       SavapiHelper.Scanner.Options.ArchiveMaxRatio = Settings.ArchiveMaxRatio;
                   }

                   if (Settings.LimitRecursionDepth)
                   {
                       if (SavapiHelper.Scanner.Options.ArchiveMaxRecursion != Settings.ArchiveMaxRecursion)
                       {
                           SavapiHelper.Scanner.Options.ArchiveMaxRecursion = Settings.ArchiveMaxRecursion;
                       }
                   }
                   else
                   {
                       SavapiHelper.Scanner.Options.ArchiveMaxRecursion = 20;
                   }

                   if (SavapiHelper.Scanner.Options.ArchiveMaxSize != Settings.ArchiveMaxSize)
                   {
                       SavapiHelper.Scanner.Options.ArchiveMaxSize = Settings.ArchiveMaxSize;
                   }

                   if (SavapiHelper.Scanner.Options.HeuristicLevel != Settings.HeuristicLevel)
                   {
                       SavapiHelper.Scanner.Options.HeuristicLevel = Settings.HeuristicLevel;
                   }

                   if (SavapiHelper.Scanner.Options.HeuristicMacroDetection != Settings.HeuristicMacroDetection)
                   {
                       SavapiHelper.Scanner.Options.HeuristicMacroDetection = Settings.HeuristicMacroDetection;
                   }

                   if (SavapiHelper.Scanner.Options.MailboxScan != Settings.MailboxScan)
                   {
                       SavapiHelper.Scanner.Options.MailboxScan = Settings.MailboxScan;
                   }

                   if (SavapiHelper.Scanner.Options.MimeScan != Settings.MimeScan)
                   {
                       SavapiHelper.Scanner.Options.MimeScan = Settings.MimeScan;
                   }

                   if (SavapiHelper.Scanner.Options.PgpScan != Settings.PgpScan)
                   {
                       SavapiHelper.Scanner.Options.PgpScan = Settings.PgpScan;
                   }

                   if (SavapiHelper.Scanner.Options.Repair != Settings.Repair)
                   {
                       SavapiHelper.Scanner.Options.Repair = Settings.Repair;
                   }

                   if (SavapiHelper.Scanner.Options.ReportEncryptedMime != Settings.ReportEncryptedMime)
                   {
                       SavapiHelper.Scanner.Options.ReportEncryptedMime = Settings.ReportEncryptedMime;
                   }

                   if (SavapiHelper.Scanner.Options.ScanArchive != Settings.ScanArchive)
                   {
                       SavapiHelper.Scanner.Options.ScanArchive = Settings.ScanArchive;
                   }

                   if (!string.IsNullOrWhiteSpace(Settings.ScanMode) 
						&& SavapiHelper.Scanner.Options.ScanMode != Settings.ScanMode)
                   {
                       SavapiHelper.Scanner.Options.ScanMode = Settings.ScanMode;
                   }

                   if (SavapiHelper.Scanner.Options.ScanProgress != Settings.ScanProgress)
                   {
                       SavapiHelper.Scanner.Options.ScanProgress = Settings.ScanProgress;
                   }

                   if (SavapiHelper.Scanner.Options.ScanTimeout != Settings.ScanTimeout)
                   {
                       SavapiHelper.Scanner.Options.ScanTimeout = Settings.ScanTimeout;
                   }

				   if (!string.IsNullOrWhiteSpace(Settings.TempDirectory) 
						&& SavapiHelper.Scanner.Options.TempDirectory != Settings.TempDirectory)
                   {
                       SavapiHelper.Scanner.Options.TempDirectory = Settings.TempDirectory;
                   }

                   SavapiHelper.Scanner.Options.Fpc = true;
                   SavapiHelper.Scanner.Options.FpcTimeout = 20;
                   ActiveExtensions = !Settings.ScanAllFiles ? Settings.Extensions.ToAllowedExtensionsString() : string.Empty;
                   var extensionsToScan = ActiveExtensions;

                   if (Savapi.onAccess != null)
                   {
                       Savapi.onAccess.ExtensionsList = extensionsToScan;
                   }
               }
            }
        }

        /// <summary>
        /// Static version used by Connect. It writes Settings into the given scanner, changing only
        /// values that differ. Without a recursion limit the depth is set to 0; Fpc is off with a
        /// timeout of 1, and the extension policy is CUSTOM. It rebuilds ActiveExtensions, which
        /// Connect then hands to on-access scanning.
        /// </summary>
        public static void SetOptions(Scanner scanner)
        {
            if (Settings != null)
            {
                if (scanner.Options.ScanArchive != Settings.ScanArchive)
                {
                    scanner.Options.ScanArchive = Settings.ScanArchive;
                }

                if (scanner.Options.ArchiveMaxCount != Settings.ArchiveMaxCount)
                {
                    scanner.Options.ArchiveMaxCount = Settings.ArchiveMaxCount;
                }

                if (scanner.Options.ArchiveMaxRatio != Settings.ArchiveMaxRatio)
                {
                    scanner.Options.ArchiveMaxRatio = Settings.ArchiveMaxRatio;
                }

                if (Settings.LimitRecursionDepth)
                {
                    if (scanner.Options.ArchiveMaxRecursion != Settings.ArchiveMaxRecursion)
                    {
                        scanner.Options.ArchiveMaxRecursion = Settings.ArchiveMaxRecursion;
                    }
                }
                else
                {
                    scanner.Options.ArchiveMaxRecursion = 0;
                }

                if (scanner.Options.ArchiveMaxSize != Settings.ArchiveMaxSize)
                {
                    scanner.Options.ArchiveMaxSize = Settings.ArchiveMaxSize;
                }

                if (scanner.Options.HeuristicLevel != Settings.HeuristicLevel)
                {
                    scanner.Options.HeuristicLevel = Settings.HeuristicLevel;
                }

                if (scanner.Options.HeuristicMacroDetection != Settings.HeuristicMacroDetection)
                {
                    scanner.Options.HeuristicMacroDetection = Settings.HeuristicMacroDetection;
                }

                if (scanner.Options.MailboxScan != Settings.MailboxScan)
                {
                    scanner.Options.MailboxScan = Settings.MailboxScan;
                }

                if (scanner.Options.MimeScan != Settings.MimeScan)
                {
                    scanner.Options.MimeScan = Settings.MimeScan;
                }

                if (scanner.Options.PgpScan != Settings.PgpScan)
                {
                    scanner.Options.PgpScan = Settings.PgpScan;
                }

                if (scanner.Options.Repair != Settings.Repair)
                {
                    scanner.Options.Repair = Settings.Repair;
                }

                if (scanner.Options.ReportEncryptedMime != Settings.ReportEncryptedMime)
                {
                    scanner.Options.ReportEncryptedMime = Settings.ReportEncryptedMime;
                }

                if (!string.IsNullOrWhiteSpace(Settings.ScanMode) && scanner.Options.ScanMode != Settings.ScanMode)
                {
                    scanner.Options.ScanMode = Settings.ScanMode;
                }

                if (scanner.Options.ScanProgress != Settings.ScanProgress)
                {
                    scanner.Options.ScanProgress = Settings.ScanProgress;
                }

                if (scanner.Options.ScanTimeout != Settings.ScanTimeout)
                {
                    scanner.Options.ScanTimeout = Settings.ScanTimeout;
                }

                if (!string.IsNullOrWhiteSpace(Settings.TempDirectory) && scanner.Options.TempDirectory != Settings.TempDirectory)
                {
                    scanner.Options.TempDirectory = Settings.TempDirectory;
                }

                scanner.Options.Fpc = false;
                scanner.Options.FpcTimeout = 1;

                scanner.Options.ApcFileExtensionsPolicy = "CUSTOM";
                scanner.Options.ApcFileExtensionsCheckOnly = "";

                ActiveExtensions = !Settings.ScanAllFiles ? Settings.Extensions.ToAllowedExtensionsString() : string.Empty;
                
            }
        }

        /// <summary>
        /// Gets the current options
        /// </summary>
        public void GetOptions()
        {
            // Sends the current options to the client as the string form of Settings. The temp
            // directory is hidden; when it doesn't exist, av_temp is created hidden at the root of
            // the system drive, for example C:\av_temp when the system folder is on C:. Non-empty
            // options set OptionsLoaded and move State to Started. Without Settings, an empty
            // string is sent and OptionsLoaded is false.
            if (Settings != null)
            {
                var result = Settings.ToString();

                if (Directory.Exists(Settings.TempDir))
                {
                    DirectoryInfo di = new DirectoryInfo(Settings.TempDir);
                    // Assigning Attributes replaces all existing attributes with Hidden.
                    di.Attributes = FileAttributes.Hidden;
                }
                else
                {
                    string path = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory + Path.DirectorySeparatorChar), "av_temp");
                    try
                    {
                        DirectoryInfo di = new DirectoryInfo(path);
                        di.Create();
                        di.Attributes = FileAttributes.Hidden;
                    }
                    catch (Exception ex)
                    {
                        Log.Write("di.Attributes = FileAttributes.Hidden " + ex.Message);
                    }
                }

                OnOptionsLoad(result); 
                if (_avStates != null)
                {
                    _avStates.OptionsLoaded = !string.IsNullOrWhiteSpace(result);
                }
                State = SavapiHelper.SavapiState.Started;
                OnAvStateChanged();

                return;
            }
			OnOptionsLoad(string.Empty);
            if (_avStates != null)
            {
                _avStates.OptionsLoaded = false;
            }
        }

        private void OnOptionsLoad(string result)
        {
            try
            {
                if (CommMgr.IsOpen)
                {
                    CommMgr.Subscriber.OnOptionsLoaded(result);
                }
            }
            catch (CommunicationObjectAbortedException ex)
            {
                Log.Write(ex);
                Log.Write("KLIJENT NESTAO");
            }
            catch (Exception ex)
            {
                Log.Write("SAVAPI STATE CHANGED EXCEPTION: " + ex.Message);
            }
        }

        /// <summary>
        /// Restores a set of files from quarantine
        /// </summary>
        /// <param name="path">Path to file containing a list of files to restore</param>
        public void RestoreFromQuarantine(string path)
        {
			// Restores quarantined items listed one GUID per line in the file at path. Protection
			// is off meanwhile, so OnActiveProtectionEvent ignores the restored files, and finally
			// puts the previous value back. Unknown GUIDs are skipped, a failed item is logged
			// without stopping the rest, and the list file is deleted at the end whatever
			// happened.
			Wow64Interop.DisableWow64FSRedirection(ref Wow64Value);
            var isEnabled = Settings.ApEnabled;
            try
            {
                var files = File.ReadAllLines(path);
                // Protection is switched off only after the list has been read, so a missing list
                // file leaves it unchanged.
                Settings.ApEnabled = false;
                for (var i = 0; i < files.Length; i++)
                {
                    var guid = files[i];
                    try
                    {
                        var quarItem = Quarantine.GetItem(guid);

                        if (quarItem != null)
                        {
                            Quarantine.Restore(guid);
                            // Progress uses integer division: item 1 of 4 reports 25.
                            OnQuarantineRestoreProgress(quarItem.OriginalPath, i * 100 / files.Length);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write(string.Format("ERROR RESTORING FILE: {0} , Message: {1}, StackTrace: {2}", guid, ex.Message, ex.StackTrace));
                        continue;
                    }
                }
                _alwaysAllowedList?.SaveContent();
                OnQuarantineUpdated();
            }
            catch (Exception ex)
            {
                Log.Write("ERROR RESTORING FROM QUARANTINE: " + ex.Message);
            }
            finally
            {
                Settings.ApEnabled = isEnabled;
                try
                {
                    try
                    {
                        Wow64Interop.DisableWow64FSRedirection(ref Wow64Value);
                        System.IO.File.Delete(path);
                    }
                    catch
                    {
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("RESTORE FROM QUARANTINE: FAILED TO DELETE QUARANTINE LIST: " + ex.Message);
                }
            }
        }

        public void ShutDown()
        {
            Close();
        }

        public void ResetEngineCache()
        {
        }

        /// <summary>
        /// Cancels only an update started by UpdateDatabase that is still running.
        /// </summary>
        public void CancelUpdate()
        {
            if (_updater != null && _updater.UpdateRunning)
            {
                _updater.CancelUpdate();
            }
        }

        public bool IsUpdateProgressActive()
        {
            return _updater != null && _updater.UpdateRunning;
        }

        /// <summary>
        /// Sets the state to service.
        /// Common use case: if the Service is in SCAN_STARTED state, and Tray is just loaded, the Tray must de notified about Service current state
        /// </summary>
        /// <param name="state">The state.</param>
        public void SetStateToService(SavapiHelper.SavapiState state)
        {
            // Lets a client set State; an unchanged value is not broadcast again.
            if (state == State)
            {
                return;
            }
            State = state;
            OnAvStateChanged();
        }

        public void KeepAliveClient(string message)
        {
            Console.WriteLine("Service recieved: " + message);
            Log.Write("Service recieved Keep Alive: " + message);
        }

        public void UpdateDefinitionsLastResult(bool available)
        {
            WscNotifier.UpdateAvailable = available;
        }

        /// <summary>
        /// Deletes a set of files from quarantine
        /// </summary>
        /// <param name="path">Path to file containing a list of files to restore</param>
        public void DeleteFromQuarantine(string path)
        {
			// Deletes quarantined items listed one GUID per line. An empty list returns before the
			// list file is deleted and before any notice is sent; otherwise the list file is
			// removed and the client is told to refresh.
			Wow64Interop.DisableWow64FSRedirection(ref Wow64Value);
			var guidToDelete = File.ReadAllLines(path);
            if (guidToDelete.Length == 0)
            {
                return;
            }
            
            foreach (var guid in guidToDelete)
            {
                if (guid == null)
                    continue;
                Quarantine?.Delete(guid);
            }

            try
            {
                System.IO.File.Delete(path);
            }
            catch (Exception ex)
            {
                Log.Write("FAILED TO DELETE QUARANTINE LIST: " + ex.Message);
            }

            OnQuarantineUpdated();
        }

        /// <summary>
        /// Deletes a set of instances from history
        /// </summary>
        /// <param name="path">Path to file containing a set of instances ID from history</param>
        public void DeleteFromHistory(string path)
        {
            // Each line of the file is passed to HistoryFile.Delete as an id, and the client is
            // then told that the history changed.
            using (var stream = new StreamReader(path))
            {
                string id;
                while ((id = stream.ReadLine()) != null)
                {
                    HistoryFile.Delete(id);
                }
            }
            OnHistoryOperationCompleted();
        }

        public void UpdateAlwaysAllowed(string path)
        {
            // The fixed GUID string is a request to clear, not a path: the list is emptied in
            // memory and erased from disk. The second erase runs only if the first succeeds, and
            // either failure is logged. Any other value loads the list from that path.
            if (path == "{8532B84C-7DB2-400D-9ED4-726FDC5E6631}")
            {
                // Is Cleared
                if (_alwaysAllowedList != null)
                {
                    _alwaysAllowedList.Items.Clear();
                    if (!_alwaysAllowedList.EraseFromDisk(path) || !_alwaysAllowedList.EraseFromDisk())
                    {
                        Log.Write("FAILED TO REMOVE ALWAYS ALLOWED LIST FROM DISK");
                    }
                }
                return;
            }

            _alwaysAllowedList = AlwaysAllowed.Load(path);
        }

        #endregion

        #region private methods

        /// <summary>
        /// Reads a finding list with BinaryFormatter, resolving types through ServiceTypesBinder. A
        /// failed read or deserialization is logged and gives null; a payload that isn't a
        /// List&lt;FileStatusData&gt; throws InvalidCastException to the caller.
        /// </summary>
        public static List<FileStatusData> DeserializeValues(string path)
        {
            object result = null;
            BinaryFormatter bf = new BinaryFormatter { Binder = new ServiceTypesBinder() };

            try
            {
                using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    result = bf.Deserialize(fileStream);
                }
            }
            catch
            {
                Log.Write("Failed to deserialize values from: " + path);
                return null;
            }

            return result == null ? null : (List<FileStatusData>)result;
        }

        /// <summary>
        /// Writes the list with BinaryFormatter, replacing the file; failures are logged and
        /// swallowed.
        /// </summary>
        public static void SerializeValues(string path, List<FileStatusData> values)
        {
            BinaryFormatter bf = new BinaryFormatter();
            try
            {
                using (FileStream fileStream = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    bf.Serialize(fileStream, values);
                }
            }
            catch
            {
                Log.Write("Failed to serialize data to: " + path);
                return;
            }
        }

        public void GetState()
        {
            OnAvStateChanged();
        }

        #region update

        /// <summary>
        /// Updates database
        /// </summary>
        public void UpdateDatabase()
        {
			// Starts an asynchronous definitions update. It is refused while an update or reload
			// is running, queued once while a scan runs, and refused when the lock file can't be
			// taken. OnUpdateDatabaseFinished releases the lock and updates State.
			if (State == SavapiHelper.SavapiState.Updating || State == SavapiHelper.SavapiState.ReloadingEngine)
			{
				return;
			}

			if (State == SavapiHelper.SavapiState.ScanStarted)
			{
				// Contains keeps at most one update waiting in the queue.
				if (!PendingOperationsQueue.Contains(PendingOperations.UpdateDatabase))
				{
					PendingOperationsQueue.Enqueue(PendingOperations.UpdateDatabase);
				}
				return;
			}

            if (!Lock())
            {
                return;
            }

            Log.Write("Update of defitnitions started...");

			State = SavapiHelper.SavapiState.Updating;
			OnAvStateChanged();

            Updater updater = new Updater();
            updater.UpdateFinished += OnUpdateDatabaseFinished;
            updater.OnUpdateProgress += OnUpdateDatabaseProgress;
            updater.UpdateEngine();

            _updater = updater;
        }

        /// <summary>
        /// Updates database
        /// </summary>
        public void UpdateDatabaseNonAsync()
        {
            // Same guards and steps as UpdateDatabase, but the updater isn't stored in _updater,
            // so CancelUpdate and IsUpdateProgressActive don't see it.
            if (State == SavapiHelper.SavapiState.Updating || State == SavapiHelper.SavapiState.ReloadingEngine)
            {
                return;
            }

            if (State == SavapiHelper.SavapiState.ScanStarted)
            {
                if (!PendingOperationsQueue.Contains(PendingOperations.UpdateDatabase))
                {
                    PendingOperationsQueue.Enqueue(PendingOperations.UpdateDatabase);
                }
                return;
            }

            if (!Lock())
            {
                return;
            }

            Log.Write("Update of defitnitions started...");

            State = SavapiHelper.SavapiState.Updating;
            OnAvStateChanged();

            Updater updater = new Updater();
            updater.UpdateFinished += OnUpdateDatabaseFinished;
            updater.OnUpdateProgress += OnUpdateDatabaseProgress;
            updater.UpdateEngine();
        }


        private void OnUpdateDatabaseProgress(SavapiUpdateProgress progress)
        {
            Log.Write(string.Format("Updating file: {0} ({1})", progress.Filename, progress.PercentDone));
        }

        /// <summary>
        /// Releases the database lock and then maps the result: Failed gives UpdateError, NotNeeded
        /// gives Started, and UpdateSuccess reloads the engine. State is set to Started before
        /// ReloadEngine is called, because ReloadEngine returns at once while State is Updating.
        /// </summary>
        public void OnUpdateDatabaseFinished(object sender, UpdateFinishedEventArgs e)
        {
            Unlock();
            if (e.UpdateResult == UpdateResult.Failed)
            {
                Log.Write("Update completed with error.");
                State = SavapiHelper.SavapiState.UpdateError;
                OnAvStateChanged();
            }
            else
            {
                State = SavapiHelper.SavapiState.Started;

                if (e.UpdateResult == UpdateResult.NotNeeded)
                {
                    Log.Write("Database is already up to date.");
                    OnAvStateChanged();
                }
                else if (e.UpdateResult == UpdateResult.UpdateSuccess)
                {
                    Log.Write("Database is updated successfully.");
                    ReloadEngine();
                }
                else
                {
                    OnAvStateChanged();
                }
            }
        }
        #endregion


        /// <summary>
        /// True when opening the file exclusively for reading throws IOException; finally closes
        /// the stream if it was opened.
        /// </summary>
        protected virtual bool IsFileLocked(FileInfo file)
        {
            FileStream stream = null;
            try
            {
				Wow64Interop.DisableWow64FSRedirection(ref Wow64Value);
                stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }

            //file is not locked
            return false;
        }

        /// <summary>
        /// Finishes a reload: stores the update time and definitions version in Settings, or in the
        /// settings file when Settings is null. The client is notified over the channel, or through
        /// an update_gui command file when no client is connected, and State returns to Started.
        /// </summary>
        private void EngineReloaded()
        {
            if (Settings != null)
            {
                Settings.UpdateDate = DateTime.Now;
                var vdf_version = SavapiNET.Savapi.VdfVersion;
                Settings.VdfVersion = vdf_version;
            }
            else
            {
                try
                {  
                var settings = new Settings(SavapiHelper.SettingsPath);
                settings.Load();
                settings.Set("UpdateDate", DateTime.Now.ToBinary());
                settings.Set("VdfVersion", SavapiNET.Savapi.VdfVersion);
                }
                catch (Exception ex)
                {
                    
                }
            }

            if (CommMgr != null && CommMgr.IsOpen)
            {
                try
                {
                    CommMgr.Subscriber.OnEngineReloaded();
                }
                catch (CommunicationObjectAbortedException ex)
                {
                    Log.Write("OnEngineReloaded(): KLIJENT NESTAO: " + ex.Message);
                }
                catch (Exception ex)
                {
                    Log.Write("OnEngineReloaded(): " + ex.Message);
                }
            }
            else
            {
                try
                {
                    CommandWatcher.CreateCommand("update_gui");
                }
                catch (Exception ex)
                {
                    Log.Write("ReloadEngine(): Failed to create notify file", ex.Message);
                }
            }
			
            State = SavapiHelper.SavapiState.Started;
            OnAvStateChanged();
        }
        
        /// <summary>
        /// Reloads the engine while holding the database lock. It is refused while an update or
        /// reload is running, and queued once while a scan runs. A reload that throws is tried once
        /// more; if that also fails, the exception propagates after finally has released the lock.
        /// </summary>
        public void ReloadEngine()
        {
			if (State == SavapiHelper.SavapiState.Updating || State == SavapiHelper.SavapiState.ReloadingEngine)
			{
				return;
			}

            if (State == SavapiHelper.SavapiState.ScanStarted)
            {
                if (!PendingOperationsQueue.Contains(PendingOperations.ReloadEngine))
                {
                    PendingOperationsQueue.Enqueue(PendingOperations.ReloadEngine);
                }
                return;
            }

            try
            {
                if (!Lock())
                {
                    return;
                }

                Log.Write("Reloading engine...");

                State = SavapiHelper.SavapiState.ReloadingEngine;
                OnAvStateChanged();

                try
                {
                    Savapi.ReloadEngine();
                    Log.Write(State != SavapiHelper.SavapiState.Error
                       ? "Engine reloaded successfully."
                       : "Engine failed to reload.");
                }
                catch (Exception ex)
                {
					Savapi.ReloadEngine();
					Log.Write("Engine failed to reload", ex.ToString());
                }
            }
            finally
            {
                Unlock();
            }
        }
        #endregion

        /// <summary>
        /// Raises MaxItemsInObjectGraph to the maximum on every operation of the endpoint, so large
        /// object graphs can be serialized.
        /// </summary>
        private void ConfigureClientEndPoint(ServiceEndpoint endPoint)
        {
            foreach (OperationDescription operation in endPoint.Contract.Operations)
            {
                var dataContractBehavior = operation.Behaviors.Find<DataContractSerializerOperationBehavior>();
                if (dataContractBehavior != null)
                {
                    dataContractBehavior.MaxItemsInObjectGraph = int.MaxValue;
                }
            }
        }

        private void OnError(Exception ex)
        {
        }

        /// <summary>
        /// Sends queued findings to the client until ScanDataQueue is empty and
        /// IsThreadQueueFinished is set, yielding with Sleep(0) between attempts. When the channel
        /// is closed, it asks CommMgr to report and wait, and sends through the on-access report
        /// call if the channel is open again. Pipe errors and other errors are reported to CommMgr
        /// as failures, and an item whose send failed is not queued again.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void DispatchScanResults()
		{
			while (!ScanDataQueue.IsEmpty || !IsThreadQueueFinished)
			{
                FileStatusData itemDequeued;
                if (!ScanDataQueue.TryDequeue(out itemDequeued))
                {
                    Thread.Sleep(0);
                }
                else
                {
                    try
                    {
                        if (CommMgr.IsOpen)
                        {
                            CommMgr.Subscriber.OnAvReportFileStatusData(itemDequeued);
                        }
                        else
                        {
                            Log.Write("ReportApFileStatusData() FAILED TO SEND REPORT: CommMgr.Subscriber = " +
                                      CommMgr.CommunicationObject.State);
                            Log.Write("Opening subscriber...");
                            CommMgr.ReportAndWait(-1);
                            if (CommMgr.IsOpen)
                            {
                                CommMgr.Subscriber.OnAvApReportFileStatusData(itemDequeued);
                            }
                        }
                    }
                    catch (CommunicationObjectAbortedException)
                    {
                        Log.Write("KLIJENT NESTAO");
                    }
                    catch (PipeException e)
                    {
                        Log.Write("ReportApFileStatusData(): Error occured within named pipe: " + e.Message);
                        CommMgr.ReportFailure();
                    }
                    catch (Exception ex)
                    {

                        Log.Write(string.Format("ERROR SCANNING FILE \"{0}\": {1}", itemDequeued.FileDetails.Name,
                            ex.Message));
                        CommMgr.ReportFailure();
                    }
                    Thread.Sleep(0);
                }
			}
		}
        
        /// <summary>
        /// Builds a name of the form PUA.Win.&lt;name&gt;.B; for example "a.exe" gives
        /// "PUA.Win.a.exe.B".
        /// </summary>
        private string GetFakeVirusName(string fileName)
        {
            return string.Format("PUA.Win.{0}.B", fileName);
        }

        /// <summary>
        /// Takes the database lock by creating the lock file with an exclusive handle and
        /// DeleteOnClose. A second Lock while that handle is open fails with a sharing violation
        /// and returns false, and so does any other error.
        /// </summary>
        public static bool Lock()
        {
            try
            {
                LockHandle = File.Create(LockFilePath, 4, FileOptions.DeleteOnClose);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Closing the handle deletes the lock file; does nothing when no lock is held.
        /// </summary>
        public static void Unlock()
        {
            if (LockHandle != null)
            {
                LockHandle.Close();
                LockHandle = null;
            }
        }
        /// <summary>
        /// Releases the database lock when an update started during initialization finishes.
        /// </summary>
        public void OnUpdateDatabaseFinishedOnInit(object sender, UpdateFinishedEventArgs e)
        {
            Unlock();
        }

	    /// <summary>
	    /// Handles command files. restart_host closes the host and opens a new one. reload_engine
	    /// reloads the engine, then sends WSC a state cast from 0 or 1, chosen by whether on-access
	    /// scanning was enabled before the reload. wscnotifyrenew reports OFF with upToDate set.
	    /// Unknown commands are ignored.
	    /// </summary>
	    private void ProcessCommand(string commandText)
	    {
		    if (commandText == "restart_host")
		    {
			    Host.Close();
			    ConnectHost();
		    }
			else if (commandText == "reload_engine")
			{
				int watcherEnableWsc = SavapiNET.Savapi.IsOaAccessEnabled ? 0 : 1;

				ReloadEngine();

				WscNotifier.UpdateStatus((WSC_SECURITY_PRODUCT_STATE)watcherEnableWsc);
				
			}
			else if (commandText == "wscnotifyrenew")
			{
				WscNotifier.UpdateStatus(WSC_SECURITY_PRODUCT_STATE.WSC_SECURITY_PRODUCT_STATE_OFF, upToDate: true);
			}
	    }
        
        /// <summary>
        /// Shuts the service down in order: WSC and ELAM, the pending-operations timer, any update,
        /// the watcher loops, a running scan, on-access scanning, the engine, the command watcher,
        /// the host and the watchers. Each step has its own try, so a failing step doesn't stop the
        /// later ones. Closing StatusFile at the end deletes it, which marks the service as
        /// stopped.
        /// </summary>
        public void Close()
        {
            try
            {
                try
                {
                    WscNotifier.CancellationToken?.Cancel();
                }
                catch (Exception)
                {
                    // ignored
                }

                try
                {
                    WscNotifier.CloseElam();
                }
                catch (Exception ex)
                {
                    Log.Write("CloseElam Ex: " + ex.Message);
                }

                try
                {
                    if (pendingOperationsTimer != null)
                    {
                        pendingOperationsTimer.Stop();
                        // With the timer null, the null-checked Start calls in Subscribe and
                        // InitializeEngine no longer start it.
                        pendingOperationsTimer = null;
                    }
				}
				catch (Exception)
				{
					// ignored
				}

                try
                {
                    CancelUpdate();
                }
                catch (Exception)
                {
                    // ignored
                }

                try
                {
                    _cancellationToken?.Cancel();
                }
                catch (Exception)
                {

                }

                try
                {
                    AbortScan();
                }
                catch (Exception)
                {
                    // ignored
                }
                // uninit stuff
                try
                {
                    Savapi.OnAccessStopScan();
                }
                catch (Exception ex)
                {
                    Log.Write("OnStop OnAccessStopScan: " + ex.StackTrace);
                }

                try
                {
                    Savapi.Uninitialize();
                }
                catch (Exception ex)
                {
                    Log.Write("OnStop Uninitialize: " + ex.StackTrace);
                }

                try
                {
                    CommandWatcher?.Dispose();
                }
                catch (Exception)
                {
                    //ignored
                }

                try
                {
					if (Host != null)
					{
						Host.Close();
						Host = null;
					}
                }
                catch (Exception ex)
                {
                    Log.Write("OnStop Host: " + ex.StackTrace);
                }

                try
                {
                    if (FileWatchers != null)
                        foreach (var watcher in FileWatchers)
                        {
                            watcher.EnableRaisingEvents = false;
                            watcher.Dispose();
                        }
                }
                catch (Exception)
                {
                    //ignored
                }

                if (StatusFile != null)
                {
                    StatusFile.Close();
                }
            }
            catch (Exception ex)
            {
                Log.Write(String.Format("Close: " + ex.Message));
            }
        }
        #region extensions

        /// <summary>
        /// Checks the file's extension against Settings.Extensions; a name without an extension is
        /// looked up as ".", so "README" checks ".".
        /// </summary>
        public bool IsOnExtensionsList(string fileName)
        {
            string extension = Path.GetExtension(fileName);

            if (string.IsNullOrEmpty(extension))
                extension = ".";

            return Settings.Extensions.Contains(extension);
        }

        #endregion

        /// <summary>
        /// Logs a failed scan unless the file is already being scanned; always returns false.
        /// </summary>
        public bool FallOff(SavapiException eex, string fileName)
        {
            if (eex.Code != Status.FileAlreadyScanning)
            {
                Log.Write(string.Format("Failed to scan {0}: {1} - {2}", fileName, eex.Code, eex.Message));
            }
            return false;
        }

        /// <summary>
        /// Delegate nested in the class, so inside this class the name Action refers to it rather
        /// than to System.Action.
        /// </summary>
        public delegate void Action();
    }
}
