/*
 * Manages the service's link to a native library loaded from the MotifLib folder, and through it
 * the product's registration and state reporting. InitializeElamPpl sets things up in a fixed
 * order: it settles ProviderName, makes sure AMSProtectedService is installed and running, loads
 * the library, attaches a log callback, authenticates and then registers. UpdateStatus sends the
 * protection state from one background worker that retries until the native call succeeds, and two
 * shared stacks keep only the latest requested state. CloseElam and UninstallElam first redo
 * loading and authentication when the service is not running or no library handle is held. They
 * then turn the state off and free the library, and UninstallElam also unregisters and shuts down
 * the protected service.
 */
using AvServiceEngine.ElamWrapper;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using SavapiNET;
using Setup;

namespace AvSrvEngine.Util
{
    public static class WscNotifier
    {
        #region Fields

        public static readonly CancellationTokenSource CancellationToken = new CancellationTokenSource();
        public static bool IsWscNotifierInitialized = false;
        /// <summary>
        /// Written by the update-result event and read by UpdateStatus when its caller passes
        /// upToDate = false. It is volatile so a read on another thread sees the latest write.
        /// </summary>
        private static volatile bool _updateAvailable = false;
        /// <summary>
        /// Together with _stackUpdate this holds the newest requested state. UpdateStatus clears
        /// both and pushes one item each, and the worker pops them to pick up a state that arrived
        /// while it was retrying.
        /// </summary>
        private static ConcurrentStack<WSC_SECURITY_PRODUCT_STATE> _stackState = new ConcurrentStack<WSC_SECURITY_PRODUCT_STATE>();
        private static ConcurrentStack<bool> _stackUpdate = new ConcurrentStack<bool>();
        /// <summary>
        /// Handle returned by LoadLibrary. IntPtr.Zero means no library is loaded, which CloseElam
        /// and UninstallElam use to decide whether to load and authenticate again.
        /// </summary>
        private static IntPtr _moduleHandleElam;
        private static log_user_data_t_ _logUserDataT;
        /// <summary>
        /// Holds the delegate handed to native code in OpenElamLog, so the garbage collector cannot
        /// reclaim it while the library may still call it.
        /// </summary>
        private static AMSWSC_LOG_CALLBACK _amswscLogCallback;
        private static string _appDataPath;

        /// <summary>
        /// The single status worker. UpdateStatus replaces it once it has run to completion, and
        /// chains a run after it otherwise.
        /// </summary>
        private static Task t4;

        private const uint ProductId = 12870;
        #endregion

        #region Properties

        /// <summary>
        /// Must be non-blank before RegisterInWsc, which refuses to register otherwise;
        /// InitializeElamPpl fills it from GetLastProviderNameIfExist.
        /// </summary>
        public static string ProviderName { get; set; }

        #endregion

        /// <summary>
        /// AMSWSC_authenticate
        /// </summary>
        /// <returns></returns>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static bool Authenticate()
        {
            // Returns true only when the key file exists and the native call reports
            // AMSWSC_E_SUCCESS. Any other result or exception is logged and yields false,
            // including access violations from native code on runtimes that honour
            // HandleProcessCorruptedStateExceptions.
            AvServiceEng.Log.Write("WscNotifier Authenticate", false);
            try
            {
                // If MotifLibFolder is empty because the folder is missing, the combined path is
                // the bare file name, which File.Exists checks against the current directory.
                var keyPath = System.IO.Path.Combine(MotifLibFolder, "HBEDV.KEY");
                if (!File.Exists(keyPath))
                {
                    AvServiceEng.Log.Write("WscNotifier keyPath does not exists", false);
                    return false;
                }

                // Requests version 1.0 of the native API under the fixed ProductId.
                var auth = new AMSWSC_AUTH_DATA
                {
                    key_path = keyPath,
                    product_id = ProductId,
                    api_major_version = 1,
                    api_minor_version = 0
                };

                var result = NativeMethods.AMSWSC_authenticate(ref auth);
                if (result == ErrorCodes.AMSWSC_E_SUCCESS)
                {
                    return true;
                }
            }
            catch (Exception exception)
            {
                AvServiceEng.Log.Write($"WscNotifier Authenticate Exception Message: {exception.Message} Stacktrace: {exception.StackTrace}", false);
            }

            return false;
        }

