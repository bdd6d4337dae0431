using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security;
using Microsoft.Win32;
using Setup;
using System.Threading;
using System.Collections.Generic;
namespace SavapiNET
{
    using nint = System.IntPtr;

    /// <summary>
    /// Singleton access to Savapi interface
    /// </summary>
    public static class Savapi
    {
        /// <summary>
        /// Must stay referenced for the life of the native registration; the native side holds only
        /// a function pointer, so a collected delegate would be called after it is gone.
        /// </summary>
        private static EventHandler<LoggerEventArgs> onLoggerMessage;
        private static LogCallback logCallback;

        #region events

        /// <summary>
        ///  Called when OnAccess scanner is being created, forbidden to perform any long running operations here
        /// </summary>
        public static event EventHandler<OnAccessInstanceEventArgs> OnAccessScannerInitCallback;
        /// <summary>
        /// Called when OnAccess scanner is to be destroyed, forbidden to perform any long running operations here
        /// </summary>
        public static event EventHandler<OnAccessInstanceEventArgs> OnAccessScannerUninitCallback;
        #endregion
        /// <summary>
        /// What should RealtimeScan do when engine reload is needed, default automatic
        /// </summary>
        public static EngineReloadHandling EngineReloadHandling { get; private set; }
        /// <summary>
        /// Occurs when a <see cref="SavapiNET.Scanner"/> logs a message. If <see cref="SavapiNET.Savapi.LogLevel"/> is set to
        /// <see cref="SavapiNET.LoggingLevel.None"/>, any <see cref="SavapiNET.LoggerEventArgs"/> will not occur. Setting <see cref="SavapiNET.Savapi.LogLevel"/>
        /// at any point will detach/reattach the logger
        /// </summary>
        public static event EventHandler<LoggerEventArgs> OnLoggerMessage
        {
            add { AddLoggerEventHandler(value); }
            remove { RemoveLoggerEventHandler(value); }
        }

        private static LoggingLevel logLevel = LoggingLevel.Error;
        /// <summary>
        /// Gets/sets the logging level for the logger. Default is <see cref="SavapiNET.LoggingLevel.Error"/>
        /// </summary>
        public static LoggingLevel LogLevel
        {
            get
            {
                return logLevel;
            }

            set
            {
                // Skipping an unchanged level avoids a needless native re-registration call.
                if (logLevel == value)
                {
                    return;
                }

                logLevel = value;
                // Re-registers with the current logCallback, which may still be null if no handler
                // was ever added.
                RegisterLoggerCallback();  // Changes the level there
            }
        }
        /// <summary>
        /// Static initializers run in textual order, so this must stay above _savapiSdkBinPath,
        /// which reads ApplicationDataPath.
        /// </summary>
        private static string AppDataPath=GetAppDataPath();
        /// <summary>
        /// With no registry value the path starts with an empty string and so becomes relative to
        /// the current directory.
        /// </summary>
        private static string _savapiSdkBinPath = $"{ApplicationDataPath}{LabelSetup.LabelName}\\MotifLib";
        private static bool oaInitialized;
        private static bool apcInitialized;

        private static nint savapiModuleHandle = nint.Zero;

        /// <summary>
        /// Indicates, whether the instance has been initialized.
        /// </summary>
        /// <value><c>true</c> if is initialized; otherwise, <c>false</c>.</value>
        public static bool IsInitialized
        {
            // Set only as the last step of Initialize and cleared in Uninitialize, so a failed
            // Initialize leaves this false.
            get { return globalInitProperties != null; }
        }

        /// <summary>
        /// Indicates, whether the <see cref="OnAccess"/> engine has been initialized.
        /// </summary>
        /// <value><c>true</c> if is initialized; otherwise, <c>false</c>.</value>
        public static bool IsOnAccessInitialized
        {
            get { return oaInitialized; }
        }


