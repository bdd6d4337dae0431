/*
 * Connects this client to a locally hosted scanning service over a duplex WCF net.tcp session and
 * turns the service's callbacks into .NET events and shared global state. Connect makes sure the
 * service is running, then builds a fresh factory and channel through CreateChannel, which
 * subscribes and waits for the service's Reply. Outgoing commands go through _proxy; most catch
 * any failure, call Connect once and retry. List-based commands first write their data to a file
 * under the application data folder and send only its path. Query methods such as GetAvSavapiState
 * and GetOptions send a request and then block on an AutoResetEvent that the matching callback
 * (OnAvStateChanged, OnOptionsLoaded) sets, so the reply comes in on another thread.
 */
using AvSrvEngine;
using Newtonsoft.Json;
using Setup;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Helper.Proxy
{
    /// <summary>
    /// PerSession with ConcurrencyMode.Multiple, plus the matching CallbackBehavior, lets the
    /// service call back while a call from this client is still running and lets several callbacks
    /// run at once on different threads, so every On* handler and event subscriber may be entered
    /// concurrently.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession,ConcurrencyMode=ConcurrencyMode.Multiple)]
    [CallbackBehavior(ConcurrencyMode=ConcurrencyMode.Multiple)]
    public class AvServiceProxy : IServiceCallback, IDisposable
    {
        /// <summary>
        /// Typed channel to the service. It is null before the first Connect and is set to null at
        /// the start of each Connect, so commands that call it without a null check throw
        /// NullReferenceException, and their catch blocks treat that like a broken connection.
        /// </summary>
        private IAvServiceEng _proxy;
       
        /// <summary>
        /// The paths below are rewritten by their matching methods just before each path is passed
        /// to the service; the file is the only carrier of the list.
        /// </summary>
        public static readonly string QuarantineList = Path.Combine(Helper.AppData, "QuarantineList.txt");
        public static readonly string HistoryList = Path.Combine(Helper.AppData, "HistoryList.txt");
        public static readonly string AlwaysAllowedList = Path.Combine(Helper.AppData, "AlwaysAllowedList.bin");
        public static readonly string CleaningPath = Path.Combine(Helper.AppData, "CleaningList.bin");
        /// <summary>
        /// Appended to by EventLog and rotated by ManageLogSize when the object is created.
        /// </summary>
        public static readonly string LogPath = Helper.ProgramDataFolder+"\\client.log";
        /// <summary>
        /// Cleared at the start of each non-empty Scan and serialized to CleaningPath by Clean.
        /// </summary>
        public  List<FileStatusData> FoundIssues= new List<FileStatusData>(); 

        private DuplexChannelFactory<IAvServiceEng> _psFactory;
        public delegate void ReportPreScanFileDataDelegate(PreScanFileData data);
        private ReportPreScanFileDataDelegate _reportPreScan;

        /// <summary>
        /// Raised by OnAvPreScan and cleared in one step by ResetEvents.
        /// </summary>
        public event ReportPreScanFileDataDelegate PreScan
        {
            add
            {
                // Every custom add/remove accessor in this class uses the same lock-free pattern:
                // read the current list, build a new combined or reduced list, and publish it only
                // if nobody changed the field in the meantime.
                ReportPreScanFileDataDelegate preScan;
                ReportPreScanFileDataDelegate comparand;
                do
                {
                    preScan = _reportPreScan;
                    ReportPreScanFileDataDelegate value2 = (ReportPreScanFileDataDelegate)Delegate.Combine(preScan, value);
                    comparand = preScan;
                    // CompareExchange stores value2 only if _reportPreScan still equals comparand
                    // and always returns the value it found; if another thread subscribed between
                    // the read and the exchange, the returned value differs and the loop repeats
                    // with the newer list, so no handler is lost.
                    preScan = (ReportPreScanFileDataDelegate)Interlocked.CompareExchange(ref _reportPreScan, value2, comparand);
                }
                while ((object)preScan != comparand);
            }
            remove
            {
                ReportPreScanFileDataDelegate preScan;
                ReportPreScanFileDataDelegate comparand;
                do
                {
                    preScan = _reportPreScan;
                    ReportPreScanFileDataDelegate value2 = (ReportPreScanFileDataDelegate)Delegate.Remove(preScan, value);
                    comparand = preScan;
                    preScan = (ReportPreScanFileDataDelegate)Interlocked.CompareExchange(ref _reportPreScan, value2, comparand);
                }
                while ((object)preScan != comparand);
            }
        }

        public delegate void ReportFileStatusDataDelegate(FileStatusData data);
        private ReportFileStatusDataDelegate _reportFileStatusData;

        /// <summary>
        /// Raised by OnAvReportFileStatusData; ResetEvents drops all of its handlers.
        /// </summary>
        public event ReportFileStatusDataDelegate ReportFileStatusData
        {
            add
            {
                ReportFileStatusDataDelegate fileStatusData;
                ReportFileStatusDataDelegate comparand;
                do
                {
                    fileStatusData = _reportFileStatusData;
                    ReportFileStatusDataDelegate value2 = (ReportFileStatusDataDelegate)Delegate.Combine(fileStatusData, value);
                    comparand = fileStatusData;
                    fileStatusData = (ReportFileStatusDataDelegate)Interlocked.CompareExchange(ref _reportFileStatusData, value2, comparand);
                }
                while ((object)fileStatusData != comparand);
            }
            remove
            {
                ReportFileStatusDataDelegate fileStatusData;
                ReportFileStatusDataDelegate comparand;
                do
                {
                    fileStatusData = _reportFileStatusData;
                    ReportFileStatusDataDelegate value2 = (ReportFileStatusDataDelegate)Delegate.Remove(fileStatusData, value);
                    comparand = fileStatusData;
                    fileStatusData = (ReportFileStatusDataDelegate)Interlocked.CompareExchange(ref _reportFileStatusData, value2, comparand);
                }
                while ((object)fileStatusData != comparand);
            }
        }

        private ReportFileStatusDataDelegate _reportApFileStatusData;

        /// <summary>
        /// Raised by OnAvApReportFileStatusData; SetGlobalEvent replaces its whole handler list
        /// instead of adding to it.
        /// </summary>
        public event ReportFileStatusDataDelegate ReportApFileStatusData
        {
            add
            {
                ReportFileStatusDataDelegate apFileStatusData;
                ReportFileStatusDataDelegate comparand;
                do
                {
                    apFileStatusData = _reportApFileStatusData;
                    ReportFileStatusDataDelegate value2 = (ReportFileStatusDataDelegate)Delegate.Combine(apFileStatusData, value);
                    comparand = apFileStatusData;
                    apFileStatusData = (ReportFileStatusDataDelegate)Interlocked.CompareExchange(ref _reportApFileStatusData, value2, comparand);
                }
                while ((object)apFileStatusData != comparand);
            }
            remove
            {
                ReportFileStatusDataDelegate apFileStatusData;
                ReportFileStatusDataDelegate comparand;
                do
                {
                    apFileStatusData = _reportApFileStatusData;
                    ReportFileStatusDataDelegate value2 = (ReportFileStatusDataDelegate)Delegate.Remove(apFileStatusData, value);
                    comparand = apFileStatusData;
                    apFileStatusData = (ReportFileStatusDataDelegate)Interlocked.CompareExchange(ref _reportApFileStatusData, value2, comparand);
                }
                while ((object)apFileStatusData != comparand);
            }
        }

        public delegate void SavapiChangedStateDelegate(SavapiHelper.SavapiState state);
        private SavapiChangedStateDelegate _savapiChangedState;

        /// <summary>
        /// Raised by OnAvStateChanged only when the reported state differs from AvState.
        /// </summary>
        public event SavapiChangedStateDelegate SavapiChangedState
        {
            add
            {
                SavapiChangedStateDelegate changedState;
                SavapiChangedStateDelegate comparand;
                do
                {
                    changedState = _savapiChangedState;
                    SavapiChangedStateDelegate value2 = (SavapiChangedStateDelegate)Delegate.Combine(changedState, value);
                    comparand = changedState;
                    changedState = (SavapiChangedStateDelegate)Interlocked.CompareExchange(ref _savapiChangedState, value2, comparand);
                }
                while ((object)changedState != comparand);
            }
            remove
            {
                SavapiChangedStateDelegate changedState;
                SavapiChangedStateDelegate comparand;
                do
                {
                    changedState = _savapiChangedState;
                    SavapiChangedStateDelegate value2 = (SavapiChangedStateDelegate)Delegate.Remove(changedState, value);
                    comparand = changedState;
                    changedState = (SavapiChangedStateDelegate)Interlocked.CompareExchange(ref _savapiChangedState, value2, comparand);
                }
                while ((object)changedState != comparand);
            }
        }

        public delegate void ReportProgressDelegate(string file, int percentCompleted);
        private ReportProgressDelegate _reportProgress;

        /// <summary>
        /// Raised by OnAvReportProgress with the file name and a percent value as the service sends
        /// them.
        /// </summary>
        public event ReportProgressDelegate ReportProgress
        {
            add
            {
                ReportProgressDelegate progress;
                ReportProgressDelegate comparand;
                do
                {
                    progress = _reportProgress;
                    ReportProgressDelegate value2 = (ReportProgressDelegate)Delegate.Combine(progress, value);
                    comparand = progress;
                    progress = (ReportProgressDelegate)Interlocked.CompareExchange(ref _reportProgress, value2, comparand);
                }
                while ((object)progress != comparand);
            }
            remove
            {
                ReportProgressDelegate progress;
                ReportProgressDelegate comparand;
                do
                {
                    progress = _reportProgress;
                    ReportProgressDelegate value2 = (ReportProgressDelegate)Delegate.Remove(progress, value);
                    comparand = progress;
                    progress = (ReportProgressDelegate)Interlocked.CompareExchange(ref _reportProgress, value2, comparand);
                }
                while ((object)progress != comparand);
            }
        }
         private ReportProgressDelegate _reportQuarantineRestoreProgress;

        /// <summary>
        /// Raised by OnQuarantineRestoreProgress.
        /// </summary>
        public event ReportProgressDelegate QuarantineRestoreProgress
        {
            add
            {
                ReportProgressDelegate progress;
                ReportProgressDelegate comparand;
                do
                {
                    progress = _reportQuarantineRestoreProgress;
                    ReportProgressDelegate value2 = (ReportProgressDelegate)Delegate.Combine(progress, value);
                    comparand = progress;
                    progress = (ReportProgressDelegate)Interlocked.CompareExchange(ref _reportQuarantineRestoreProgress, value2, comparand);
                }
                while ((object)progress != comparand);
            }
            remove
            {
                ReportProgressDelegate progress;
                ReportProgressDelegate comparand;
                do
                {
                    progress = _reportQuarantineRestoreProgress;
                    ReportProgressDelegate value2 = (ReportProgressDelegate)Delegate.Remove(progress, value);
                    comparand = progress;
                    progress = (ReportProgressDelegate)Interlocked.CompareExchange(ref _reportQuarantineRestoreProgress, value2, comparand);
                }
                while ((object)progress != comparand);
            }
        }

        public delegate void CleanCompletedDelegate(string file);
        private CleanCompletedDelegate _cleanCompleted;

        /// <summary>
        /// Raised by OnAvCleanCompleted; ResetEventsForCleaning drops its handlers.
        /// </summary>
        public event CleanCompletedDelegate CleanCompleted
        {
            add
            {
                CleanCompletedDelegate cleanCompleted;
                CleanCompletedDelegate comparand;
                do
                {
                    cleanCompleted = _cleanCompleted;
                    CleanCompletedDelegate value2 = (CleanCompletedDelegate)Delegate.Combine(cleanCompleted, value);
                    comparand = cleanCompleted;
                    cleanCompleted = (CleanCompletedDelegate)Interlocked.CompareExchange(ref _cleanCompleted, value2, comparand);
                }
                while ((object)cleanCompleted != comparand);
            }
            remove
            {
                CleanCompletedDelegate cleanCompleted;
                CleanCompletedDelegate comparand;
                do
                {
                    cleanCompleted = _cleanCompleted;
                    CleanCompletedDelegate value2 = (CleanCompletedDelegate)Delegate.Remove(cleanCompleted, value);
                    comparand = cleanCompleted;
                    cleanCompleted = (CleanCompletedDelegate)Interlocked.CompareExchange(ref _cleanCompleted, value2, comparand);
                }
                while ((object)cleanCompleted != comparand);
            }
        }

        public delegate void CleanFileCompletedDelegate(FileStatusData data);
        private CleanFileCompletedDelegate _cleanFileCompleted;

        /// <summary>
        /// Raised by OnAvCleanFileCompleted; ResetEventsForCleaning drops its handlers.
        /// </summary>
        public event CleanFileCompletedDelegate CleanFileCompleted
        {
            add
            {
                CleanFileCompletedDelegate fileCompleted;
                CleanFileCompletedDelegate comparand;
                do
                {
                    fileCompleted = _cleanFileCompleted;
                    CleanFileCompletedDelegate value2 = (CleanFileCompletedDelegate)Delegate.Combine(fileCompleted, value);
                    comparand = fileCompleted;
                    fileCompleted = (CleanFileCompletedDelegate)Interlocked.CompareExchange(ref _cleanFileCompleted, value2, comparand);
                }
                while ((object)fileCompleted != comparand);
            }
            remove
            {
                CleanFileCompletedDelegate fileCompleted;
                CleanFileCompletedDelegate comparand;
                do
                {
                    fileCompleted = _cleanFileCompleted;
                    CleanFileCompletedDelegate value2 = (CleanFileCompletedDelegate)Delegate.Remove(fileCompleted, value);
                    comparand = fileCompleted;
                    fileCompleted = (CleanFileCompletedDelegate)Interlocked.CompareExchange(ref _cleanFileCompleted, value2, comparand);
                }
                while ((object)fileCompleted != comparand);
            }
        }

        public delegate void ActionOnOptionsLoaded(string result);
        private ActionOnOptionsLoaded _actionOnOptionsLoaded;
        
        /// <summary>
        /// Raised by OnOptionsLoaded before it releases the thread waiting in GetOptions.
        /// </summary>
        public event ActionOnOptionsLoaded OnOptionsLoad
        {
            add
            {
                ActionOnOptionsLoaded onOptionsLoaded;
                ActionOnOptionsLoaded comparand;
                do
                {
                    onOptionsLoaded = _actionOnOptionsLoaded;
                    ActionOnOptionsLoaded value2 = (ActionOnOptionsLoaded)Delegate.Combine(onOptionsLoaded, value);
                    comparand = onOptionsLoaded;
                    onOptionsLoaded = (ActionOnOptionsLoaded)Interlocked.CompareExchange(ref _actionOnOptionsLoaded, value2, comparand);
                }
                while ((object)onOptionsLoaded != comparand);
            }
            remove
            {
                ActionOnOptionsLoaded onOptionsLoaded;
                ActionOnOptionsLoaded comparand;
                do
                {
                    onOptionsLoaded = _actionOnOptionsLoaded;
                    ActionOnOptionsLoaded value2 = (ActionOnOptionsLoaded)Delegate.Remove(onOptionsLoaded, value);
                    comparand = onOptionsLoaded;
                    onOptionsLoaded = (ActionOnOptionsLoaded)Interlocked.CompareExchange(ref _actionOnOptionsLoaded, value2, comparand);
                }
                while ((object)onOptionsLoaded != comparand);
            }
        }
        private Action _actionHistoryCompleted;

        /// <summary>
        /// Raised by OnHistoryCompleted.
        /// </summary>
        public event Action HistoryCompleted
        {
            add
            {
                Action historyCompleted;
                Action comparand;
                do
                {
                    historyCompleted = _actionHistoryCompleted;
                    Action value2 = (Action)Delegate.Combine(historyCompleted, value);
                    comparand = historyCompleted;
                    historyCompleted = (Action)Interlocked.CompareExchange(ref _actionHistoryCompleted, value2, comparand);
                }
                while ((object)historyCompleted != comparand);
            }
            remove
            {
                Action historyCompleted;
                Action comparand;
                do
                {
                    historyCompleted = _actionHistoryCompleted;
                    Action value2 = (Action)Delegate.Remove(historyCompleted, value);
                    comparand = historyCompleted;
                    historyCompleted = (Action)Interlocked.CompareExchange(ref _actionHistoryCompleted, value2, comparand);
                }
                while ((object)historyCompleted != comparand);
            }
        }
        private Action _actionEngineReloaded;

        /// <summary>
        /// Raised by OnEngineReloaded, the callback that follows a ReloadEngine request.
        /// </summary>
        public event Action EngineReloaded
        {
            add
            {
                Action engineReloaded;
                Action comparand;
                do
                {
                    engineReloaded = _actionEngineReloaded;
                    Action value2 = (Action)Delegate.Combine(engineReloaded, value);
                    comparand = engineReloaded;
                    engineReloaded = (Action)Interlocked.CompareExchange(ref _actionEngineReloaded, value2, comparand);
                }
                while ((object)engineReloaded != comparand);
            }
            remove
            {
                Action engineReloaded;
                Action comparand;
                do
                {
                    engineReloaded = _actionEngineReloaded;
                    Action value2 = (Action)Delegate.Remove(engineReloaded, value);
                    comparand = engineReloaded;
                    engineReloaded = (Action)Interlocked.CompareExchange(ref _actionEngineReloaded, value2, comparand);
                }
                while ((object)engineReloaded != comparand);
            }
        }

        private Action<bool> _actionOnQuarantineUpdated;

        /// <summary>
        /// Raised by OnQuarantineUpdated with the flag the service passes.
        /// </summary>
        public event Action<bool> QuarantineUpdated
        {
            add
            {
                Action<bool> quarantineUpdated;
                Action<bool> comparand;
                do
                {
                    quarantineUpdated = _actionOnQuarantineUpdated;
                    Action<bool> value2 = (Action<bool>)Delegate.Combine(quarantineUpdated, value);
                    comparand = quarantineUpdated;
                    quarantineUpdated = (Action<bool>)Interlocked.CompareExchange(ref _actionOnQuarantineUpdated, value2, comparand);
                }
                while ((object)quarantineUpdated != comparand);
            }
            remove
            {
                Action<bool> quarantineUpdated;
                Action<bool> comparand;
                do
                {
                    quarantineUpdated = _actionOnQuarantineUpdated;
                    Action<bool> value2 = (Action<bool>)Delegate.Remove(quarantineUpdated, value);
                    comparand = quarantineUpdated;
                    quarantineUpdated = (Action<bool>)Interlocked.CompareExchange(ref _actionOnQuarantineUpdated, value2, comparand);
                }
                while ((object)quarantineUpdated != comparand);
            }
        }
        private Action _actionOnServiceClosed;

        /// <summary>
        /// Raised by ProxyClosed after both channel timers have been disabled.
        /// </summary>
        public event Action OnServiceClosed
        {
            add
            {
                Action serviceClosed;
                Action comparand;
                do
                {
                    serviceClosed = _actionOnServiceClosed;
                    Action value2 = (Action)Delegate.Combine(serviceClosed, value);
                    comparand = serviceClosed;
                    serviceClosed = (Action)Interlocked.CompareExchange(ref _actionOnServiceClosed, value2, comparand);
                }
                while ((object)serviceClosed != comparand);
            }
            remove
            {
                Action serviceClosed;
                Action comparand;
                do
                {
                    serviceClosed = _actionOnServiceClosed;
                    Action value2 = (Action)Delegate.Remove(serviceClosed, value);
                    comparand = serviceClosed;
                    serviceClosed = (Action)Interlocked.CompareExchange(ref _actionOnServiceClosed, value2, comparand);
                }
                while ((object)serviceClosed != comparand);
            }
        }
        private Action _actionConnectionEstablished;

        /// <summary>
        /// Raised by Reply, right after the CreateChannel wait is released.
        /// </summary>
        public event Action ConnectionEstablished
        {
            add
            {
                Action connectionEstablished;
                Action comparand;
                do
                {
                    connectionEstablished = _actionConnectionEstablished;
                    Action value2 = (Action)Delegate.Combine(connectionEstablished, value);
                    comparand = connectionEstablished;
                    connectionEstablished = (Action)Interlocked.CompareExchange(ref _actionConnectionEstablished, value2, comparand);
                }
                while ((object)connectionEstablished != comparand);
            }
            remove
            {
                Action connectionEstablished;
                Action comparand;
                do
                {
                    connectionEstablished = _actionConnectionEstablished;
                    Action value2 = (Action)Delegate.Remove(connectionEstablished, value);
                    comparand = connectionEstablished;
                    connectionEstablished = (Action)Interlocked.CompareExchange(ref _actionConnectionEstablished, value2, comparand);
                }
                while ((object)connectionEstablished != comparand);
            }
        }
        public delegate void BlockedWebSiteDelegate(string siteUrl,string siteIpAdress);
        private BlockedWebSiteDelegate _blockedWebSiteDelegate;

        /// <summary>
        /// Raised by OnBlockedSite.
        /// </summary>
        public event BlockedWebSiteDelegate ReportBlockedSite
        {
            add
            {
                BlockedWebSiteDelegate blockedWebSiteDelegate;
                BlockedWebSiteDelegate comparand;
                do
                {
                    blockedWebSiteDelegate = _blockedWebSiteDelegate;
                    BlockedWebSiteDelegate value2 = (BlockedWebSiteDelegate)Delegate.Combine(blockedWebSiteDelegate, value);
                    comparand = blockedWebSiteDelegate;
                    blockedWebSiteDelegate = (BlockedWebSiteDelegate)Interlocked.CompareExchange(ref _blockedWebSiteDelegate, value2, comparand);
                }
                while ((object)blockedWebSiteDelegate != comparand);
            }
            remove
            {
                BlockedWebSiteDelegate blockedWebSiteDelegate;
                BlockedWebSiteDelegate comparand;
                do
                {
                    blockedWebSiteDelegate = _blockedWebSiteDelegate;
                    BlockedWebSiteDelegate value2 = (BlockedWebSiteDelegate)Delegate.Remove(blockedWebSiteDelegate, value);
                    comparand = blockedWebSiteDelegate;
                    blockedWebSiteDelegate = (BlockedWebSiteDelegate)Interlocked.CompareExchange(ref _blockedWebSiteDelegate, value2, comparand);
                }
                while ((object)blockedWebSiteDelegate != comparand);
            }
        }
        /// <summary>
        /// Interval in milliseconds; reconnectTimerOnElapsed stops this timer on entry and restarts
        /// it on every exit path.
        /// </summary>
        private readonly System.Timers.Timer _reconnectTimer=new System.Timers.Timer(5000);
        /// <summary>
        /// Its Elapsed runs _keepAliveTimer_Elapsed; ProxyOpened enables it and ProxyClosed
        /// disables it.
        /// </summary>
        private readonly System.Timers.Timer _restartPipeChannelTimer = new System.Timers.Timer(497531);
        /// <summary>
        /// Its Elapsed runs RestartPipeChannelTimerOnElapsed; it is enabled and disabled together
        /// with _restartPipeChannelTimer.
        /// </summary>
        private readonly System.Timers.Timer _timeLog = new System.Timers.Timer(7531);
        
        /// <summary>
        /// Set by OnAvStateChanged and waited on by GetAvSavapiState and IsValidForStart. As an
        /// AutoResetEvent it releases one waiter per Set, and a Set with no waiter stays signalled,
        /// so the next wait returns at once.
        /// </summary>
        private readonly AutoResetEvent _autoEventState = new AutoResetEvent(false);
        private readonly AutoResetEvent _autoEventSetSettings = new AutoResetEvent(false);
        /// <summary>
        /// Set by OnOptionsLoaded and waited on by GetOptions for up to 5555 ms.
        /// </summary>
        private readonly AutoResetEvent _resetEventOptionsLoaded = new AutoResetEvent(false);
        /// <summary>
        /// Set by Reply; CreateChannel waits on it for up to 9999 ms after subscribing.
        /// </summary>
        private AutoResetEvent _autoEventReply;
        private System.Diagnostics.Stopwatch _timeStopWatch;
        /// <summary>
        /// Held for the whole of Connect, so concurrent retries from different commands rebuild the
        /// channel one at a time.
        /// </summary>
        private readonly object _locker = new object();

        /// <summary>
        /// Wires the timer handlers but does not start the timers; ProxyOpened enables them once a
        /// channel opens.
        /// </summary>
        public AvServiceProxy()
        {
            _autoEventReply = new AutoResetEvent(false);
            _restartPipeChannelTimer.AutoReset = true;
            _restartPipeChannelTimer.Elapsed += _keepAliveTimer_Elapsed;
            _timeLog.AutoReset = true;
            _timeLog.Elapsed += RestartPipeChannelTimerOnElapsed;
            FileInfo logInfo = new FileInfo(LogPath);
            // Seeds the log size used by ManageLogSize with the current file length, or 0 when
            // there is no log yet.
            ProxEventLog = logInfo.Exists ? (int)logInfo.Length : 0;
            // Rotation is checked only here, against a limit of 1 MiB (1048576 bytes).
            if (File.Exists(LogPath))
                ManageLogSize(1048576);
        }
        
        private void RestartPipeChannelTimerOnElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if(_proxy != null)
            {
                
                // Reads the channel state on each _timeLog tick; nothing is done with the value.
                var pipeState = (_proxy as IClientChannel).State;
            }
        }
        /// <summary>
        /// Writes the stopwatch's elapsed seconds to the log when a stopwatch has been set.
        /// </summary>
        private void OnTimeLogOnElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (_timeStopWatch != null)
            {
                EventLog(_timeStopWatch.Elapsed.TotalSeconds.ToString());
            }
        }
        /// <summary>
        /// Builds a new duplex factory and channel, subscribes, and reports whether the factory
        /// reached Opened. A timeout or communication failure aborts the factory, sets it to null
        /// and so returns false; other exceptions propagate to the caller (Connect receives them
        /// through the task).
        /// </summary>
        public bool CreateChannel()
        {
            // InstanceContext(this) routes callbacks to this object. The message size limits are
            // raised to int.MaxValue, and the timeouts to TimeSpan.MaxValue, so an idle session is
            // not dropped by the binding's receive timeout. The endpoint is built from
            // AvServiceEng.HostPort and LabelSetup.LabelNameNoSpace.
            _psFactory = new DuplexChannelFactory<IAvServiceEng>(new InstanceContext(this),new NetTcpBinding(SecurityMode.None)
            {MaxReceivedMessageSize = int.MaxValue, MaxBufferPoolSize = int.MaxValue, MaxBufferSize = int.MaxValue, OpenTimeout = TimeSpan.MaxValue, ReceiveTimeout = TimeSpan.MaxValue, CloseTimeout = TimeSpan.MaxValue}, new EndpointAddress($"net.tcp://localhost:{AvServiceEng.HostPort}/"+LabelSetup.LabelNameNoSpace));
            // Handlers are attached before CreateChannel so that the Opening and Opened
            // transitions caused by the first call are logged and start the timers.
            _psFactory.Faulted += ProxyFaulted;
            _psFactory.Opened += ProxyOpened;
            _psFactory.Opening += psFactory_Opening;
            _psFactory.Closing += psFactory_Closing;
            _psFactory.Closed += ProxyClosed;
            // The channel is not opened explicitly; WCF opens it on the first operation call,
            // which is Init below.
            _proxy = _psFactory.CreateChannel();
            try
            {
                var state = _psFactory.State;
                _proxy.Init("Client");
                Console.WriteLine("try to connect");
                Console.Write("Set the ClientId to:");
                string id="10";
                Console.WriteLine("bewteen:" + id);
                // A new Guid is sent on every CreateChannel, so each reconnect subscribes as a new
                // client id.
                _proxy.Subscribe(Guid.NewGuid(),id);
                Console.WriteLine("Press <ENTER> to terminate client.");
                // The wait result is ignored; CreateChannel continues after 9999 ms whether or not
                // Reply arrived.
                _autoEventReply.WaitOne(9999);

            }

            catch (TimeoutException timeProblem)
            {
                Console.WriteLine("The service operation timed out. " + timeProblem.Message);
                // Blocks until a line can be read from standard input before the factory is
                // aborted.
                Console.ReadLine();
                _psFactory.Abort();
                _psFactory = null;

            }
            catch (CommunicationException commProblem)
            {
                Console.WriteLine("There was a communication problem. " + commProblem.Message);
                Console.ReadLine();
                _psFactory.Abort();
                _psFactory = null;
            }
            // Checks the factory, not the channel. For example, if the factory is Opened but Reply
            // never came, this still returns true after the 9999 ms wait.
            return (_psFactory != null) && (_psFactory.State == CommunicationState.Opened);
        }

        /// <summary>
        /// Aborts and drops the factory but leaves _proxy in place, so PipeState keeps reporting
        /// the channel's own state and the next command's exception leads to Connect.
        /// </summary>
        void ProxyFaulted(object sender, EventArgs e)
        {
            EventLog("ProxyFaulted");
            Console.WriteLine("ProxyFaulted");
            if (_psFactory != null)
            {
                _psFactory?.Abort();
                _psFactory = null;
            }
           
        }

        /// <summary>
        /// Called by the service as the answer to Subscribe. The wait handle is set first so that
        /// CreateChannel can return while ConnectionEstablished handlers run on this callback
        /// thread.
        /// </summary>
        public void Reply(string response)
        {
             Console.WriteLine("Proxy reply");
             Console.WriteLine("The service replied with" + response);
            _autoEventReply.Set();
            _actionConnectionEstablished?.Invoke();
            
        }

        public void KeepAliveService(string message)
        {
            Console.WriteLine("KeepAlive message:" + message);
            EventLog("KeepAlive message:" + message);
        }

        /// <summary>
        /// Only values that bool.TryParse accepts ("true" or "False", in any case) are applied;
        /// other values are ignored. Property names are matched exactly and case-sensitively, so
        /// "EngineState" updates Global.EngineState and "UsOptionsLoaded" updates
        /// Global.OptionsLoaded.
        /// </summary>
        public void AvStatesPropertyChanged(string propertyName, string propValue)
        {
            bool val;
            if (bool.TryParse(propValue, out val))
            {
                if (propertyName.Equals("EngineState"))
                {
                    Global.EngineState = val;
                }
                if (propertyName.Equals("UsOptionsLoaded"))
                {
                    Global.OptionsLoaded = val;
                }
            }
        }

        /// <summary>
        /// Reply callback for GetSettingsLoaded; the value it stores is one of the conditions
        /// checked by IsValidForScan and IsValidForStart.
        /// </summary>
        public void ReturnSettingsLoaded(bool settingsLoaded)
        {
            Global.SettingsLoaded = settingsLoaded;
        }

        /// <summary>
        /// Only asks the service; the answer arrives later through ReturnSettingsLoaded. Failures
        /// are swallowed and do not trigger a reconnect.
        /// </summary>
        public void GetSettingsLoaded()
        {
            try
            {
                _proxy.GetSettingsLoaded();
            }
            catch (Exception)
            {
            }
        }
        public string DefinitionsVersion
        {
            get
            {
                string result = "n/a";
                try
                {

                    result = string.Format("{0}.{1}.{2}.{3}", Global.Settings.VdfVersion.Major,
                               Global.Settings.VdfVersion.Minor, Global.Settings.VdfVersion.Build,Global.Settings.VdfVersion.Revision);
                }
                catch (Exception e1)
                {
                    EventLog(e1.ToString());
                }
                return result;
            }
        }

        public bool IsUpdateActive
        {
            // Returns false when not connected or when the call throws; it does not try to
            // reconnect.
            get
            {
                try
                {

                    if (_proxy != null && IsConnected)
                        return _proxy.IsUpdateProgressActive();
                    return false;
                }
                catch
                {
                    return false;
                }
            }
        }

        public void OnBlockedSite(string siteUrl, string siteIpAdress)
        {
            _blockedWebSiteDelegate?.Invoke(siteUrl,siteIpAdress);
        }

        /// <summary>
        /// Called to Determine if to start a new scan
        /// </summary>
        public bool IsValidForScan
        {
            get
            {

                if (!Global.IsRegistered && Global.TrialExpired)
                {
                    EventLog("IsValidForScan -is not registered -trial expired");
                    return false;
                }
                if (Global.Proxy == null)
                    return false;
                Global.Proxy.GetAvSavapiState();

                var ss = (AvState != SavapiHelper.SavapiState.Scanning
                          && AvState != SavapiHelper.SavapiState.Closed &&
                          AvState != SavapiHelper.SavapiState.Busy &&
                          AvState != SavapiHelper.SavapiState.Error && AvState != SavapiHelper.SavapiState.UpdateFailed &&
                          AvState != SavapiHelper.SavapiState.PreLoad && Global.SettingsLoaded);
                EventLog("IsValidForScan:" + ss.ToString() + "\nState:" + AvState.ToString());
                return ss;
            }
        }
        public bool IsValidForStart
        {
            // Same state test as IsValidForScan, without the license and null checks. GetState
            // swallows errors and does not reconnect, so after a failed request the 5555 ms wait
            // can time out and the test runs on the last known AvState.
            get
            {

                Global.Proxy.GetState();
                _autoEventState?.WaitOne(5555);

                var ss = (AvState != SavapiHelper.SavapiState.Scanning
                          && AvState != SavapiHelper.SavapiState.Closed &&
                          AvState != SavapiHelper.SavapiState.Busy &&
                          AvState != SavapiHelper.SavapiState.Error && AvState != SavapiHelper.SavapiState.UpdateFailed &&
                          AvState != SavapiHelper.SavapiState.PreLoad && Global.SettingsLoaded);

                EventLog("IsValidForStart"+ss.ToString() + "\nState:" + AvState.ToString());
                return ss;
            }
        }

        /// <summary>
        /// Stopping the timer first keeps ticks from overlapping, since System.Timers raises
        /// Elapsed on pool threads even when a previous handler is still running. PipeState reads
        /// Closed whenever _proxy is null, so that case goes straight to Connect.
        /// </summary>
        private void reconnectTimerOnElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _reconnectTimer.Stop();
            if (PipeState == CommunicationState.Opened)
            {
                _reconnectTimer.Start();
                return;
            }
            if (PipeState == CommunicationState.Opening)
            {
                var tt = DateTime.Now;
                // Polls once per second until the channel opens or the 9-second window measured
                // from tt runs out, as judged by Helper.TimeoutNotExpired.
                while ((PipeState != CommunicationState.Opened))
                {
                                          
                    Thread.Sleep(1000);
                    
                    if (!Helper.TimeoutNotExpired(tt, 9))
                        break;
                }
                _reconnectTimer.Start();
                return;
                                
            }
            if (PipeState == CommunicationState.Closed)
            {
                Connect();
                _reconnectTimer.Start();
                return;
            }
            if (PipeState == CommunicationState.Closing)
            {
                // Waits with no time limit for the Closing channel to reach Closed before
                // reconnecting.
                while ((PipeState != CommunicationState.Closed ))
                {
                    Thread.Sleep(1000);
                }
                Connect();
            }
            if (PipeState == CommunicationState.Created || PipeState==CommunicationState.Faulted)
            {
                Connect();
            }
            _reconnectTimer.Start();

        }


        public bool IsConnected
        {
            // True only when the channel, not the factory, is Opened.
            get { return PipeState == CommunicationState.Opened; }
        }

        /// <summary>
        /// Opens, appends and closes the log file for each message, prefixing date and time. Any
        /// failure, including two threads writing at once, drops the message silently, so logging
        /// cannot throw into callers.
        /// </summary>
        private void EventLog(string msg)
        {
            try
            {
                using (TextWriter tw = new StreamWriter(LogPath, true))
                {
                    tw.WriteLine("{0} {1} {2}", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString(), msg);
                }

            }
            catch
            {

            }
        }

        public bool Connect()
        {
            // The lock spans the whole reconnect, so a second caller waits and then rebuilds the
            // channel again after the first one finishes.
            lock(_locker)
            { 
            EventLog("AvSrvChannel Connect");
            var wait = DateTime.Now;
            var ss = ServiceTool.IsServiceRunning(ServiceTool.AvSrvServiceName);
            // Starts the service on a background task and polls every 30 ms until it reports
            // running or the 10-second window from wait passes; the channel is built either way.
            if (!ss)
                Task.Factory.StartNew(() => ServiceTool.StartService(default(CancellationToken), null));
            while (!ss)
            {
                // Pumps pending window messages so a UI thread that calls Connect stays responsive
                // during the poll.
                Application.DoEvents();
                Thread.Sleep(30);
                ss = ServiceTool.IsServiceRunning(ServiceTool.AvSrvServiceName);
                if (!Helper.TimeoutNotExpired(wait, 10))
                    break;
            }
            // _proxy is cleared before the old factory is aborted, so PipeState reads Closed while
            // the new channel is being built.
            _proxy = null;
            if (_psFactory != null)
            {
                _psFactory?.Abort();
                _psFactory = null;
            }
            var res1 = Task.Factory.StartNew(CreateChannel);
            // Result blocks until CreateChannel has finished even when Wait(9999) timed out, and
            // it rethrows a CreateChannel exception as an AggregateException out of Connect and
            // out of the catch block that called it.
            res1.Wait(9999);
            return res1.Result;
            }
        }

       

        private void psFactory_Opening(object sender, EventArgs e)
        {
            EventLog("The pipe is Opening");
        }
        private void psFactory_Closing(object sender, EventArgs e)
        {
            EventLog("The pipe is Closing");
        }

        /// <summary>
        /// Abort also moves a factory to Closed, so the aborts in Connect, ProxyFaulted and Dispose
        /// can reach this handler too. Each time it disables both timers and raises
        /// OnServiceClosed.
        /// </summary>
        private void ProxyClosed(object sender, EventArgs e)
        {
            EventLog("The pipe is Closed");
            if (_psFactory != null)
            {
                _psFactory?.Abort();
                _psFactory = null;
            }
            if(_timeLog!=null)
                _timeLog.Enabled = false;
            if(_restartPipeChannelTimer!=null)
                _restartPipeChannelTimer.Enabled = false;
            _actionOnServiceClosed?.Invoke();
            
        }
        /// <summary>
        /// Enables the keep-alive and time-log timers; both run until ProxyClosed disables them.
        /// </summary>
        private void ProxyOpened(object sender, EventArgs e)
        {
            EventLog("The pipe is Opened");
            if (_restartPipeChannelTimer != null) _restartPipeChannelTimer.Enabled = true;
            if (_timeLog != null) _timeLog.Enabled = true;
        }
        public CommunicationState PipeState
        {
            // Reads the channel's state; a null _proxy, before the first Connect or during a
            // reconnect, is reported as Closed.
            get { return (_proxy as IClientChannel)?.State ?? CommunicationState.Closed; }
        }

        /// <summary>
        /// Best effort: does nothing when _proxy is null, and failures are swallowed without
        /// reconnecting.
        /// </summary>
        public void ShutDownFromTray()
        {
            try
            {
                _proxy?.ShutDown();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Any failure, including a null _proxy, leads to one Connect and a single retry; an
        /// exception from the retry reaches the caller. Most commands below follow this shape.
        /// </summary>
        public void CancelUpdate()
        {
            try
            {
                if (_proxy != null)
                    _proxy.CancelUpdate();
            }
            catch
            {
                if (Connect())
                {
                    if (_proxy != null)
                        _proxy.CancelUpdate();
                }
            }
        }
        /// <summary>
        /// With no null check here, a null _proxy throws, and the catch block handles that through
        /// Connect and the retry.
        /// </summary>
        public void SetApEnable(bool  enable)
        {
            try
            {
                _proxy.SetApEnabled(enable);
            }
            catch
            {
                if (Connect())
                {
                    _proxy.SetApEnabled(enable);
                }
            }
        }

        /// <summary>
        /// FoundIssues is serialized outside the try, so a serialization failure reaches the caller
        /// and the service is not asked to clean. The retry reuses the file already written.
        /// </summary>
        public void Clean()
        {
            AvSrvEngine.AvServiceEng.SerializeValues(CleaningPath,FoundIssues);
            try
            {
                _proxy.Clean(CleaningPath);
            }
            catch
            {
                if (Connect())
                {
                    _proxy.Clean(CleaningPath);
                }
            }

        }
        /// <summary>
        /// Sends the single item directly over the channel; unlike Clean, no file is written.
        /// </summary>
        public void CleanFile(FileStatusData data)
        {
            try
            {
                _proxy.CleanFile(data);
            }
            catch
            {
                if (Connect())
                {
                    _proxy.CleanFile(data);
                }
            }

        }
        /// <summary>
        /// An empty folder list returns before FoundIssues is cleared, so the previous results stay
        /// available to Clean.
        /// </summary>
        public void Scan(ScanType scanType, RunTypes runType)
        {
            if (scanType.Folders.Count == 0)
                return;
            FoundIssues.Clear();
            try
            {
                _proxy.ScanFolder(scanType.Folders, scanType.ScanToPerform, runType);
            }
            catch (Exception)
            {
                if (Connect())
                {
                    _proxy.ScanFolder(scanType.Folders, scanType.ScanToPerform, runType);
                }
            }
        }
        /// <summary>
        /// On the retry path Connect's CreateChannel first subscribes with a new Guid, and this
        /// call then unsubscribes.
        /// </summary>
        public void Unsubscribe()
        {
            try
            {
                _proxy.UnSubscribe();
            }
            catch
            {

                if (Connect())
                {
                    _proxy.UnSubscribe();
                } 

            }

        }
        public void AbortScan()
        {
            try
            {
                _proxy.AbortScan();
            }
            catch
            {
                if (Connect())
                {
                    _proxy.AbortScan();
                }
                
            }

        }
        /// <summary>
        /// The local state is updated first, raising SavapiChangedState if it changed and releasing
        /// any state waiter. It therefore changes even if both sends to the service fail.
        /// </summary>
        public void SetState(SavapiHelper.SavapiState state)
        {
            OnAvStateChanged(state);
            try
            {
                _proxy.SetStateToService(state);
            }
            catch
            {
                if (Connect())
                {
                    _proxy.SetStateToService(state);
                }
            }
        }
        /// <summary>
        /// Blocks up to 5555 ms for OnOptionsLoaded and then returns whether or not it arrived; a
        /// leftover signal from an earlier unmatched OnOptionsLoaded makes it return at once.
        /// </summary>
        public void GetOptions()
        {

            try
            {
                _proxy.GetOptions();
                _resetEventOptionsLoaded?.WaitOne(5555);
            }
            catch
            {
                if (Connect())
                {
                    _proxy.GetOptions();
                    _resetEventOptionsLoaded?.WaitOne(5555);
                }
                
            }

        }

        public void SetOptions(string path)
        {
            try
            {
                _proxy.SetOptions(path);
            }
            catch
            {
                if (Connect())
                {
                    _proxy.SetOptions(path);
                }

            }
        }

        /// <summary>
        /// An empty list sends an empty string instead of a path and writes no file. A null list
        /// throws at Count before anything is sent.
        /// </summary>
        public void UpdateAlwaysAllowed(List<ExcludedItem> items)
        {
            if (items.Count == 0)
            {
                try
                {
                    _proxy.UpdateAlwaysAllowed("");
                }
                catch
                {
                    if (Connect())
                    {
                        _proxy.UpdateAlwaysAllowed("");
                    }
                }
                return;
            }
            
            // BinaryFormatter writes the List<ExcludedItem> in .NET binary format, so the types
            // must be serializable.
            BinaryFormatter bformatter = new BinaryFormatter();
            try
            {

                // FileMode.Create truncates an existing file, so no entries from an earlier,
                // longer list remain.
                using (Stream stream = new FileStream(AlwaysAllowedList, FileMode.Create, FileAccess.Write))
                {
                    bformatter.Serialize(stream, items);
                }

            }
            catch (IOException ioe)
            {
                EventLog("Helper AA: " + ioe.Message);
                return;
            }
            catch (Exception e)
            {
                EventLog(e.ToString());
                return;
            }
            try
            {
                _proxy.UpdateAlwaysAllowed(AlwaysAllowedList);
            }
            catch
            {
                if (Connect())
                {
                    _proxy.UpdateAlwaysAllowed(AlwaysAllowedList);
                }
            }
        }
        /// <summary>
        /// Writes one item per line, overwriting QuarantineList, then passes the path.
        /// DeleteFromQuarantine writes the same file, so the service sees whichever list was
        /// written last.
        /// </summary>
        public void RestoreFromQuarantine(IEnumerable<string> items)
        {
            try
            {
                using (StreamWriter output = new StreamWriter(QuarantineList))
                {
                    foreach (string line in items)
                    {

                        output.WriteLine(line);
                    }
                }

            }
            catch (Exception e)
            {
                EventLog("Helper RQ: " + e.Message);
                return;
            }
            try
            {
                _proxy.RestoreFromQuarantine(QuarantineList);
            }
            catch
            {
                if (Connect())
                {
                    _proxy.RestoreFromQuarantine(QuarantineList);
                }
            }
        }

        /// <summary>
        /// Runs on each _restartPipeChannelTimer tick. A failure, including a null _proxy, is only
        /// logged; no reconnect is attempted here.
        /// </summary>
        private void _keepAliveTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                _proxy.KeepAliveClient("Hello1");
            }
            catch (Exception exc)
            {
               EventLog("EchoTimer object disposed:"+exc.Message);
            }
        }

        /// <summary>
        /// Same file and flow as RestoreFromQuarantine; only the service operation and the log
        /// prefix differ.
        /// </summary>
        public void DeleteFromQuarantine(IEnumerable<string> items)
        {
            try
            {
                using (StreamWriter output = new StreamWriter(QuarantineList))
                {
                    foreach (string line in items)
                    {

                        output.WriteLine(line);
                    }
                }

            }
            catch (Exception e)
            {
                EventLog("Helper DFQ: " + e.Message);
                return;
            }
            try
            {
                _proxy.DeleteFromQuarantine(QuarantineList);
            }
            catch
            {
                if (Connect())
                {
                    _proxy.DeleteFromQuarantine(QuarantineList);
                }
            }
        }
        /// <summary>
        /// Overwrites HistoryList with one item per line; a write failure is logged and the service
        /// is not called.
        /// </summary>
        public void DeleteFromHistory(IEnumerable<string> items)
        {
            try
            {
                using (StreamWriter output = new StreamWriter(HistoryList))
                {
                    foreach (string line in items)
                    {

                        output.WriteLine(line);
                    }
                }

            }
            catch (Exception e)
            {
                EventLog("Helper DFH: " + e.Message);
                return;
            }
            try
            {
                _proxy.DeleteFromHistory(HistoryList);
            }
            catch
            {
                if (Connect())
                {
                    _proxy.DeleteFromHistory(HistoryList);
                }
            }
        }
        private SavapiHelper.SavapiState _avState;
        public SavapiHelper.SavapiState SavapiState;
        /// <summary>
        /// Last state reported by the service or set locally through SetState; OnAvStateChanged is
        /// the only shown code that changes it.
        /// </summary>
        public SavapiHelper.SavapiState AvState
        {
            get { return _avState; }
            set { _avState = value; }
        }

        /// <summary>
        /// All of these forwarders run on WCF callback threads, possibly several at once, so
        /// subscribers that touch WinForms controls must switch to the UI thread themselves.
        /// </summary>
        public void OnAvPreScan(PreScanFileData data)
        {
            _reportPreScan?.Invoke(data);
        }

        public void OnAvReportFileStatusData(FileStatusData fileStatus)
        {
            _reportFileStatusData?.Invoke(fileStatus);
        }
        public void OnAvApReportFileStatusData(FileStatusData fileStatus)
        {
            _reportApFileStatusData?.Invoke(fileStatus);
        }

        public void OnHistoryCompleted()
        {
            _actionHistoryCompleted?.Invoke();  
        }

        public void OnQuarantineUpdated(bool metadataExists)
        {

            _actionOnQuarantineUpdated?.Invoke(metadataExists);
        }

        public void OnQuarantineRestoreProgress(string originalFilePath, int percentCompleted)
        {
            _reportQuarantineRestoreProgress?.Invoke(originalFilePath,percentCompleted);
           
            }
		
		/// <summary>
		/// Accepted from the service and ignored.
		/// </summary>
		public void OnWatchdogReset()
		{
			
		}

        public void OnAvStateChanged(SavapiHelper.SavapiState state)
        {
            // Ready marks the engine as initialized globally; no other state clears this flag.
            if (state== SavapiHelper.SavapiState.Ready)
            {
                Global.IsSavapiEngineInitialized = true;
            }
            // Repeating the current state, for example Ready while AvState is already Ready,
            // releases a waiting GetAvSavapiState but raises no SavapiChangedState event.
            if (state == AvState)
            {
                // Checking IsClosed avoids the ObjectDisposedException that Set throws on a closed
                // handle.
                if (_autoEventState != null)
                    if (!_autoEventState.SafeWaitHandle.IsClosed)
                        _autoEventState.Set();
                return;
            }
            AvState = state;
            if (_autoEventState != null)
                if (!_autoEventState.SafeWaitHandle.IsClosed)
                    _autoEventState.Set();

            _savapiChangedState?.Invoke(state);
        }


        public void OnAvReportProgress(string file, int percentCompleted)
        {
            _reportProgress?.Invoke(file, percentCompleted);
           
        }
        public void OnAvCleanCompleted(string path)
        {
            _cleanCompleted?.Invoke(path);
        }
        public void OnAvCleanFileCompleted(FileStatusData data)
        {
            _cleanFileCompleted?.Invoke(data);
        }


        /// <summary>
        /// Clear events referencing other modules
        /// </summary>
        public void ResetEvents()
        {
            _reportPreScan = null;
            _reportFileStatusData = null;
        }

        /// <summary>
        /// Drops every handler of CleanCompleted and CleanFileCompleted in the same direct way.
        /// </summary>
        public void ResetEventsForCleaning()
        {
            _cleanCompleted = null;
            _cleanFileCompleted = null;
        }
        /// <summary>
        /// Replaces the whole handler list of ReportApFileStatusData instead of adding to it;
        /// passing null clears it.
        /// </summary>
        public void SetGlobalEvent(ReportFileStatusDataDelegate reportData)
        {
            _reportApFileStatusData = reportData;
        }

        

        
        /// <summary>
        /// Completion comes back through OnEngineReloaded, which raises EngineReloaded.
        /// </summary>
        public void ReloadEngine()
        {
            try
            {
                _proxy.ReloadEngine();
            }
            catch
            {
                if (Connect())
                {
                    _proxy.ReloadEngine();
                }
            }
        }

        public void OnEngineReloaded()
        {
            _actionEngineReloaded?.Invoke();
        }

        public void NotifyExpired()
        {
            try
            {
                _proxy.NotifyExpired();
            }
            catch
            {
                if (Connect())
                {
                    _proxy.NotifyExpired();
                }
            }
        }
        /// <summary>
        /// Forwards the flag to the service's UpdateDefinitionsLastResult operation.
        /// </summary>
        public void NotifyServiceUpdateResult(bool available)
        {
            try
            {
                _proxy.UpdateDefinitionsLastResult(available);
            }
            catch
            {
                if (Connect())
                {
                    _proxy.UpdateDefinitionsLastResult(available);
                }
            }
        }
        /// <summary>
        /// Rotates the log when its recorded size exceeds limit: finds the highest number among
        /// files whose names start with the log's base name, adds one, copies the log to that
        /// numbered name and empties the original. For example, client.log, client1.log and
        /// client3.log give counter 3, so the copy becomes client4.log. Any failure is swallowed
        /// and rotation is skipped.
        /// </summary>
        void ManageLogSize(int limit)
        {
            try
            {
                if (ProxEventLog > limit)
                {
                    string filename = System.IO.Path.GetFileNameWithoutExtension(LogPath);
                    string extension = Path.GetExtension(LogPath);
                    var files = Directory.GetFiles(Path.GetDirectoryName(LogPath), filename + "*");
                    int counter = 0;
                    foreach (var file in files)
                    {
                        // Walks left from the character just before the last dot over the digits.
                        // For "client3.log" this stops at 't' and yields "3.log"; for "client.log"
                        // it yields ".log".
                        int index = file.LastIndexOf('.') - 1;
                        while (char.IsNumber(file[index]))
                        {
                            index--;
                        }
                        var fWithNum = file.Substring(index + 1);
                        var fWithNumCleared = fWithNum.Remove(fWithNum.IndexOf('.'));
                        int clean;
                        // A failed parse, as with the empty string left from ".log", leaves clean
                        // at 0, so files without a number do not raise the maximum.
                        Int32.TryParse(fWithNumCleared, out clean);
                        if (counter < clean)
                            counter = clean;
                    }
                    counter++; 

                    string newPath = Path.GetDirectoryName(LogPath) + "\\" + filename + counter + extension;
                    // Overwrites any file already at the new name, then truncates the log in place
                    // instead of deleting it.
                    File.Copy(LogPath, newPath, true);
                    File.WriteAllText(LogPath, string.Empty);
                    ProxEventLog = 0;
                }
            }
            catch
            {
            }

        }

        /// <summary>
        /// Size of the log in bytes as read by the constructor; ManageLogSize compares it with the
        /// limit and resets it to 0 after a rotation.
        /// </summary>
        int ProxEventLog;

        /// <summary>
        /// Sends the request and waits up to 5555 ms for OnAvStateChanged, then returns AvState; if
        /// no callback arrives in time, the previous state is returned. If Connect fails in the
        /// catch block, the current AvState is returned without a retry.
        /// </summary>
        public SavapiHelper.SavapiState GetAvSavapiState()
        {
            try
            {
                _proxy.GetState();
                _autoEventState?.WaitOne(5555);
                return AvState;
            }
            catch
            {
                if (Connect())
                {
                    _proxy.GetState();
                    _autoEventState?.WaitOne(5555);
                    
                }
                return AvState;
            }
           
          
        }

        /// <summary>
        /// Fire and forget: the answer arrives through OnAvStateChanged, and failures are swallowed
        /// without reconnecting.
        /// </summary>
        public void GetState()
        {
            try
            {
                _proxy.GetState();
                
            }
            catch
            {
                
            }
        }
        public void OnOptionsLoaded(string result)
        {
           // Subscribers run before GetOptions is released, so when GetOptions returns without
           // timing out, the handlers have already processed the result.
           _actionOnOptionsLoaded?.Invoke(result);
            if (_resetEventOptionsLoaded != null)
                if (!_resetEventOptionsLoaded.SafeWaitHandle.IsClosed)
                    _resetEventOptionsLoaded.Set();
        }

        public void Dispose()
        {
            // Mono's factory Abort leaves its channels open, so the channel is aborted as well.
            (_proxy as IClientChannel)?.Abort();
            // The factory abort is reported through ProxyClosed, which disables both timers and
            // raises OnServiceClosed; _proxy keeps its aborted channel.
            if (_psFactory != null)
            {
                _psFactory?.Abort();
                _psFactory = null;
            }
        }
       
    }

}