        /// <summary>
        /// AMSWSC_register_remediation
        /// </summary>
        /// <returns></returns>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static bool RegisterInWsc()
        {
            // Three preconditions must hold before the native call: the elam_ppl bundle folder
            // exists, the product executable exists in the program folder, and ProviderName is
            // set.
            AvServiceEng.Log.Write("WscNotifier RegisterInWsc", false);
            try
            {
                var bundleFolderPath = Path.Combine(MotifLibFolder, "elam_ppl");
                if (!Directory.Exists(bundleFolderPath))
                {
                    AvServiceEng.Log.Write("WscNotifier bundleFolderPath does not exists", false);
                    return false;
                }

                // The executable is looked up as LabelNameNoSpace plus .exe, directly inside
                // SavapiHelper.ProgramFolderPath.
                var strExeFilePath = Path.Combine(SavapiHelper.ProgramFolderPath,
                    $"{LabelSetup.LabelNameNoSpace}.exe");
                if (!File.Exists(strExeFilePath))
                {
                    AvServiceEng.Log.Write("WscNotifier strExeFilePath does not exists", false);
                    return false;
                }

                AvServiceEng.Log.Write($"{strExeFilePath} -----  bundle {bundleFolderPath}", false);

                if (string.IsNullOrWhiteSpace(ProviderName))
                {
                    AvServiceEng.Log.Write("WscNotifier ProviderName does not exists", false);
                    return false;
                }

                var result =
                    NativeMethods.AMSWSC_register_remediation(strExeFilePath, ProviderName, bundleFolderPath);
                AvServiceEng.Log.Write($"WscNotifier RegisterInWsc res: {result}", false);
                if (result == ErrorCodes.AMSWSC_E_SUCCESS)
                {
                    // On success the calling thread is held for about 5.6 seconds before returning
                    // true, so InitializeElamPpl and UninstallElam block for that long.
                    Thread.Sleep(5555);
                    return true;
                }
            }
            catch (Exception exception)
            {
                AvServiceEng.Log.Write($"WscNotifier RegisterInWsc Exception Message: {exception.Message} Stacktrace: {exception.StackTrace}", false);
            }

            return false;
        }

        /// <summary>
        /// AMSWSC_unregister_remediation
        /// </summary>
        /// <returns></returns>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static bool UnRegisterInWsc()
        {
            AvServiceEng.Log.Write("WscNotifier UnRegisterInWsc", false);
            try
            {
                // The raw native code is logged before the check, so the code of a failure appears
                // in the log even though the method only returns false.
                var result = NativeMethods.AMSWSC_unregister_remediation();
                AvServiceEng.Log.Write($"WscNotifier UnRegisterInWsc res: {result}", false);

                if (result == ErrorCodes.AMSWSC_E_SUCCESS)
                {
                    return true;
                }
            }
            catch (Exception exception)
            {
                AvServiceEng.Log.Write($"WscNotifier UnRegisterInWsc Exception Message: {exception.Message} Stacktrace: {exception.StackTrace}", false);
            }

            return false;
        }

        /// <summary>
        /// AMSWSC_prepare_uninstall
        /// </summary>
        /// <returns></returns>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static bool PrepareUninstall()
        {
            AvServiceEng.Log.Write("WscNotifier PrepareUninstall", false);
            try
            {
                // UninstallElam calls this after unregistering and before shutting down the
                // protected service.
                var result = NativeMethods.AMSWSC_prepare_uninstall();
                AvServiceEng.Log.Write($"WscNotifier PrepareUninstall res: {result}", false);
                if (result == ErrorCodes.AMSWSC_E_SUCCESS)
                {
                    return true;
                }
            }
            catch (Exception exception)
            {
                AvServiceEng.Log.Write($"WscNotifier PrepareUninstall Exception Message: {exception.Message} Stacktrace: {exception.StackTrace}", false);
            }

            return false;
        }

        /// <summary>
        /// AMSWSC_shutdown_protected_service
        /// </summary>
        /// <returns></returns>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static bool ShutDownAmsProtectedService()
        {
            AvServiceEng.Log.Write("WscNotifier ShutDownAmsProtectedService", false);
            try
            {
                // This is the last native step of UninstallElam before the library is freed.
                var result = NativeMethods.AMSWSC_shutdown_protected_service();
                AvServiceEng.Log.Write($"WscNotifier ShutDownAmsProtectedService res: {result}", false);
                if (result == ErrorCodes.AMSWSC_E_SUCCESS)
                {
                    return true;
                }
            }
            catch (Exception exception)
            {
               AvServiceEng.Log.Write($"WscNotifier ShutDownAmsProtectedService Exception Message: {exception.Message} Stacktrace: {exception.StackTrace}", false);
            }

            return false;
        }