        /// <summary>
        /// Indicates, whether the <see cref="FalsePositiveControl"/> engine has been initialized.
        /// </summary>
        /// <value><c>true</c> if is initialized; otherwise, <c>false</c>.</value>
        public static bool IsApcInitialized
        {
            get { return apcInitialized; }
        }

        /// <summary>
        /// Gets the global init properties the library was initialized with.
        /// </summary>
        public static SavapiGlobalInitProperties GlobalInitProperties
        {
            get { return globalInitProperties; }
        }

        /// <summary>
        /// Gets references to <see cref="OnAccess"/> handling class.
        /// </summary>
        /// <value>On access handling class.</value>
        public static OnAccess onAccess;

        /// <summary>
        /// Gets references to <see cref="FalsePositiveControl"/> handling class.
        /// </summary>
        public static FalsePositiveControl falsePositiveControl;
        /// <summary>
        /// Gets options representing Global options
        /// </summary>
        internal static SavapiGlobalOptions globalOptions = new SavapiGlobalOptions();

        /// <summary>
        /// Gets the version of the actual library.
        /// </summary>
        /// <value>The version.</value>
        public static Version Version
        {
            get
            {
                SAVAPI_version version = new SAVAPI_version();
                CheckResult(NativeMethods.SAVAPI_get_version(ref version));
                return new Version(version.major, version.minor, version.build_major, version.build_minor);
            }
        }

        /// <summary>
        /// Gets the engine version.
        /// </summary>
        /// <value>The engine version.</value>
        public static string EngineVersion
        {
            get
            {
                SAVAPI_version engineVersion = new SAVAPI_version();
                SAVAPI_version enginePackVersion = new SAVAPI_version();
                SAVAPI_version vdfVersion = new SAVAPI_version();

                CheckResult(NativeMethods.SAVAPI_engine_versions_get(ref engineVersion, ref enginePackVersion, ref vdfVersion));

                Version eVersion = new Version(engineVersion.major, engineVersion.minor, engineVersion.build_major, engineVersion.build_minor);
                Version epVersion = new Version(enginePackVersion.major, enginePackVersion.minor, enginePackVersion.build_major, enginePackVersion.build_minor);
                Version vVersion = new Version(vdfVersion.major, vdfVersion.minor, vdfVersion.build_major, vdfVersion.build_minor);

                return string.Format("{4}{0}{3}{5}{1}{3}{6}{2}",
                    eVersion, epVersion, vVersion, Environment.NewLine, "Engine version: ",
                    "Engine pack: ", "VDF version: ");
            }
        }

        /// <summary>
        /// Gets only the vdf version. In case of exception, assumes a default value of 8.20.21.22
        /// </summary>
        public static Version VdfVersion
        {
            get
            {
                try
                {
                    SAVAPI_version engineVersion = new SAVAPI_version();
                    SAVAPI_version enginePackVersion = new SAVAPI_version();
                    SAVAPI_version vdfVersion = new SAVAPI_version();
                    CheckResult(NativeMethods.SAVAPI_engine_versions_get(ref engineVersion, ref enginePackVersion, ref vdfVersion));
                    return new Version(vdfVersion.major, vdfVersion.minor, vdfVersion.build_major, vdfVersion.build_minor);
                }
                catch (Exception)
                { /*hide*/ }
                // Any failure, including an uninitialized engine, yields this fixed fallback
                // instead of throwing.
                return new Version(8, 20, 21, 22);
            }
        }

        private static SavapiGlobalInitProperties globalInitProperties;

        /// <summary>
        /// Restarts the engine. Any Scanner and OnAccess instances using this instance 
        /// are up for re-initialization. The subscriber will also notify about this event
        /// </summary>
        /// EngineReload event is also triggered
        /// <exception cref="SavapiException"></exception>
        public static void RestartEngine()
        {
            // ReloadStarted is raised before the native call and SignalReloadDone always after it,
            // even on failure, so waiting listeners are released before the exception is thrown.
            EngineReloaded.SafeInvoke(null, new ReloadEngineEventArgs(ReloadEvent.ReloadStarted));
            Status status = NativeMethods.SAVAPI_reload_engine();
            // signal reinitialization to avoid thread locking
            EngineReloaded.SafeInvoke(null, new ReloadEngineEventArgs(ReloadEvent.SignalReloadDone));
            if (Status.Success != status)
                throw new SavapiException(status);
        }

