/*
 * Holds process-wide static state for the helper: trial and licence values, links, engine status
 * flags, the parsed settings and the single shared AvServiceProxy. CreateProxy builds or reuses
 * that proxy and wires its events so that connection, engine state and options flow into these
 * static fields. It then blocks the calling thread, polling in turn for the connection, then for
 * EngineInitialized, then for IsValidForStart. TrialExpired is recomputed on every read and can
 * notify the service and raise OnTrialExpiredNotify as a side effect.
 */
using System;
using System.Threading;
using AvServiceEngine;
using Helper.Proxy;

namespace Helper
{
    public static class Global
    {
        #region Members

        #region Trial

        /// <summary>
        /// Signature of OnTrialExpiredNotify, which TrialExpired raises with no arguments.
        /// </summary>
        public delegate void DgTrialExppirred();

        /// <summary>
        /// None of these fields has an initializer, so until assigned elsewhere they hold the type
        /// defaults: false, 0 or null.
        /// </summary>
        public static bool DelayTrialPopup; // __DelayTrialPopup__
        public static int DelayTrialPopupByDays; // __DaysToDelayTrialPopup__
        public static int TrialWillLastDays; // _TrialWillLastDays
        public static bool Trialenabled; // _Trialenabled
        public static string BuyLink; // _BuyLink_
        public static string AboutUs; // _AboutUs_
        public static string Support; // _Support_
        public static string MainProductPage;  // _MainProductPage_
        public static string Linkafterinstall; // _Linkafterinstall_
        public static string Linkafteruninstall; // _Linkafteruninstall_
        public static string RenewLink; // _RenewLink_

        public static DateTime SplashPopupTime; // _SplashPopupTime_
        public static bool ForceUpdate; // _ForceUpdate_
        public static bool PushUpdate; // _PushUpdate_
        public static string PhoneNum; // _PhoneNum_
        public static string WillExpireDays; // _WillExpireDays_
        #endregion

        public static AvSrvEngine.ScanTypes ScanType; // _OnDemand_ScanType_
        public static bool IsRegistered; // _IsRegistered_
        public static SavapiNET.UpdateResult UpdateResult;
        public static bool LicenseExpired; // _LicenseExpired_
        public static bool LicenseDownloaded; // _LicenseDownloaded_
        public static bool RebootRequired;
        public static DateTime ExpirationDate; // _ExpirationDate_
        public static string MachineId; // _MachineId_
        /// <summary>
        /// IsFirstRun compares this with DateTime.MinValue, which is also its default, so an unset
        /// value counts as a first run.
        /// </summary>
        public static DateTime FirstRunDate; // _FirstRunDate_
        static string mainProductPageText;
        static string server;
        static bool optionsLoaded;
        /// <summary>
        /// Shared by CreateProxy and TrialExpired; CreateProxy disposes and replaces it on restart
        /// or after a disconnect.
        /// </summary>
        public static AvServiceProxy Proxy;
        static AutoResetEvent waitForSettingsResult;
        public static bool EngineState;
        public static string SettingsString;
        #endregion

        #region Properties

        #region Trial

        public static event DgTrialExppirred OnTrialExpiredNotify;

        /// <summary>
        /// Starts from true and recomputes only when TrialDays is not -1 and the last run time is
        /// set and earlier than now. For example, with TrialWillLastDays 30, a count of 31 gives
        /// true and 30 gives false. If the last run time is unset or not in the past, the result
        /// stays true.
        /// </summary>
        public static bool TrialExpired
        {
            get
            {
                int userEmailDays = Helper.TrialDays();
                DateTime lastRunTime = Helper.LastRunTime();
                bool result = true;
                if (userEmailDays != -1 && DateTime.Now > lastRunTime && lastRunTime != DateTime.MinValue)
                {
                    // Writes the last run time on each read that passes the check, so the next
                    // read compares against this moment.
                    Helper.WriteLastRunTime();
                    result = userEmailDays > TrialWillLastDays;
                }
                
                // Every read that meets these conditions repeats the service notification and the
                // event; a registered user never triggers them.
                if (Proxy != null && Proxy.IsConnected && !IsRegistered && result)
                {
                    Proxy.NotifyExpired();
                    if (OnTrialExpiredNotify != null)
                    {
                        OnTrialExpiredNotify();
                    }
                }
                return result;
            }
            
        }
        #endregion
        public static bool IsFirstRun
        {
            get
            {
                // Compares against DateTime.MinValue, the default of FirstRunDate, so an unset
                // date counts as a first run.
                return Global.FirstRunDate == DateTime.MinValue;
            }
        }

        public static string MainProductPageText
        {
            get
            {
                return mainProductPageText;
            }
            set
            {
                mainProductPageText = value;
            }
        }

        public static string UpdateServerUrl
        {
            get
            {
                return server;
            }
            set
            {
                server = value;
            }
        }

        public static bool OptionsLoaded
        {
            get
            {
                return optionsLoaded;
            }
            set
            {
                optionsLoaded = value;
            }
        }
        #endregion

        #region Public methods