        /// <summary>
        /// Returns a task that a one-shot Timer completes after the given milliseconds; the period
        /// of -1 keeps it from firing again.
        /// </summary>
        private static Task Delay(int milliseconds)
        {
            var tcs = new TaskCompletionSource<object>();
            try
            {
                new Timer(_ => tcs.SetResult(null)).Change(milliseconds, -1);
            }
            catch (Exception)
            {

            }

            return tcs.Task;
        }

        /// <summary>
        /// AMSWSC_update_status
        /// </summary>
        /// <returns></returns>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static Task UpdateStatus(WSC_SECURITY_PRODUCT_STATE state, bool upToDate = false)
        {
            // Only a false upToDate is replaced, by the inverse of UpdateAvailable, so a pending
            // update sends the state as not up to date. An explicit true is always kept.
            if (!upToDate)
            {
                upToDate = !UpdateAvailable;
            }

            AvServiceEng.Log.Write($"WscNotifier Update status: {state} is up to date: {upToDate}", false);

            // Replaces any pending request with this one. The lock stops two concurrent callers
            // from interleaving their clear and push steps, so once both finish the stacks hold a
            // state and a flag from the same call.
            Action<WSC_SECURITY_PRODUCT_STATE, bool> actionToState =
                (WSC_SECURITY_PRODUCT_STATE state1, bool upToDate1) =>
                {
                    lock (_stackState)
                    {
                        _stackState.Clear();
                        _stackUpdate.Clear();
                        _stackState.Push(state1);
                        _stackUpdate.Push(upToDate1);
                    }

                };

            // The request is stored before any worker is started or chained, so a worker that is
            // already running can pick it up on its next pop.
            actionToState(state, upToDate);

            Action<WSC_SECURITY_PRODUCT_STATE, bool> actionState =
                (WSC_SECURITY_PRODUCT_STATE state1, bool upToDate1) =>
                {
                    // Logs the task and thread ids so overlapping or chained runs can be told
                    // apart in the log.
                    AvServiceEng.Log.Write($"Task={Task.CurrentId}, state1={state1}, upToDate1={upToDate1}, Thread={Thread.CurrentThread.ManagedThreadId}", false);

                    // The pre-decrement allows at most 1110 native calls. With a 2222 ms sleep
                    // after each failure, a state that keeps failing holds the worker for about
                    // 1110 × 2.222 s ≈ 41 minutes.
                    var loops = 1111;
                    // Starts non-zero so the loop body runs at least once. An exception leaves ret
                    // unchanged, so a throwing call counts as a failure and is retried.
                    int ret = int.MinValue;

                    WSC_SECURITY_PRODUCT_STATE setState = state1;
                    var setUpToDate = upToDate1;
                    while (ret != 0 && --loops > 0)
                    {
                        try
                        {
                            // Each pop takes the newest pending value. When a stack is empty the
                            // previous value is sent again, so a retry repeats the last state
                            // unless a newer one has arrived.
                            if (_stackState.TryPop(out var popState))
                            {
                                setState = popState;
                            }

                            if (_stackUpdate.TryPop(out var popUpdate))
                            {
                                setUpToDate = popUpdate;
                            }

                            AvServiceEng.Log.Write($"Task={Task.CurrentId}, setState={setState}, upToDate1={setUpToDate}, Thread={Thread.CurrentThread.ManagedThreadId}", false);

                            // A return of zero ends the loop; any other code leads to a retry.
                            ret = NativeMethods.AMSWSC_update_status(setState, setUpToDate);
                        }
                        catch (Exception e)
                        {
                            AvServiceEng.Log.Write($"WscNotifier UpdateStatus: {e.Message}{e.StackTrace}", false);
                        }

                        if (ret != 0)
                        {
                            // The sleep follows a failure only, so a successful call ends the
                            // worker without delay.
                            Thread.Sleep(2222);
                        }
                    }
                };

            // Only one worker runs at a time. While t4 has not run to completion, the call is
            // chained after it: the pushed state is picked up by that worker's next pop, or else
            // by the chained run, which sends only a state still left on the stack.
            if (t4 == null || (t4 != null && t4.Status == TaskStatus.RanToCompletion))
            {
                // Faulted or cancelled tasks do not count as completed here. Calls made after them
                // are still chained with ContinueWith, which runs whatever the earlier task's
                // outcome.
                t4 = new Task(() =>
                {
                    actionState(state, upToDate);
                });
                t4.Start();
            }
            else
            {
                // The continuation captures this call's arguments, but actionState pops the stacks
                // first, so it sends whichever state is newest when it runs.
                t4 = t4.ContinueWith(_ => { if (!_stackState.IsEmpty) actionState(state, upToDate); });
            }

            // The returned task may be a continuation behind earlier runs, so waiting on it also
            // waits for those. CloseElam and UninstallElam rely on this with bounded waits.
            return t4;
        }