        /// <summary>
        /// Returns the link to bacoffice label
        /// </summary>
        public static string BackofficeLink { get { return LabelSetup.BackofficeLink; } }
        /// <summary>
        /// Returns the link to license
        /// </summary>
        public static string LicenseLink { get { return LabelSetup.LicenseLink; } }
        /// <summary>
        /// Returns the domain info
        /// </summary>
        public static string DomainInfo { get { return LabelSetup.DomainInfo; } }
        /// <summary>
        /// Returns the labelid
        /// </summary>
        public static int LabelId
        {
            get {
                int id;
                // A non-numeric label id gives 0 rather than an exception.
                if(!Int32.TryParse(LabelSetup.LabelId, out id))
                {
                    System.Console.Error.WriteLine("|Savapi| Failed ot parse labeId");
                    id = 0;
                }
                return id;
            }
        }

        /// <summary>
        /// Returns the key name
        /// </summary>
        public static string DescriptionName { get { return LabelSetup.LabelName; } }

        private static string GetAppDataPath()
        {
            try
            {
                // Any registry failure or a missing key falls back to an empty string, never an
                // exception.
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey($"Software\\{LabelSetup.CompanyName}\\{LabelSetup.LabelName}"))
                {
                    if (regKey != null)
                    {
                        return (string)regKey.GetValue("AppDataPath", string.Empty);
                    }
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Returns the protected application data
        /// </summary>
        public static string ApplicationDataPath { get { return AppDataPath; } }


        /// <summary>
        /// Returns the custom mark of the label, -1 if none is set
        /// </summary>
        public static int Mark
        {
            get
            {
                { 
                    // A null custom key maps to -1.
                    int? val = LabelSetup.GetCustom1Key();
                    if (val != null)
                        return (int)val;
                    
                    return -1;
                }

            }
        }


        /// <summary>
        /// Returns the application version
        /// </summary>
        public static string AppVer
        {
            get { 
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                // Only major.minor.build of the executing assembly; the revision is dropped.
                return string.Format("{0}.{1}.{2}", version.Major, version.Minor, version.Build);
            }
        }


        public static string SavapiSdkBinPath
        {
            get { return _savapiSdkBinPath; }
            set { _savapiSdkBinPath = value; }
        }

        /// <summary>
        /// Initializes the Savapi library with mandatory global init properties
        /// </summary>
        /// <param name="productId">Product id.</param>
        /// <param name="protectionCloud">Protection cloud.</param>
        /// <param name="onAccessScan">On access scan.</param>
        /// <param name="engineReloadHandling">EngineReload event</param>
        /// <exception cref="SavapiException"></exception>
        public static void Initialize(uint productId, ProtectionCloud protectionCloud = ProtectionCloud.Disabled,
            OnAccessScan onAccessScan = OnAccessScan.Disabled, EngineReloadHandling engineReloadHandling = EngineReloadHandling.Automatic)
        {
            LoggingHelper.OpenLogger();
            // The logger is opened before initialization so failures during startup can be traced.
            Initialize(new SavapiGlobalInitProperties { ProductId = productId }, protectionCloud, onAccessScan, engineReloadHandling );
        }

        /// <summary>
        /// Initializes the Savapi library with more options for paths related to engine and FalsePositiveControl and UserKey 
        /// </summary>
        /// <param name="globalInitProps">Mandatories</param>
        /// <param name="protectionCloud">Opt</param>
        /// <param name="onAccessScan"></param>
        public static void Initialize(SavapiGlobalInitProperties globalInitProps, ProtectionCloud protectionCloud,
            OnAccessScan onAccessScan, EngineReloadHandling engineReloadHandling)
        {
            // Should prepare options here, since OnAccess events can start any time
            onAccess = new OnAccess();
            // These objects are created before any native init because OnAccess callbacks can
            // arrive as soon as the engine starts.
            falsePositiveControl = new FalsePositiveControl();
            onAccessPtrScanners = new List<OnAccessPtrScanners>();
            EngineReloadHandling = engineReloadHandling;
            // initializing SAVAPI with mandatory properties
            GlobalInitProperties globalInitProperties = new GlobalInitProperties
            {
                ProgramType = globalInitProps.ProductId,
                ApiMajorVersion = globalInitProps.ApiMajorVersion,
                ApiMinorVersion = globalInitProps.ApiMinorVersion,
                EngineDirectoryPath =globalInitProps.EngineDirectoryPath,
                VdfDirectoryPath = globalInitProps.VdfsDirectoryPath,
                KeyFileName = globalInitProps.KeyFileName,
            };
            // A fixed pool of 16 on-access threads with no SCM pending time.
            OnAccessInitData oaInitData = new OnAccessInitData
            {
                scmPendingTime = 0,
                threadsNumber = 16
            };
            // if different sdk dll folder is set then load library
            if (_savapiSdkBinPath != AppDomain.CurrentDomain.BaseDirectory) {
                string module = Path.Combine(_savapiSdkBinPath, "savapi.dll");
                // load library and register event to unload the library
                savapiModuleHandle = NativeMethods.LoadLibrary(module);
                // LoadLibrary returns zero on failure; this is reported as a missing file naming
                // the full path tried.
                if (savapiModuleHandle == nint.Zero)
                    throw new FileNotFoundException("The SAVAPI binary could not be loaded", module);
            }
            // Process cloud things
            ApcInitData apcInitData  = new ApcInitData 
                { 
                    ScanMode = ApcScanMode.CheckOnly, 
                    LibraryPath = _savapiSdkBinPath ,
                    CertificatePath = _savapiSdkBinPath, 
                    BlackoutRetries =1,
                    BlackoutTimeout = 1
                };
            // Internally calls platform init as well
            Status initStatus = NativeMethods.SAVAPI_initialize(ref globalInitProperties);
            // A failed init is followed by no Uninitialize, so the library loaded above is freed here.
            if (initStatus != Status.Success && initStatus != Status.Busy && savapiModuleHandle != nint.Zero)
            {
                NativeMethods.FreeLibrary(savapiModuleHandle);
                savapiModuleHandle = nint.Zero;
            }
            CheckResult(initStatus);

            // Scanner sync structures must exist before APC or OA start, since those can create
            // scanners.
            Scanner.CreateSyncStrctures();
            if (protectionCloud == ProtectionCloud.Enabled)
            {
                // If APC or OA init throws, the flag stays false and globalInitProperties stays
                // null, so IsInitialized reports false even though the core engine is up.
                CheckResult(NativeMethods.SAVAPI_APC_initialize(ref apcInitData));
                apcInitialized = true;
            }
            if (onAccessScan == OnAccessScan.Enabled)
            {
                CheckResult(NativeMethods.SAVAPI_OA_initialize(ref oaInitData));
                oaInitialized = true;
            }
            // Stores the caller's object, not a copy, so later changes to it are seen by
            // ReloadEngine.
            Savapi.globalInitProperties = globalInitProps;
        }

        private static OnAccessInstanceCallback oaInitCallback;
        private static OnAccessInstanceCallback oaUninitCallback;
        static List<OnAccessPtrScanners> onAccessPtrScanners;
        static Mutex onAccessPtrScannersMutex;

       
        /// <summary>
        /// Runs on a native thread per OA instance; a subscriber is expected to set
        /// eventArgs.scanner, which is then kept against savapi_fd for the uninit callback.
        /// </summary>
        private static int OnAccessInitCallback(nint savapi_fd)
        {
            OnAccessInstanceEventArgs eventArgs = new OnAccessInstanceEventArgs(ref savapi_fd);
            OnAccessScannerInitCallback.SafeInvoke(null, eventArgs);
            // The list is shared with the uninit callback, which may run on another native thread.
            onAccessPtrScannersMutex.WaitOne();
            onAccessPtrScanners.Add(new OnAccessPtrScanners{savapi_fd= savapi_fd, scanner=eventArgs.scanner });
            onAccessPtrScannersMutex.ReleaseMutex();
            return 0;
        }

        private static int OnAccessUninitCallback(nint savapi_fd)
        {
            onAccessPtrScannersMutex.WaitOne();
            // The entry is removed, as the engine may give its descriptor to a later instance; a
            // descriptor never recorded (Find returns null) has no scanner to release.
            OnAccessPtrScanners oaptrsoc = onAccessPtrScanners.Find(val => (val.savapi_fd == savapi_fd));
            onAccessPtrScanners.Remove(oaptrsoc);
            onAccessPtrScannersMutex.ReleaseMutex();
            if (oaptrsoc == null)
                return 0;
            OnAccessInstanceEventArgs eventArgs = new OnAccessInstanceEventArgs(ref oaptrsoc.scanner);
            OnAccessScannerUninitCallback.SafeInvoke(null, eventArgs);
            oaptrsoc.scanner.Dispose();
            return 0;
        }

        public static void OnAccessCreateScanners()
        {
            // Delegates are kept in static fields so the native side never calls into a collected
            // delegate.
            oaInitCallback = new OnAccessInstanceCallback(OnAccessInitCallback);
            oaUninitCallback = new OnAccessInstanceCallback(OnAccessUninitCallback);
            // The mutex must exist before instances are created because the init callback uses it
            // at once.
            onAccessPtrScannersMutex = new Mutex();
            CheckResult(NativeMethods.SAVAPI_OA_create_instances(oaInitCallback, oaUninitCallback));
        }

        private static Object lockOnAccess = new Object();
        /// <summary>
        /// Starts OnAccess <see cref="OnAccessScannerInitCallback"/> delegate should be set to invoke, in
        /// order to start each time instance of OnAccessScanner is created 
        /// </summary>
        /// <exception cref="SavapiException"></exception>

        public static void OnAccessStartScan()
        {
            lock (lockOnAccess)
            {
                LoggingHelper.TraceMessage("OnAccessStartScan IsOaAccessEnabled = " + IsOaAccessEnabled.ToString());
                // The enabled flag is set only when the native call succeeds; a failing status is
                // only traced, never thrown, despite the documented exception.
                Status status = NativeMethods.SAVAPI_OA_start_scan();
                if (status == Status.Success || status == Status.Busy)
                    IsOaAccessEnabled = true;
                LoggingHelper.TraceMessage("IsOaAccessEnabled? " + IsOaAccessEnabled.ToString());
                try
                {
                    CheckResult(status);
                }
                catch (Exception ex)
                {
                    LoggingHelper.TraceMessage("CheckResult? " + ex.Message);
                }
            }
        }

        public static bool IsOaAccessEnabled { get; set; } = false;

        /// <summary>
        /// Stops OnAccess <see cref="OnAccessScannerUninitCallback"/> delegate should be set to invoke, in
        /// order to stop each time instance of OnAccessScanner is created
        /// </summary>
        /// <exception cref="SavapiException"></exception>
        public static void OnAccessStopScan()
        {
            lock (lockOnAccess)
            {
                LoggingHelper.TraceMessage("OnAccessStopScan IsOaAccessEnabled = " + IsOaAccessEnabled.ToString());
                Status status = NativeMethods.SAVAPI_OA_stop_scan();
                // Cleared only when the native call succeeds; failures are only traced.
                if (status == Status.Success || status == Status.Busy)
                    IsOaAccessEnabled = false;
                try
                {
                    CheckResult(status);
                }
                catch (Exception ex)
                {
                    LoggingHelper.TraceMessage("CheckResult? " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Occurs when engine is reloaded. Called twice, first before and second after the engine reload
        /// </summary>
        public static EventHandler<ReloadEngineEventArgs> EngineReloaded;

        /// <summary>
        /// Reloads the engine, random engine folder is chosen and folder tree is copied to this folder.
        /// This is workaround for automatic updates, in order not to fail to update engine folder
        /// privileges on windows 10 as it freezes handler getting files from engine folder
        /// </summary>
        public static void ReloadEngine()
        {
           EngineReloaded.SafeInvoke(null, new ReloadEngineEventArgs(ReloadEvent.ReloadStarted));
            Status status = Status.Success;

            // SignalReloadDone follows ReloadStarted also when the reload fails or throws, so
            // listeners waiting for it are released.
            try
            {
                // The engine files are moved to a new folder and the reload uses a clone so the stored
                // init properties keep their original paths.
                using (EngineReloadHelper reloadHelper = new EngineReloadHelper(globalInitProperties.EngineDirectoryPath))
                {
                    reloadHelper.MoveEngineFiles();
                    SavapiGlobalInitProperties globalInitPropertiesClone = globalInitProperties.Clone();
                    globalInitPropertiesClone.EngineDirectoryPath = reloadHelper.MovedDirectory;
                    globalInitPropertiesClone.VdfsDirectoryPath = reloadHelper.MovedDirectory;
                    status = ReloadEngine(globalInitPropertiesClone);
                }
                // Scanners are released or reinitialized under the global scanner mutex so no scan
                // runs against a half-reloaded engine.
                Scanner.globalMutex.WaitOne();
                try
                {
                    if (status != Status.Success)
                    {
                        // On failure scanners are told to release.
                        Scanner.EngineReload.SafeInvoke(null, new ReloadEngineEventArgs(ReloadEvent.ReleaseScannerForEngineReload));
                    }
                    else
                    {
                        Scanner.EngineReload.SafeInvoke(null, new ReloadEngineEventArgs(ReloadEvent.ReinitializeScanner));
                    }
                }
                finally { Scanner.globalMutex.ReleaseMutex();  }
            }
            finally { EngineReloaded.SafeInvoke(null, new ReloadEngineEventArgs(ReloadEvent.SignalReloadDone)); }
        }

        /// <summary>
        /// Reloads the engine with full parameters as compared to <see cref="ReloadEngine()"/>
        /// </summary>
        /// <param name="globalInitProps">Global init props.</param>
        public static Status ReloadEngine(SavapiGlobalInitProperties globalInitProps)
        {
            GlobalInitProperties globalInitProperties = new GlobalInitProperties
            {
                ProgramType = globalInitProps.ProductId,
                ApiMajorVersion = 0,
                ApiMinorVersion = 0,
                EngineDirectoryPath = globalInitProps.EngineDirectoryPath,
                VdfDirectoryPath = globalInitProps.VdfsDirectoryPath,
                KeyFileName = globalInitProps.KeyFileName,
            };
            // Returns the native status without throwing; callers must check it.
            return NativeMethods.SAVAPI_reload_engine_ex(ref globalInitProperties);
        }


        /// <summary>
        /// Uninitializes the Savapi library
        /// </summary>
        /// <exception cref="SavapiException"></exception>
        /// <exception cref="AccessViolationException"></exception>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static void Uninitialize()
        {
            // Uninitialize OnAccess engine
            try
            {
                if (oaInitialized)
                {
                    CheckResult(NativeMethods.SAVAPI_OA_uninitialize());
                    // The mutex is disposed only when OA was initialized; the dispose throws if
                    // OnAccessCreateScanners never ran, which the catch swallows.
                    onAccessPtrScannersMutex.Dispose();
                }
            }
            catch (Exception msg) { LoggingHelper.TraceMessage("Uninitialize OA" + msg.Message); /*silent*/ }
            // Uninitialize APC engine
            try
            {
                if (apcInitialized)
                {
                    CheckResult(NativeMethods.SAVAPI_APC_uninitialize());
                }
            }
            catch (Exception msg) { LoggingHelper.TraceMessage("Uninitialize APC" + msg.Message); /*silent*/}

            // Uninitialize Savapi engine
            try
            {
                // Each stage is wrapped separately so a failure in one does not stop the rest of
                // the teardown.
                CheckResult(NativeMethods.SAVAPI_uninitialize());
            }
            catch (Exception msg) { LoggingHelper.TraceMessage("Uninitialize S" + msg.Message); /*silent*/ }

            // free library if loaded, once: a second Uninitialize must not free it again
            if (savapiModuleHandle != nint.Zero)
                NativeMethods.FreeLibrary(savapiModuleHandle);
            savapiModuleHandle = nint.Zero;
            // a later Initialize sets these again for what it starts
            oaInitialized = apcInitialized = false;
            // uninit deletes sync structures
            Scanner.DisposeSyncStructures();
            // Cleared last so IsInitialized turns false only after teardown.
            globalInitProperties = null;
        }
        #region create scanners

        /// <summary>
        /// Creates a new scanner. Note that the <see cref="SavapiNET.Savapi"/> must be initialized prior to this call
        /// </summary>
        public static Scanner CreateScanner()
        {
            return new Scanner();
        }


        private static Scanner CreateScanner(nint savapi_fd)
        {
            return new Scanner(ref savapi_fd);
        }


        #endregion create scanners

        #region logging

        private static void RegisterLoggerCallback()
        {
            CheckResult(NativeMethods.SAVAPI_set_log_callback(logCallback, logLevel, 0));
        }

        private static void LoggerCallback(LoggingLevel loggingLevel, string loggingMessage, nint userData)
        {
            onLoggerMessage.SafeInvoke(null, new LoggerEventArgs(loggingLevel, loggingMessage));
        }

        private static void RemoveLoggerEventHandler(EventHandler<LoggerEventArgs> value)
        {
            // Removing from a null delegate would be harmless; the early return just skips work.
            // The native callback stays registered even after the last handler is removed.
            if (onLoggerMessage == null)
                return;

            onLoggerMessage -= value;
        }

        private static void AddLoggerEventHandler(EventHandler<LoggerEventArgs> value)
        {
            // The native callback is registered only when the first handler arrives, so with no
            // subscribers no callback is installed.
            if (onLoggerMessage == null)
            {
                // The delegate is stored in a static field before registering so it is not
                // collected while the native engine can still call it.
                logCallback = LoggerCallback;
                RegisterLoggerCallback();
            }

            onLoggerMessage += value;
        }

        #endregion //logging

        internal static void CheckResult(Status status)
        {
            if (status != Status.Success)
            {
                LoggingHelper.TraceMessage("Master throw CheckResult: " + status.ToString());
                // Busy is traced but not thrown, so callers treat it as success.
                if (status != Status.Busy) // the engine is busy, do not throw
                    throw new SavapiException(status);
            }
        }

        /// <summary>
        /// Extracts the malware names.
        /// </summary>
        public static void ExtractMalwareNames(string directory)
        {
            CheckResult(NativeMethods.SAVAPI_extract_malware_names(directory));
        }

        public static string GetMalwareNamesFile()
        {
            // A scanner is created only to read a global option and is disposed right after.
            using (Scanner sc = Savapi.CreateScanner())
            {
                if (sc != null)
                {
                    return sc.Options.SavapiGetString(Options.SAVAPI_OPTION_MALWARE_NAMES_FILE);
                }
            }
            return null;
        }

        public static string GetKeyExpiration()
        {
            try
            {
                // Any failure, including an uninitialized engine, returns null.
                using (Scanner sc = Savapi.CreateScanner())
                {
                    if (sc != null)
                    {
                        return sc.Options.SavapiGetString(Options.SAVAPI_OPTION_EXPIRE);
                    }
                }
            }
            catch (Exception)
            {
                /* silent */
            }
            return null;
        }

    }
}
