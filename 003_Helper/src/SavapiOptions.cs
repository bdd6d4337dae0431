using AvSrvEngine;
using SavapiNET;
using System;
using System.IO;

namespace Helper
{
    /// <summary>
    /// Contains all settings returned by Savapi functions
    /// </summary>
    public class SavapiOptions
    {
        /// <summary>
        /// Load raises this only with true, after a successful save.
        /// </summary>
        public delegate void ReportSettingLoadedDelegate(bool result);

        /// <summary>
        /// Path to the xml settings file
        /// </summary>
        public string Path => string.Format("{0}\\{1}", Helper.AppData, "Settings.xml");

        /// <summary>
        /// The event for the main settings loaded
        /// </summary>
        public event ReportSettingLoadedDelegate ReportSettingsLoaded;

        /// <summary>
        /// Settings instance
        /// </summary>
        private Settings m_settingsInstance;

        /// <summary>
        /// If batch editing mode is turned on
        /// </summary>
        private bool m_batchEditSettings = false;

        /// <summary>
        /// If the loading is finished
        /// </summary>
        private bool m_isLoaded = false;

        /// <summary>
        /// Constructor of SavapiOptions
        /// </summary>
        public SavapiOptions()
        {
            // The constructor reads the file and only fills in defaults and saves when it holds
            // nothing or the parser reports it empty.
            bool isEmpty = false;
            var loadedSettings = new Settings(this.Path);
            try
            {
                loadedSettings.Load();
                isEmpty = loadedSettings.Table.Count == 0;
            }
            catch (Exception ex)
            {
                // Of the load failures, only this exact parser message counts as an empty file. Any
                // other load failure keeps the object as it is, skips the defaults and saves nothing.
                isEmpty = ex.Message.Equals("XML-parser: no data inside");
            }

            if (!isEmpty)
            {
                this.m_settingsInstance = loadedSettings;
                return;
            }

            if (this.m_settingsInstance != null)
            {
                SavapiOptions.LoadDefaults(this.m_settingsInstance);
            }
            else
            {
                this.m_settingsInstance = loadedSettings;
                SavapiOptions.LoadDefaults(this.m_settingsInstance);
            }

            // A failed save is swallowed, so construction does not fail on an unwritable file. The
            // defaults still apply in memory.
            try
            {
                this.m_settingsInstance.Save();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Load the default settings into a settings file
        /// </summary>
        /// <param name="settings">output - the settings container</param>
        public static void LoadDefaults(Settings settings)
        {
            // Only these keys get defaults. The engine values (versions, timeouts, archive limits,
            // heuristic level, expiration dates, process id) have none. Until they are written
            // they read through Convert as 0 or false if Get yields null. The unguarded Version
            // properties throw instead.
            settings.Add("LimitRecursionDepth", false);
            settings.Add("ScanArchive", true);
            settings.Add("DefinitionsUpdateInterval", 360);
            // DateTime.MinValue.ToBinary() is 0, so a stored 0 reads back as DateTime.MinValue.
            // The same holds for LastScan.
            settings.Add("UpdateDate", DateTime.MinValue.ToBinary());
            settings.Add("ScanRemovableDrives", true);
            settings.Add("ScanUsbOnInsertation", true);
            settings.Add("LastScan", DateTime.MinValue.ToBinary());
            settings.Add("ScanType", ScanTypes.QuickScan);
            settings.Add("DaysToKeepQuarantinedItems", 30);
            settings.Add("DaysToKeepHistoryItems", 30);
            settings.Add("AutomaticAction", false);
            settings.Add("CheckForUpdatesOnServiceStart", false);
            settings.Add("CleanAction", AvSrvEngine.SavapiHelper.CleanAction.DisplayInTaskbar);
            settings.Add("ScanningThreadsCount", 4);
            settings.Add("SmartScan", false);
            settings.Add("LastUpdateResult", 0);
            settings.Add("LastPushUpdateFlag", false);
            settings.Add("RunAtSystemStartup", true);
            settings.Add("ExitOnClose", false);
            settings.Add("ExpNotification", true);
            settings.Add("ScanAllFiles", true);
            // This stores a default-constructed Extensions. The getter rebuilds one from the
            // stored text on every read.
            settings.Add("Extensions", new Extensions());
            settings.Add("QuarantineDirectory", SavapiHelper.QuarantineFolder);
            settings.Add("HistoryDirectory", SavapiHelper.HistoryFolder);
            settings.Add("ApEnabled", true);
            // For example, with Environment.SystemDirectory "C:\Windows\System32" the root is
            // "C:\" and this default becomes "C:\Temp". This key is separate from TempDirectory,
            // which has no default. Under Mono, where the system directory is empty, it is "/Temp".
            settings.Add("TempDir", System.IO.Path.Combine(System.IO.Path.GetPathRoot(Environment.SystemDirectory + System.IO.Path.DirectorySeparatorChar), "Temp"));
        }

        /// <summary>
        /// Load the settings using the given serialized option into the output settings object
        /// </summary>
        /// <param name="serializedOptions">the given serialized options</param>
        public void Load(string serializedOptions)
        {
            try
            {
                // An existing file is used as the base and serializedOptions is not loaded as a
                // table. The string is still merged in below.
                if (File.Exists(this.Path))
                {
                    this.m_settingsInstance = new Settings(this.Path);
                    this.m_settingsInstance.Load();
                }
                else
                {
                    this.m_settingsInstance = new Settings(this.Path);
                    this.m_settingsInstance.LoadTable(serializedOptions);
                }

                Settings defaultSettings = new Settings();
                SavapiOptions.LoadDefaults(defaultSettings);
                // Which source wins on a key that several of them provide depends on this order:
                // the file or table first, then the defaults, then serializedOptions, then one
                // save.
                this.m_settingsInstance.AddFrom(defaultSettings);
                this.m_settingsInstance.AddFrom(serializedOptions);
                this.m_settingsInstance.Save();

                // This is raised only after the save succeeded. A failure is logged and raises
                // nothing, so listeners never receive false from this method.
                if (this.ReportSettingsLoaded != null)
                {
                    this.ReportSettingsLoaded(true);
                }
            }
            catch (Exception ex)
            {
                Logger.AppendLine("Unable to load configuration: " + ex.Message, "LoadXmlSettings", true);
            }
            finally
            {
                // This is set even when loading throws, so IsLoaded means the attempt finished,
                // not that it succeeded.
                this.m_isLoaded = true;
            }
        }

        /// <summary>
        /// Start updating settings
        /// </summary>
        public void BeginUpdate()
        {
            // The flag stays set until EndUpdate. Every setter that forwards m_batchEditSettings
            // to Set sees it.
            this.m_batchEditSettings = true;
        }

        /// <summary>
        /// End updating and save
        /// </summary>
        public void EndUpdate()
        {
            this.m_batchEditSettings = false;
            // This always saves, even when nothing changed.
            this.m_settingsInstance.Save();
        }

        /// <summary>
        /// Update the values
        /// </summary>
        /// <param name="options">the input options</param>
        public void Update(SavapiOptions options)
        {
            // BeginUpdate and EndUpdate bracket the copy so the copied values end with one save.
            // If Settings.Update throws, EndUpdate does not run and the batch flag stays set.
            this.BeginUpdate();
            {
                this.m_settingsInstance.Update(options.m_settingsInstance);
            }
            this.EndUpdate();
        }

        /// <summary>
        /// Is the options has been loaded
        /// </summary>
        public bool IsLoaded
        {
            get
            {
                return this.m_isLoaded;
            }
        }

        /// <summary>
        /// Get the option collection as string
        /// </summary>
        /// <returns>the string option list</returns>
        public override string ToString() => this.m_settingsInstance.ToString();

        //Stl Parameters

        /// <summary>
        /// The timeout value (in milliseconds) defined by the client for the Application Protection
        /// Timeout for scanning files. A value of 0 means that there are no timeouts
        /// </summary>
        public UInt32 ApcScanTimeout
        {
            get
            {
                // Like every numeric getter here, Convert turns null into 0, which for this key
                // means no timeout. Non-numeric text throws FormatException, and for the UInt32
                // properties negative text throws OverflowException.
                return Convert.ToUInt32(this.m_settingsInstance.Get("ApcScanTimeout"));
            }
            set
            {
                this.m_settingsInstance.Set("ApcScanTimeout", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// Contains the maximum number of objects which are scanned in one ScanObject call.
        /// A value of 0 indicates no limits.
        /// </summary>
        public UInt32 ArchiveMaxCount
        {
            get
            {
                return Convert.ToUInt32(this.m_settingsInstance.Get("ArchiveMaxCount"));
            }
            set
            {
                this.m_settingsInstance.Set("ArchiveMaxCount", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// Contains the maximum compression ratio of an object.
        /// A value of 0 means no maximum limit
        /// </summary>
        public UInt32 ArchiveMaxRatio
        {
            get
            {
                return Convert.ToUInt32(this.m_settingsInstance.Get("ArchiveMaxRatio"));
            }
            set
            {
                this.m_settingsInstance.Set("ArchiveMaxRatio", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// Maximum recursion level in container objects.
        /// </summary>
        public UInt32 ArchiveMaxRecursion
        {
            get
            {
                return Convert.ToUInt32(this.m_settingsInstance.Get("ArchiveMaxRecursion"));
            }
            set
            {
                this.m_settingsInstance.Set("ArchiveMaxRecursion", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// The maximum size in bytes of archives that can be scanned. A value of 0 sets no maximum size.
        /// </summary>
        public UInt32 ArchiveMaxSize
        {
            get
            {
                return Convert.ToUInt32(this.m_settingsInstance.Get("ArchiveMaxSize"));
            }
            set
            {
                this.m_settingsInstance.Set("ArchiveMaxSize", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// Specifies the HEU setting level. 
        /// Unknown values are read as the default level.
        /// </summary>
        public HeuristicDetectionLevels HeuristicLevel
        {
            get
            {
                // The match is exact and case-sensitive, on the names the setter writes and the
                // service reads. Null or unrecognised text reads as LevelDefault.
                switch (this.m_settingsInstance.Get("HeuristicLevel"))
                {
                    case "Normal":
                        return HeuristicDetectionLevels.LevelDefault;
                    case "LevelError":
                        return HeuristicDetectionLevels.LevelError;
                    case "Disable":
                        return HeuristicDetectionLevels.Disable;
                    case "Lazy":
                        return HeuristicDetectionLevels.LevelVeryLow;
                    case "High":
                        return HeuristicDetectionLevels.LevelHigh;
                }
                return HeuristicDetectionLevels.LevelDefault;
            }
            set
            {
                this.m_settingsInstance.Set("HeuristicLevel", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// Indicates whether Savapi reports Macro Heuristic detection viruses as detected.
        /// </summary>
        public bool HeuristicMacroDetection
        {
            get
            {
                // Like every boolean getter here, null reads as false. Text other than True or
                // False, in any case, throws FormatException.
                return Convert.ToBoolean(this.m_settingsInstance.Get("HeuristicMacroDetection"));
            }
            set
            {
                this.m_settingsInstance.Set("HeuristicMacroDetection", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// Indicates whether the scan of mailbox files should be enabled.
        /// </summary>
        public bool MailboxScan
        {
            get
            {
                return Convert.ToBoolean(this.m_settingsInstance.Get("MailboxScan"));
            }
            set
            {
                this.m_settingsInstance.Set("MailboxScan", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// Indicates whether the scan of individual base64 blocks inside any text file
        /// should be enabled.
        /// </summary>
        public bool MimeScan
        {
            get
            {
                return Convert.ToBoolean(this.m_settingsInstance.Get("MimeScan"));
            }
            set
            {
                this.m_settingsInstance.Set("MimeScan", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// Indicates whether the scan of PGP encrypted files should be enabled.
        /// </summary>
        public bool PgpScan
        {
            get
            {
                return Convert.ToBoolean(this.m_settingsInstance.Get("PgpScan"));
            }
            set
            {
                this.m_settingsInstance.Set("PgpScan", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// Whether to attempt to repair infected items.
        /// </summary>
        public bool Repair
        {
            get
            {
                return Convert.ToBoolean(this.m_settingsInstance.Get("Repair"));
            }
            set
            {
                this.m_settingsInstance.Set("Repair", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// If TRUE Savapi will report the encrypted attachement.
        /// </summary>
        public bool ReportEncryptedMime
        {
            get
            {
                return Convert.ToBoolean(this.m_settingsInstance.Get("ReportEncryptedMime"));
            }
            set
            {
                this.m_settingsInstance.Set("ReportEncryptedMime", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// Contains the version of the used anti-virus engine.
        /// </summary>
        public Version SavapiEngineVersion
        {
            get
            {
                return new Version(this.m_settingsInstance.Get("SavapiEngineVersion"));
            }
            set
            {
                this.m_settingsInstance.Set("SavapiEngineVersion", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// The license expiration date
        /// </summary>
        public DateTime SavapiExpirationData
        {
            get
            {
                // Dates are stored as DateTime.ToBinary Int64 values, which keep the DateTimeKind
                // that FromBinary restores. A null value converts to 0 and reads as
                // DateTime.MinValue.
                return DateTime.FromBinary(Convert.ToInt64(this.m_settingsInstance.Get("SavapiExpirationData")));
            }
            set
            {
                this.m_settingsInstance.Set("SavapiExpirationData", value.ToBinary(), this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// The Savapi process id which is listening and ready to use
        /// </summary>
        public string SavapiProcessId
        {
            get
            {
                return this.m_settingsInstance.Get("SavapiProcessId");
            }
            set
            {
                this.m_settingsInstance.Set("SavapiProcessId", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// Contains the version of the used Savapi.
        /// </summary>
        public Version SavapiVersion
        {
            get
            {
                // This has the same precondition as SavapiEngineVersion: the stored text must
                // parse as a Version.
                return new Version(this.m_settingsInstance.Get("SavapiVersion"));
            }
            set
            {
                this.m_settingsInstance.Set("SavapiVersion", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// Whether to scan contained archives or not.
        /// </summary>
        public bool ScanArchive
        {
            get
            {
                return Convert.ToBoolean(this.m_settingsInstance.Get("ScanArchive"));
            }
            set
            {
                this.m_settingsInstance.Set("ScanArchive", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// Scan modes, which can be used in combination.
        /// </summary>
        public string ScanMode
        {
            get
            {
                return this.m_settingsInstance.Get("ScanMode");
            }
            set
            {
                this.m_settingsInstance.Set("ScanMode", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// If TRUE Savapi will generate progress messages.
        /// </summary>
        public bool ScanProgress
        {
            get
            {
                return Convert.ToBoolean(this.m_settingsInstance.Get("ScanProgress"));
            }
            set
            {
                this.m_settingsInstance.Set("ScanProgress", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// The timeout value (in milliseconds).
        /// </summary>
        public UInt32 ScanTimeout
        {
            get
            {
                return Convert.ToUInt32(this.m_settingsInstance.Get("ScanTimeout"));
            }
            set
            {
                this.m_settingsInstance.Set("ScanTimeout", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// SelectableDetect defines a string that identifies the detection sets, the
        /// heuristic level settings and the Macro heuristic detection settings you want to enable.
        /// </summary>
        public string SelectableDetect
        {
            get
            {
                return this.m_settingsInstance.Get("SelectableDetect");
            }
            set
            {
                this.m_settingsInstance.Set("SelectableDetect", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// Temporary files directory which can be used during scanning for decrypting etc
        /// </summary>
        public string TempDirectory
        {
            get
            {
                return this.m_settingsInstance.Get("TempDirectory");
            }
            set
            {
                this.m_settingsInstance.Set("TempDirectory", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// The signature expiration date
        /// </summary>
        public DateTime VdfExpirationData
        {
            get
            {
                return DateTime.FromBinary(Convert.ToInt64(this.m_settingsInstance.Get("VdfExpirationData")));
            }
            set
            {
                this.m_settingsInstance.Set("VdfExpirationData", value.ToBinary(), this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// The number of signature which the scanning engine has
        /// </summary>
        public UInt32 VdfNumberOfSignatures
        {
            get
            {
                return Convert.ToUInt32(this.m_settingsInstance.Get("VdfNumberOfSignatures"));
            }
            set
            {
                this.m_settingsInstance.Set("VdfNumberOfSignatures", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// Contains the VDF version
        /// </summary>
        public Version VdfVersion
        {
            get
            {
                string currentData = this.m_settingsInstance.Get("VdfVersion");
                // Blank or missing text falls back to a fixed version instead of throwing.
                // Malformed non-blank text still throws from the Version constructor.
                if (string.IsNullOrWhiteSpace(currentData))
                {
                    return new Version(8, 16, 32, 22);
                }

                return new Version(currentData);
            }
            set
            {
                this.m_settingsInstance.Set("VdfVersion", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// Scan Extensions
        /// </summary>
        public Extensions Extensions
        {
            get
            {
                // Each read builds a new Extensions from the stored text. Changing the returned
                // object does not change the settings until it is assigned back.
                return new Extensions(this.m_settingsInstance.Get("Extensions"));
            }
            set
            {
                // Like ScanAllFiles, QuarantineDirectory, HistoryDirectory and
                // CheckForUpdatesOnServiceStart, this setter passes false rather than
                // m_batchEditSettings. It therefore behaves the same inside and outside
                // BeginUpdate/EndUpdate.
                this.m_settingsInstance.Set("Extensions", value, false);
            }
        }

        /// <summary>
        /// Parameter to know whether we should select all file extensions or a range of
        /// extensions
        /// </summary>
        public bool ScanAllFiles
        {
            get
            {
                return Convert.ToBoolean(this.m_settingsInstance.Get("ScanAllFiles"));
            }
            set
            {
                this.m_settingsInstance.Set("ScanAllFiles", value, false);
            }
        }

        /// <summary>
        /// Quarantine Directory
        /// </summary>
        public string QuarantineDirectory
        {
            get
            {
                return this.m_settingsInstance.Get("QuarantineDirectory");
            }
            set
            {
                this.m_settingsInstance.Set("QuarantineDirectory", value, false);
            }
        }

        /// <summary>
        /// History Directory
        /// </summary>
        public string HistoryDirectory
        {
            get
            {
                return this.m_settingsInstance.Get("HistoryDirectory");
            }
            set
            {
                this.m_settingsInstance.Set("HistoryDirectory", value, false);
            }
        }

        /// <summary>
        /// Check for updates while Savapi Service is starting
        /// </summary>
        public bool CheckForUpdatesOnServiceStart
        {
            get
            {
                return Convert.ToBoolean(this.m_settingsInstance.Get("CheckForUpdatesOnServiceStart"));
            }
            set
            {
                this.m_settingsInstance.Set("CheckForUpdatesOnServiceStart", value, false);
            }
        }

        /// <summary>
        /// Specify whether the anti-virus is integrated with Application Protection
        /// </summary>
        public bool ApEnabled
        {
            get
            {
                return Convert.ToBoolean(this.m_settingsInstance.Get("ApEnabled"));
            }
            set
            {
                this.m_settingsInstance.Set("ApEnabled", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// Specify the full path of the temporary directory
        /// </summary>
        public string TempDir
        {
            get
            {
                return this.m_settingsInstance.Get("TempDir");
            }
            set
            {
                this.m_settingsInstance.Set("TempDir", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// Specify the definection update interval
        /// </summary>
        public int DefinitionsUpdateInterval
        {
            get
            {
                return Convert.ToInt32(this.m_settingsInstance.Get("DefinitionsUpdateInterval"));
            }
            set
            {
                this.m_settingsInstance.Set("DefinitionsUpdateInterval", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// The last update date
        /// </summary>
        public DateTime UpdateDate
        {
            get
            {
                return DateTime.FromBinary(Convert.ToInt64(this.m_settingsInstance.Get("UpdateDate")));
            }
            set
            {
                this.m_settingsInstance.Set("UpdateDate", value.ToBinary(), this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// Flag to scan removable drives when a scan now occurres
        /// </summary>
        public bool ScanRemovableDrives
        {
            get
            {
                return Convert.ToBoolean(this.m_settingsInstance.Get("ScanRemovableDrives"));
            }
            set
            {
                this.m_settingsInstance.Set("ScanRemovableDrives", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// Flat to scan usb or external drive once inserted
        /// </summary>
        public bool ScanUsbOnInsertation
        {
            get
            {
                return Convert.ToBoolean(this.m_settingsInstance.Get("ScanUsbOnInsertation"));
            }
            set
            {
                this.m_settingsInstance.Set("ScanUsbOnInsertation", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// Flag to limit the recursion detection
        /// </summary>
        public bool LimitRecursionDepth
        {
            get
            {
                return Convert.ToBoolean(this.m_settingsInstance.Get("LimitRecursionDepth"));
            }
            set
            {
                this.m_settingsInstance.Set("LimitRecursionDepth", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// Last scan date
        /// </summary>
        public DateTime LastScan
        {
            get
            {
                return DateTime.FromBinary(Convert.ToInt64(this.m_settingsInstance.Get("LastScan")));
            }
            set
            {
                this.m_settingsInstance.Set("LastScan", value.ToBinary(), this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// The last scan type
        /// </summary>
        public ScanTypes ScanType
        {
            get
            {
                // "QuickScan", "FullScan" and "CustomScan" map, case-sensitively, and so do "Quick",
                // "Deep" and "Custom", the names the same values may be stored under. Anything
                // else, including null, reads as QuickScan, which is the LoadDefaults value.
                switch (this.m_settingsInstance.Get("ScanType"))
                {
                    case "QuickScan":
                    case "Quick":
                        return ScanTypes.QuickScan;
                    case "FullScan":
                    case "Deep":
                        return ScanTypes.FullScan;
                    case "CustomScan":
                    case "Custom":
                        return ScanTypes.CustomScan;
                }

                return ScanTypes.QuickScan;
            }
            set
            {
                this.m_settingsInstance.Set("ScanType", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// Days till items remain in quarantine
        /// </summary>
        public int DaysToKeepQuarantinedItems
        {
            get
            {
                return Convert.ToInt32(this.m_settingsInstance.Get("DaysToKeepQuarantinedItems"));
            }
            set
            {
                this.m_settingsInstance.Set("DaysToKeepQuarantinedItems", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// Days till items remain in the history
        /// </summary>
        public int DaysToKeepHistoryItems
        {
            get
            {
                return Convert.ToInt32(this.m_settingsInstance.Get("DaysToKeepHistoryItems"));
            }
            set
            {
                this.m_settingsInstance.Set("DaysToKeepHistoryItems", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// Automatic action on infection
        /// </summary>
        public bool AutomaticAction
        {
            get
            {
                return Convert.ToBoolean(this.m_settingsInstance.Get("AutomaticAction"));
            }
            set
            {
                this.m_settingsInstance.Set("AutomaticAction", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// The clean action on item infected
        /// </summary>
        public SavapiHelper.CleanAction CleanAction
        {
            get
            {
                // The match on the stored text is exact and case-sensitive; "Quarantine" and
                // "Delete" are the other names of QuarantineItem and DeleteItem. Null or any other
                // text reads as DisplayInTaskbar, the same value LoadDefaults writes.
                switch (this.m_settingsInstance.Get("CleanAction"))
                {
                    case "DisplayInTaskbar":
                        return SavapiHelper.CleanAction.DisplayInTaskbar;
                    case "QuarantineItem":
                    case "Quarantine":
                        return SavapiHelper.CleanAction.QuarantineItem;
                    case "AccessDenied":
                        return SavapiHelper.CleanAction.AccessDenied;
                    case "DeleteItem":
                    case "Delete":
                        return SavapiHelper.CleanAction.DeleteItem;
                    case "Unknown":
                        return SavapiHelper.CleanAction.Unknown;
                }
                return SavapiHelper.CleanAction.DisplayInTaskbar;
            }
            set
            {
                this.m_settingsInstance.Set("CleanAction", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// The scanning threads count
        /// </summary>
        public int ScanningThreadsCount
        {
            get
            {
                return Convert.ToInt32(this.m_settingsInstance.Get("ScanningThreadsCount"));
            }
            set
            {
                this.m_settingsInstance.Set("ScanningThreadsCount", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// Smart scan mode enabled
        /// </summary>
        public bool SmartScan
        {
            get
            {
                return Convert.ToBoolean(this.m_settingsInstance.Get("SmartScan"));
            }
            set
            {
                this.m_settingsInstance.Set("SmartScan", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// Last update result
        /// </summary>
        public UpdateResult LastUpdateResult
        {
            get
            {
                // The stored int is cast without a range check, so any integer comes back as an
                // UpdateResult even if no member has that value. 0 is the LoadDefaults value.
                return (UpdateResult)Convert.ToInt32(this.m_settingsInstance.Get("LastUpdateResult"));
            }
            set
            {
                // This is stored as its integer value. The other enum properties pass the enum
                // itself to Set.
                this.m_settingsInstance.Set("LastUpdateResult", (int)value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// Last push update occurred and has the defintions updated successfully
        /// </summary>
        public bool LastPushUpdateFlag
        {
            get
            {
                return Convert.ToBoolean(this.m_settingsInstance.Get("LastPushUpdateFlag"));
            }
            set
            {
                this.m_settingsInstance.Set("LastPushUpdateFlag", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// Run at system startup flag
        /// </summary>
        public bool RunAtSystemStartup
        {
            get
            {
                return Convert.ToBoolean(this.m_settingsInstance.Get("RunAtSystemStartup"));
            }
            set
            {
                this.m_settingsInstance.Set("RunAtSystemStartup", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// Exit on close flag ( if UI is closed then the process will be closed as well )
        /// </summary>
        public bool ExitOnClose
        {
            get
            {
                return Convert.ToBoolean(this.m_settingsInstance.Get("ExitOnClose"));
            }
            set
            {
                this.m_settingsInstance.Set("ExitOnClose", value, this.m_batchEditSettings);
            }
        }

        /// <summary>
        /// Show expiration notification flag
        /// </summary>
        public bool ExpNotification
        {
            get
            {
                return Convert.ToBoolean(this.m_settingsInstance.Get("ExpNotification"));
            }
            set
            {
                this.m_settingsInstance.Set("ExpNotification", value, this.m_batchEditSettings);
            }
        }
    }
}