        /// <summary>
        /// AMSWSC_update_settings_substatus
        /// </summary>
        /// <param name="state"></param>
        /// <returns></returns>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static bool UpdateProtectionSettings(WSC_SECURITY_PRODUCT_SUBSTATUS state)
        {
            // Passes the substatus straight to the native call and returns true only on
            // AMSWSC_E_SUCCESS; exceptions are logged and give false.
            AvServiceEng.Log.Write($"WscNotifier UpdateProtectionSettings status: {state}", false);
            try
            {
                var res = NativeMethods.AMSWSC_update_settings_substatus(state);

                AvServiceEng.Log.Write($"WscNotifier UpdateProtectionSettings res: {res}", false);

                if (res == ErrorCodes.AMSWSC_E_SUCCESS)
                {
                    return true;
                }
            }
            catch (Exception exception)
            {
                AvServiceEng.Log.Write($"WscNotifier UpdateProtectionSettings: {exception.Message}{exception.StackTrace}", false);
            }

            return false;
        }

        /// <summary>
        /// AMSWSC_notify_expiration
        /// </summary>
        /// <param name="daysRound"></param>
        /// <returns></returns>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static bool NotifyExpiration(int daysRound)
        {
            // daysRound goes to the native call unchanged; no range check is made here.
            AvServiceEng.Log.Write($"WscNotifier NotifyExpiration days: {daysRound}", false);
            try
            {
                var res = NativeMethods.AMSWSC_notify_expiration(daysRound);

                AvServiceEng.Log.Write($"WscNotifier NotifyExpiration res: {res}", false);

                if (res == ErrorCodes.AMSWSC_E_SUCCESS)
                {
                    return true;
                }
            }
            catch (Exception exception)
            {
                AvServiceEng.Log.Write($"WscNotifier NotifyExpiration: {exception.Message}{exception.StackTrace}", false);
            }

            return false;
        }

        /// <summary>
        /// Routes the native library's log messages, at debug level, into the service log through
        /// LogFct. InitializeElamPpl calls it only after LoadElamLibrary succeeds.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static void OpenElamLog()
        {
            _logUserDataT = new log_user_data_t_
            {
                LogFile = string.Empty
            };
            _amswscLogCallback = new AMSWSC_LOG_CALLBACK(LogFct);
            NativeMethods.AMSWSC_set_log_callback(_amswscLogCallback, AMSWSC_LOG_LEVEL.AMSWSC_LOG_DEBUG, _logUserDataT);
        }

        /// <summary>
        /// Callback target for native log messages. userData is ignored, and every message is
        /// written together with its level.
        /// </summary>
        private static void LogFct(AMSWSC_LOG_LEVEL logLevel, string message, IntPtr userData)
        {
            AvServiceEng.Log.Write($"AMSWSCDLLLOG: {logLevel} {message}", false);
        }

        /// <summary>
        /// Returns true only when RegisterInWsc succeeds. An early false leaves in place whatever
        /// was already done, such as a started service or a loaded library.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static bool InitializeElamPpl()
        {
            AvServiceEng.Log.Write("WscNotifier InitializeElamPpl", false);
            bool auth = false;
            bool res = false;

            try
            {
                // Runs first and always rewrites the registry value, even when the initialization
                // below fails. Without WMI (as under Mono) it throws and the initialization stops here.
                ProviderName = GetLastProviderNameIfExist();

                // A missing protected service is installed by running ams_setup.exe with
                // install_elam_ppl. If that file is absent no install happens, yet the method
                // still goes on to start the service.
                if (!ServiceExists("AMSProtectedService"))
                {
                    AvServiceEng.Log.Write("WscNotifier InitializeElamPpl: service does not exist", false);
                    if (string.IsNullOrWhiteSpace(MotifLibFolder))
                    {
                        AvServiceEng.Log.Write("WscNotifier InitializeElamPpl: MotifLibFolder is null", false);
                        return false;
                    }

                    if (File.Exists(Path.Combine(MotifLibFolder, "ams_setup.exe")))
                    {
                        InstallDriver(Path.Combine(MotifLibFolder, "ams_setup.exe"),
                            "install_elam_ppl");
                    }
                }

                // The start result is not checked; only a failed library load stops the sequence
                // at this point.
                StartAmsService();
                var loadLibrary = LoadElamLibrary();
                AvServiceEng.Log.Write($"WscNotifier InitializeElamPpl loadLibrary status: {loadLibrary}", false);
                if (!loadLibrary)
                {
                    return false;
                }

                OpenElamLog();

                // authenticate
                auth = Authenticate();

                AvServiceEng.Log.Write($"WscNotifier InitializeElamPpl authenticated status: {auth}", false);

                if (!auth)
                {
                    return false;
                }

                // Registration needs ProviderName, which the first step of this method set.
                res = RegisterInWsc();

                AvServiceEng.Log.Write($"WscNotifier InitializeElamPpl register status: {res}", false);
            }
            catch (Exception exception)
            {
                AvServiceEng.Log.Write($"{exception.Message}{exception.StackTrace}", false);
            }

            return res;
        }