        /// <summary>
        /// Blocks through up to three polling loops and returns whether the proxy is still
        /// connected. When restart is true, a proxy that is still connected is torn down anyway.
        /// </summary>
        public static bool CreateProxy(AvServiceProxy.ActionOnOptionsLoaded onOptionsLoaded, Action connectionEstablished, bool restart = false)
        {
            if (Proxy != null && (restart || !Proxy.IsConnected))
            {
                Proxy.Dispose();
                Proxy = null;
            }
            if (Proxy == null)
            {
                // A new event is made with each proxy so a signal left over from an earlier
                // connection is not carried into this one; the old one is released.
                waitForSettingsResult?.Dispose();
                waitForSettingsResult = new AutoResetEvent(false);
                Proxy = new AvServiceProxy();

                Proxy.ConnectionEstablished += onConnection;
                Proxy.ConnectionEstablished += connectionEstablished;
                
                Proxy.SavapiChangedState += new AvServiceProxy.SavapiChangedStateDelegate(onAvStatusCallback);

                Proxy.OnOptionsLoad += onOptionsLoaded;
                Proxy.OnOptionsLoad += new AvServiceProxy.ActionOnOptionsLoaded(onSettingsLoaded);
                Proxy.CreateChannel();
            

                DateTime startTime = DateTime.Now;
                // Polls every 200 ms until the channel connects or the limit passed to
                // Helper.TimeoutNotExpired runs out.
                while (!Proxy.IsConnected && Helper.TimeoutNotExpired(startTime, 11))
                {
                    Thread.Sleep(200);
                }
            }

            DateTime startTimeEngineInit = DateTime.Now;
            // This loop is skipped when the engine is already marked initialized. Each second it
            // calls GetState so the service reports its state through SavapiChangedState. It stops
            // early if the connection drops.
            while (!Global.EngineInitialized && Helper.TimeoutNotExpired(startTimeEngineInit, 66))
            {
                Thread.Sleep(1000);
                if (!Proxy.IsConnected)
                {
                    break;
                }
                Proxy.GetState();
            }

            // The handler is removed first, so repeated calls keep a single copy of it.
            Global.Settings.ReportSettingsLoaded -= Settings_ReportOptionsLoaded;
            Global.Settings.ReportSettingsLoaded += Settings_ReportOptionsLoaded; ;
            
            Logger.AppendLine("Proxy.GetOptions();", string.Empty);
            // The reply arrives through OnOptionsLoad, which calls the caller's handler and then
            // onSettingsLoaded.
            Proxy.GetOptions();

            DateTime startTimeLoadOptions = DateTime.Now;
            bool validForStart = Proxy.IsValidForStart;
            // Stops early if the connection drops, so a false result here does not mean the
            // options were refused.
            while (!validForStart && Helper.TimeoutNotExpired(startTimeLoadOptions, 66))
            {
                Thread.Sleep(1000);
                if (!Proxy.IsConnected)
                {
                    break;
                }
                validForStart = Proxy.IsValidForStart;
            }
            // Removing a new delegate for the same static method matches the one added above.
            // After startup, state changes no longer set EngineInitialized through this path.
            Proxy.SavapiChangedState -= new AvServiceProxy.SavapiChangedStateDelegate(onAvStatusCallback);
            return Proxy.IsConnected;
        }

        static bool engineInitialized;
        public static bool EngineInitialized
        {
            get
            {
                return engineInitialized;
            }
            set
            {
                engineInitialized = value;
            }
        }
        /// <summary>
        /// Sets SettingsLoaded to true whatever the reported result is, including false.
        /// </summary>
        static void Settings_ReportOptionsLoaded(bool result)
        {
            Logger.AppendLine("options loaded: " + result.ToString(), string.Empty);
            SettingsLoaded = true;
        }

        static bool settingsLoaded;
        public static bool SettingsLoaded
        {
            get { return settingsLoaded; }
            set { settingsLoaded = value; }
        }
        static bool savapiEngineInitialized;

        public static bool IsSavapiEngineInitialized
        {
            get { return savapiEngineInitialized; }
            set {
                savapiEngineInitialized = value;
            }
        }

        public static SavapiOptions Settings = new SavapiOptions();

        /// <summary>
        /// A null, empty or whitespace-only payload is ignored, so the earlier SettingsString and
        /// Settings are kept.
        /// </summary>
        static void onSettingsLoaded(string settings)
        {
            
            if (!string.IsNullOrWhiteSpace(settings))
            {
                SettingsString = settings;
                Settings.Load(Global.SettingsString);
            }
        }
        /// <summary>
        /// Subscribed first in CreateProxy; it has no body, so only the caller's
        /// connectionEstablished handler does any work.
        /// </summary>
        static void onConnection()
        {
        }

        /// <summary>
        /// Only these four states set the flag, and nothing here clears it. Once true, it stays
        /// true until assigned elsewhere, and the engine-wait loop in CreateProxy then ends.
        /// </summary>
        static void onAvStatusCallback(AvSrvEngine.SavapiHelper.SavapiState status)
        {
            Logger.AppendLine("onAvStatusCallback " + status.ToString(), string.Empty);
            if (
                status == AvSrvEngine.SavapiHelper.SavapiState.Started ||
                status == AvSrvEngine.SavapiHelper.SavapiState.WasMadeInformAtBoot ||
                status == AvSrvEngine.SavapiHelper.SavapiState.AltAceInformAtBoot ||
                status == AvSrvEngine.SavapiHelper.SavapiState.AceInformAtBoot
                )
            {
                EngineInitialized = true;
            }
        }
        #endregion
    }
}