        /// <summary>
        /// Attaches to a static event, so each call adds another handler; repeated calls only
        /// repeat the same assignment to UpdateAvailable.
        /// </summary>
        public static void SubscribeToUpdateResultNotification()
        {
            Updater.UpdateResultNotifyServiceEvent += Updater_UpdateResultNotifyServiceEvent;
        }

        /// <summary>
        /// Records whether an update is available; UpdateStatus reads this for calls that do not
        /// force upToDate.
        /// </summary>
        private static void Updater_UpdateResultNotifyServiceEvent(bool available)
        {
            UpdateAvailable = available;
        }

        /// <summary>
        /// Derives the provider name from the AntiVirusProduct entries in WMI's
        /// root\SecurityCenter2 namespace, stores the result in the registry and returns it.
        /// </summary>
        private static string GetLastProviderNameIfExist()
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                "root\\SecurityCenter2",
                $"SELECT * FROM AntiVirusProduct");

            using var instances = searcher.Get();
            var name = string.Empty;

            // Takes the first displayName that contains LabelSetup.LabelName, using a
            // case-sensitive ordinal match.
            foreach (var instance in instances)
            {
                if (instance == null)
                {
                    continue;
                }

                var productNameObject = ((System.Management.ManagementObject) instance)["displayName"];

                if (productNameObject.ToString().Contains(LabelSetup.LabelName))
                {
                    name = productNameObject.ToString();
                    break;
                }
            }

            AvServiceEng.Log.Write($"GetLastProviderNameIfExist: name = {name}", false);

            // The stored name is read and compared, but the result is only logged and does not
            // affect the name returned.
            var lastProviderNameIfExist = ReadProviderNameFromRegistry();
            AvServiceEng.Log.Write($"GetLastProviderNameIfExist: lastProviderNameIfExist = {lastProviderNameIfExist}", false);

            if (!string.IsNullOrWhiteSpace(lastProviderNameIfExist) && !string.IsNullOrWhiteSpace(name))
            {
                if (string.Equals(lastProviderNameIfExist, name))
                {
                    AvServiceEng.Log.Write("GetLastProviderNameIfExist: name is the same", false);
                }
            }

            // With no match the plain label is used. Otherwise the trailing space is toggled:
            // "Label" becomes "Label " and "Label  " becomes "Label", since TrimEnd removes all
            // trailing whitespace.
            if (string.Empty == name)
            {
                name = LabelSetup.LabelName;
            }
            else
            {
                if (!char.IsWhiteSpace(name.Last()))
                {
                    name = name.PadRight(name.Length + 1);
                }
                else
                {
                    name = name.TrimEnd(null);
                }
            }

            // The name is written on every call, including when it is the plain label.
            WriteProviderNameToRegistry(name);

            return name;
        }

        #region Uninstall

        /// <summary>
        /// Turns the state off, unregisters, prepares the uninstall and shuts down the protected
        /// service, freeing the library last. The return value reflects only FreeLibrary, not the
        /// earlier steps.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static bool UninstallElam(string logPath)
        {
            // The start message and the missing-service message go to this log at logPath; the
            // remaining messages go to AvServiceEng.Log.
            var log = new Log(logPath, Environment.UserInteractive);

            log.Write("ELAM UninstallElam", false);

            var res = false;

            try
            {
                if (!ServiceExists("AMSProtectedService"))
                {
                    log.Write("ELAM UninstallSteps: service does not exist", false);
                    return false;
                }

                // If the service is not running or no library handle is held, the session is
                // rebuilt by starting the service, loading, authenticating and registering again.
                // The registration result is logged but not required.
                if (!IsServiceRunning("AMSProtectedService") || _moduleHandleElam == IntPtr.Zero)
                {
                    var startElamService = StartAmsService();
                    AvServiceEng.Log.Write($"ELAM UninstallSteps: startElamService = {startElamService}", false);
                    if (!startElamService)
                    {
                        return false;
                    }

                    var loadLibrary = LoadElamLibrary();
                    AvServiceEng.Log.Write($"ELAM UninstallSteps: loadLibrary = {loadLibrary}", false);

                    if (!loadLibrary)
                    {
                        return false;
                    }

                    var authenticate = Authenticate();
                    AvServiceEng.Log.Write($"ELAM UninstallSteps: authenticate = {authenticate}", false);

                    if (!authenticate)
                    {
                        return false;
                    }

                    var register = RegisterInWsc();
                    AvServiceEng.Log.Write($"ELAM UninstallSteps: register: {register}", false);
                }

                var updateStatusRes = false;

                // Passing true forces the state to be sent as up to date whatever UpdateAvailable
                // says. The wait is bounded at about 10 seconds, and IsCompleted shows only that
                // the worker ended, not that the native call returned 0.
                var loadTask =
                    UpdateStatus(WSC_SECURITY_PRODUCT_STATE.WSC_SECURITY_PRODUCT_STATE_OFF, true);
                if (loadTask != null)
                {
                    loadTask.Wait(9999);
                    updateStatusRes = loadTask.IsCompleted;
                }

                AvServiceEng.Log.Write($"ELAM updateStatus = {updateStatusRes}", false);

                // These steps run even when the status update did not finish within the wait, and
                // their results are only logged.
                var unRegisterInWsc = UnRegisterInWsc();
                AvServiceEng.Log.Write($"ELAM unRegisterInWsc = {unRegisterInWsc}", false);

                var prepareUninstall = PrepareUninstall();
                AvServiceEng.Log.Write($"ELAM prepareUninstall = {prepareUninstall}", false);

                var shutDownProtectedService = ShutDownAmsProtectedService();
                AvServiceEng.Log.Write($"ELAM shutDownProtectedService = {shutDownProtectedService}", false);

                res = NativeMethods.FreeLibrary(_moduleHandleElam);
            }
            catch (Exception e)
            {
                AvServiceEng.Log.Write($"ELAM UninstallSteps: {e.Message}{e.StackTrace}", false);
            }

            return res;
        }

        #endregion



        /// <summary>
        /// Sets the state off and frees the library without unregistering, restarting the service
        /// and reloading and authenticating first when needed. It returns true whenever no
        /// exception occurs, whatever the status or FreeLibrary results.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static bool CloseElam()
        {
            AvServiceEng.Log.Write("WscNotifier CloseElam", false);

            var res = false;
            try
            {
                if (!IsServiceRunning("AMSProtectedService"))
                {
                    var startElamService = StartAmsService();
                    AvServiceEng.Log.Write($"WscNotifier CloseElam start service = {startElamService}", false);

                    if (!startElamService)
                    {
                        return false;
                    }
                }

                // Unlike UninstallElam, the reload here skips RegisterInWsc.
                if (_moduleHandleElam == IntPtr.Zero)
                {
                    var loadLibrary = LoadElamLibrary();
                    AvServiceEng.Log.Write($"WscNotifier CloseElam loadLibrary = {loadLibrary}", false);

                    if (!loadLibrary)
                    {
                        return false;
                    }

                    var auth = Authenticate();
                    AvServiceEng.Log.Write($"WscNotifier CloseElam: authenticate = {auth}", false);

                    if (!auth)
                    {
                        return false;
                    }
                }
                else
                {
                    AvServiceEng.Log.Write("WscNotifier CloseElam loadLibrary already loaded", false);
                }

                var updateStatusRes = false;

                var loadTask =
                    UpdateStatus(WSC_SECURITY_PRODUCT_STATE.WSC_SECURITY_PRODUCT_STATE_OFF, true);
                if (loadTask != null)
                {
                    // Waits up to about 22 seconds, longer than UninstallElam's bound, for the
                    // worker and anything chained before it.
                    loadTask.Wait(22222);
                    updateStatusRes = loadTask.IsCompleted;
                }
                AvServiceEng.Log.Write($"WscNotifier CloseElam updateStatus = {updateStatusRes}", false);

                var freeLib = NativeMethods.FreeLibrary(_moduleHandleElam);
                AvServiceEng.Log.Write($"WscNotifier CloseElam freeLibrary = {freeLib}", false);

                // The callback delegate is released only after the library has been freed, so it
                // stays reachable for as long as the library could still invoke it.
                _amswscLogCallback = null;

                res = true;
            }
            catch (Exception exception)
            {
                AvServiceEng.Log.Write($"WscNotifier CLoseElam Exception {exception.Message}", false);
            }

            return res;
        }

        /// <summary>
        /// load amswsccomm.dll
        /// </summary>
        /// <returns>true/false</returns>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        private static bool LoadElamLibrary()
        {
            // Loads amswsccomm.dll from MotifLibFolder by full path and stores the handle; each
            // call loads it again and overwrites the field.
            AvServiceEng.Log.Write("WscNotifier LoadElamLibrary", false);
            try
            {
                var elamDllFilePath = Path.Combine(MotifLibFolder, "amswsccomm.dll");
                // When the file is missing, the field is left as it was.
                if (!File.Exists(elamDllFilePath))
                {
                    AvServiceEng.Log.Write("WscNotifier elamDllFilePath does not exists", false);
                    return false;
                }

                _moduleHandleElam = NativeMethods.LoadLibrary(elamDllFilePath);
                if (_moduleHandleElam == IntPtr.Zero)
                {
                    AvServiceEng.Log.Write("WscNotifier Elamdll could not be loaded", false);
                }
            }
            catch (Exception exception)
            {
                AvServiceEng.Log.Write($"WscNotifier LoadElamLibrary Exception Message: {exception.Message} Stacktrace: {exception.StackTrace}", false);
            }

            // Success is judged solely by the stored handle being non-zero.
            return _moduleHandleElam != IntPtr.Zero;
        }

        /// <summary>
        /// check for existance of AMSProtectedService
        /// </summary>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        public static bool ServiceExists(string serviceName)
        {
            // Scans every installed service for a name equal to serviceName, using a
            // case-sensitive ordinal comparison; the loop stops at the first match.
            AvServiceEng.Log.Write("WscNotifier ServiceExists", false);
            var exists = false;

            var services = ServiceController.GetServices();
            var service = services.Where(serviceController =>
            {
                if (serviceController.ServiceName.Equals(serviceName))
                {
                    return true;
                }

                return false;
            });

            foreach (var controller in service)
            {
                exists = true;
                break;
            }

            AvServiceEng.Log.Write($"WscNotifier ServiceExists exists: {exists}", false);

            return exists;
        }

        /// <summary>
        /// Starts AMSProtectedService only when it is not running, then reports the status read
        /// afterwards, so a service that is still starting yields false.
        /// </summary>
        public static bool StartAmsService()
        {
            AvServiceEng.Log.Write("WscNotifier AMSProtectedService", false);

            var isRunning = IsServiceRunning("AMSProtectedService");
            if (!isRunning)
            {
                StartService("AMSProtectedService");
                isRunning = IsServiceRunning("AMSProtectedService");
            }

            AvServiceEng.Log.Write($"WscNotifier is AMSProtectedService started: {isRunning}", false);

            return isRunning;
        }

        /// <summary>
        /// Start service
        /// </summary>
        /// <param name="serviceName"></param>
        public static void StartService(string serviceName)
        {
            AvServiceEng.Log.Write("WscNotifier StartService", false);

            // Reading Status for a name that matches no service throws InvalidOperationException
            // outside the try below, so the exception reaches the caller.
            var service = new ServiceController();
            service.ServiceName = serviceName;
            Console.WriteLine("The {0} service status is currently set to {1}", serviceName,
                service.Status.ToString());

            // Only a Stopped service is started. Any other status, including StartPending or
            // Paused, is treated as already running and left alone.
            if (service.Status == ServiceControllerStatus.Stopped)
            {
                // Start the service if the current status is stopped.
                Console.WriteLine("Starting the {0} service ...", serviceName);
                AvServiceEng.Log.Write("WscNotifier Starting the {0} service ...", serviceName);

                try
                {
                    // Start the service, and wait up to a minute until its status is "Running".
                    service.Start();
                    // Blocks for up to one minute. A timeout, or an InvalidOperationException from
                    // Start, is caught and only printed to the console.
                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));

                    // Display the current service status.
                    Console.WriteLine("The {0} service status is now set to {1}.",
                        serviceName, service.Status.ToString());
                }
                catch (Exception ex) when (ex is InvalidOperationException || ex is System.ServiceProcess.TimeoutException)
                {
                    Console.WriteLine("Could not start the {0} service.", serviceName);
                    Console.WriteLine(ex.Message);
                }
            }
            else
            {
                // The service is not stopped.
                Console.WriteLine("Service {0} already running.", serviceName);
            }
        }

        /// <summary>
        /// Check if service is running
        /// </summary>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        public static bool IsServiceRunning(string serviceName)
        {
            // Returns true only for the Running status. A missing service, or one that is
            // StartPending, Paused or in any other state, counts as not running.
            AvServiceEng.Log.Write("WscNotifier IsServiceRunning", false);

            var service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == serviceName);

            if (service == null)
            {
                return false;
            }

            AvServiceEng.Log.Write($"      : {service.Status == ServiceControllerStatus.Running}", false);

            return service.Status == ServiceControllerStatus.Running;
        }

        // ReSharper disable once InconsistentNaming
        public static void InstallDriver(string filePath, string args)
        {
            // Launches the installer with the runas verb and a hidden window, then waits up to
            // about 10 seconds. It returns whether or not the process has exited, and its exit
            // code is not read.
            AvServiceEng.Log.Write($"WscNotifier InstallDriver filePath: {filePath} with args: {args}", false);
            try
            {
                using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    Verb = "runas",
                    Arguments = args,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    FileName = filePath
                });
                // Process.Start can return null when no new process is started, in which case
                // there is nothing to wait on.
                if (process == null)
                {
                    return;
                }

                process.WaitForExit(9999);
            }
            catch (Exception ex)
            {
                AvServiceEng.Log.Write($"WscNotifier InstallDriver Exception Message: {ex.Message} Stacktrace: {ex.StackTrace}", false);
            }
        }

        /// <summary>
        /// Recomputed on every read. It is an empty string when the folder does not exist;
        /// InitializeElamPpl checks for that in its install branch, but the other callers pass it
        /// straight to Path.Combine.
        /// </summary>
        public static string MotifLibFolder
        {
            get
            {
                var folder = Path.Combine(Installation.AppData, "MotifLib");

                return !Directory.Exists(folder) ? string.Empty : folder;
            }
        }

        /// <summary>
        /// The setter logs on every assignment, including assignments that do not change the value.
        /// </summary>
        public static bool UpdateAvailable
        {
            get { return _updateAvailable; }
            set
            {
                if (value != _updateAvailable)
                {
                    _updateAvailable = value;
                }

                AvServiceEng.Log.Write($"UpdateAvailable prop value: {_updateAvailable}", false);
            }
        }

        /// <summary>
        /// Starts an update check on a new Updater each call. The UpdateFinished handler attached
        /// here does nothing, so this class records a result only through the static event wired by
        /// SubscribeToUpdateResultNotification.
        /// </summary>
        public static void UpdaterCheckAvailableUpdates()
        {
            var upd = new Updater();
            AvServiceEng.Log.Write("Running updater check available updates...", false);

            upd.UpdateFinished += Upd_UpdateFinished;
            upd.CheckUpdateAvailable();
        }

        private static void Upd_UpdateFinished(object sender, UpdateFinishedEventArgs e)
        {
        }

        /// <summary>
        /// Reads lastProvider under HKLM\Software\LabelNameNoSpace. A missing key gives an empty
        /// string, and any exception, including one from a missing value, is logged and also gives
        /// an empty string.
        /// </summary>
        private static string ReadProviderNameFromRegistry()
        {
            try
            {
                using (var keyController = Microsoft.Win32.Registry.LocalMachine.OpenSubKey($"Software\\{LabelSetup.LabelNameNoSpace}"))
                {
                    if (keyController == null)
                    {
                        return string.Empty;
                    }

                    var lastProviderName = keyController.GetValue("lastProvider").ToString();

                    return string.IsNullOrEmpty(lastProviderName) ? string.Empty : lastProviderName;
                }
            }
            catch (Exception exception)
            {
                AvServiceEng.Log.Write($"WriteProviderNameToRegistry Exception: {exception.Message}", false);
            }

            return string.Empty;
        }

        /// <summary>
        /// Blank names are never stored. CreateSubKey opens the key or creates it, and a failure
        /// such as lacking write access to HKLM is logged and swallowed.
        /// </summary>
        public static void WriteProviderNameToRegistry(string providerName)
        {
            if (string.IsNullOrWhiteSpace(providerName))
            {
                return;
            }

            try
            {
                // Setting
                Microsoft.Win32.RegistryKey key =
                    Microsoft.Win32.Registry.LocalMachine.CreateSubKey($"Software\\{LabelSetup.LabelNameNoSpace}");

                if (key == null)
                {
                    return;
                }
                key.SetValue("lastProvider", providerName);
                key.Close();
            }
            catch (Exception exception)
            {
                AvServiceEng.Log.Write($"WriteProviderNameToRegistry Exception: {exception.Message}", false);
                // Could not write the value, the user is not allowed
            }
        }

        /// <summary>
        /// Returns true while fewer than the given seconds have passed since start by the local
        /// clock. For example, start 10 s ago with seconds = 30 gives true, while 30 s or more
        /// gives false.
        /// </summary>
        private static bool TimeoutNotExpired(DateTime start, int seconds)
        {
            if (DateTime.Now.Subtract(start).TotalSeconds < seconds)
            {
                return true;
            }

            return false;
        }
    }
}
