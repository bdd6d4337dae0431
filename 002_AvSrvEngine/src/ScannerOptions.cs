/*
 * Presents a persisted key/value Settings table as typed scanner and service options. Each
 * constructor fills the table from the settings file, from a serialized table or from built-in
 * defaults, and most paths then save it. Each property reads the stored text and converts it with
 * Convert, DateTime.FromBinary, Version or a switch on names, and writes back through
 * Settings.Set. The static LoadDefaults supplies the service-level keys. The instance LoadDefaults
 * supplies the engine keys, copied either from a SavapiOptions object or from fixed fallbacks.
 */
using System;
using AvSrvEngine.Forms;
using SavapiNET;

namespace AvSrvEngine
{
    public class ScannerOptions
    {
        /// <summary>
        /// Backing table for every property below; the Settings property also hands it to callers.
        /// </summary>
        private Settings _settings;


        /// <summary>
        /// Adds the service-level keys with their starting values. Reading
        /// SavapiHelper.QuarantineFolder and HistoryFolder here creates those folders as a side
        /// effect. Dates are stored through ToBinary, so DateTime.MinValue is stored as 0 and reads
        /// back as MinValue through the DateTime properties.
        /// </summary>
        public static void LoadDefaults(Settings settings)
        {
            settings.Add("LimitRecursionDepth", false);
            settings.Add("ScanArchive", true);
            settings.Add("DefinitionsUpdateInterval", 360);
            settings.Add("UpdateDate", DateTime.MinValue.ToBinary());
            settings.Add("ScanRemovableDrives", true);
            settings.Add("ScanUsbOnInsertation", true);
            settings.Add("LastScan", DateTime.MinValue.ToBinary());
            settings.Add("ScanType", ScanTypes.Quick);
            settings.Add("DaysToKeepQuarantinedItems", 30);
            settings.Add("DaysToKeepHistoryItems", 30);
            settings.Add("AutomaticAction", false);
            settings.Add("CheckForUpdatesOnServiceStart", false);
            settings.Add("CleanAction", SavapiHelper.CleanAction.Quarantine);
            settings.Add("ScanningThreadsCount", 4);
            settings.Add("SmartScan", false);
            settings.Add("LastUpdateResult", 0);
            settings.Add("LastPushUpdateFlag", false);
            settings.Add("RunAtSystemStartup", true);
            settings.Add("ExitOnClose", false);
            settings.Add("ExpNotification", true);
            settings.Add("ScanAllFiles", true);
            settings.Add("Extensions", new Extensions());            
            settings.Add("QuarantineDirectory", SavapiHelper.QuarantineFolder);
            settings.Add("HistoryDirectory", SavapiHelper.HistoryFolder);
            settings.Add("ApEnabled", true);
            // Places the protection temp folder at the root of the system drive. With the system
            // directory on C:, this gives C:\av_temp; under Mono, where it is empty, /av_temp.
            settings.Add("TempDirAp", System.IO.Path.Combine(System.IO.Path.GetPathRoot(System.Environment.SystemDirectory + System.IO.Path.DirectorySeparatorChar), @"av_temp"));
        }

        /// <summary>
        /// Loads the file at SavapiHelper.SettingsPath. On success the loaded table is used as it
        /// is and nothing is saved. The load counts as failed only when an exception's Message is
        /// exactly the text FileNotFoundException. In that case a fresh table gets the static
        /// defaults and is saved. Any other exception leaves failed false and keeps the table as
        /// Load left it.
        /// </summary>
        public ScannerOptions() 
        {
            var failed = false;
            var settings = new Settings(SavapiHelper.SettingsPath);

            try
            {
                settings.Load();
            }
            catch (Exception ex)
            {
                failed = ex.Message.Equals("FileNotFoundException");
            }

            if (!failed)
            {
                _settings = settings;
                return;
            }

            if (_settings != null)
                LoadDefaults(_settings);
            else
            {
                _settings = new Settings();
                LoadDefaults(_settings);
            }

            // A failing save is swallowed, so construction still succeeds with the defaults in
            // memory.
            try
            {
                _settings.Save();
            }
            catch (Exception)
            {
                // ignored
            }
        }


        /// <summary>
        /// Adds the engine keys. With options, the values are copied from that object, and dates go
        /// in as ToBinary numbers to match the DateTime getters. Without options, fixed fallbacks
        /// are used. Some of these are given as text and others as numbers, and the Convert-based
        /// getters read both kinds the same way.
        /// </summary>
        public void LoadDefaults(SavapiOptions options = null)
        {
            if (options != null)
            {
                _settings.Add("ArchiveMaxCount",  options.ArchiveMaxCount);
                _settings.Add("ArchiveMaxRatio",  options.ArchiveMaxRatio);
                _settings.Add("ArchiveMaxRecursion",  options.ArchiveMaxRecursion);
                _settings.Add("ArchiveMaxSize",  options.ArchiveMaxSize);
                _settings.Add("HeuristicLevel",  options.HeuristicLevel);
                _settings.Add("HeuristicMacroDetection",  options.HeuristicMacroDetection);
                _settings.Add("MailboxScan",  options.MailboxScan);
                _settings.Add("MimeScan",  options.MimeScan);
                _settings.Add("PgpScan",  options.PgpScan);
                _settings.Add("Repair",  options.Repair);
                _settings.Add("ReportEncryptedMime",  options.ReportEncryptedMime);
                _settings.Add("SavapiEngineVersion",  options.SavapiEngineVersion);
                _settings.Add("SavapiExpirationData",  options.SavapiExpirationData.ToBinary());
                _settings.Add("SavapiProcessId",  options.SavapiExpirationData.ToBinary());
                _settings.Add("SavapiVersion",  options.SavapiVersion);
                _settings.Add("ScanMode",  options.ScanMode);
                _settings.Add("ScanProgress",  options.ScanProgress);
                _settings.Add("ScanTimeout",  options.ScanTimeout);
                _settings.Add("SelectableDetect",  options.SelectableDetect);
                _settings.Add("TempDirectory",  options.TempDirectory);  
                _settings.Add("VdfExpirationData",  options.VdfExpirationData.ToBinary());
                _settings.Add("VdfNumberOfSignatures", options.VdfNumberOfSignatures);
                _settings.Add("VdfVersion",  options.VdfVersion);
                _settings.Add("Fpc",  options.Fpc);
                _settings.Add("FpcTimeout", options.FpcTimeout);
            }
            else
            {
                _settings.Add("ArchiveMaxCount",  0);
                _settings.Add("ArchiveMaxRatio",  150);
                _settings.Add("ArchiveMaxRecursion",  200);
                _settings.Add("ArchiveMaxSize",  1073741824);
                _settings.Add("HeuristicLevel",  0);
                _settings.Add("HeuristicMacroDetection",  false);
                _settings.Add("MailboxScan",  false);
                _settings.Add("MimeScan",  true);
                _settings.Add("PgpScan",  false);
                _settings.Add("Repair",  false);
                _settings.Add("ReportEncryptedMime",  false);
                _settings.Add("SavapiEngineVersion",  "8.3.60.0");
                _settings.Add("SavapiExpirationData",  "637159394400000000");
                _settings.Add("SavapiProcessId",  "637159394400000000");
                _settings.Add("SavapiVersion",  "4.13.0");
                _settings.Add("ScanMode",  "SMART");
                _settings.Add("ScanProgress",  false);
                _settings.Add("ScanTimeout",  0);
                _settings.Add("SelectableDetect",  "ADWARE,ADSPY,APPL,BDC,DIAL,GAME,HIDDENEXT,JOKE,PCK,PFS,PHISH,PUA,SPR");
                _settings.Add("TempDirectory",  System.IO.Path.GetTempPath());                
                _settings.Add("VdfExpirationData",  637152482400000000);
                _settings.Add("VdfNumberOfSignatures", 5106899);
                _settings.Add("VdfVersion",  "8.16.43.66");
                _settings.Add("Fpc", false);
                _settings.Add("FpcTimeout", 20);
            }
        }


        /// <summary>
        /// Starts from the serialized table when one is given, or from the static defaults when the
        /// text is null or blank. It then runs the instance LoadDefaults, which takes the engine
        /// keys from options or from the fallbacks when options is null, and saves.
        /// </summary>
        public ScannerOptions(SavapiOptions options, string serializedOptions)
        {
            _settings = new Settings();
            if (!string.IsNullOrWhiteSpace(serializedOptions))
            {
              _settings.LoadTable(serializedOptions);  
            }            
            else
                LoadDefaults(_settings);

            LoadDefaults(options);
            _settings.Save();
        }

        /// <summary>
        /// Unlike the constructor above, the text is loaded with no blank check and no defaults are
        /// added before saving.
        /// </summary>
        public ScannerOptions(string serializedOptions)
        {
            _settings = new Settings();
            _settings.LoadTable(serializedOptions);
            _settings.Save();
        }

        /// <summary>
        /// Merges the serialized text into the current table and saves straight away.
        /// </summary>
        public void Update(string serializedOptions)
        {
            _settings.Update(serializedOptions);            
            _settings.Save();
        }

        /// <summary>
        /// Delegates to the table's own text form.
        /// </summary>
        public override string ToString()
        {
            return _settings.ToString();
        }

        public Settings Settings => _settings;

        //BEGIN SAVAPI OPTIONS
        public uint ApcScanTimeout
        {
            // The numeric getters parse the stored text with Convert, so a null text reads as 0,
            // while negative, non-numeric or out-of-range text throws.
            get { return Convert.ToUInt32(_settings.Get("ApcScanTimeout", null)); }
            set { _settings.Set("ApcScanTimeout", value, false); }
        }

        public uint ArchiveMaxCount
        {
            get { return Convert.ToUInt32(_settings.Get("ArchiveMaxCount", null)); }
            set { _settings.Set("ArchiveMaxCount", value, false); }
        }

        public uint ArchiveMaxRatio
        {
            get { return Convert.ToUInt32(_settings.Get("ArchiveMaxRatio", null)); }
            set { _settings.Set("ArchiveMaxRatio", value, false); }
        }

        public uint ArchiveMaxRecursion
        {
            get { return Convert.ToUInt32(_settings.Get("ArchiveMaxRecursion", null)); }
            set { _settings.Set("ArchiveMaxRecursion", value, false); }
        }

        public uint ArchiveMaxSize
        {
            get { return Convert.ToUInt32(_settings.Get("ArchiveMaxSize", null)); }
            set { _settings.Set("ArchiveMaxSize", value, false); }
        }

        public HeuristicDetectionLevels HeuristicLevel
        {
            get
            {
                // Matches the stored text against the four member names. Anything else, such as
                // the 0 that the fallback defaults store, reads as Disable.
                switch (_settings.Get("HeuristicLevel", null))
                {
                    case "Disable":
                        return HeuristicDetectionLevels.Disable;
                    case "Lazy":
                        return HeuristicDetectionLevels.Lazy;
                    case "Normal":
                        return HeuristicDetectionLevels.Normal;
                    case "High":
                        return HeuristicDetectionLevels.High;
                    default:
                        return HeuristicDetectionLevels.Disable;
                }
            }
            set { _settings.Set("HeuristicLevel", value, false); }
        }

        public bool HeuristicMacroDetection
        {
            // The Boolean getters use Convert.ToBoolean, which accepts True or False in any letter
            // case and reads a null text as false; any other text throws.
            get { return Convert.ToBoolean(_settings.Get("HeuristicMacroDetection", null)); }
            set { _settings.Set("HeuristicMacroDetection", value, false); }
        }

        public bool MailboxScan
        {
            get { return Convert.ToBoolean(_settings.Get("MailboxScan", null)); }
            set { _settings.Set("MailboxScan", value, false); }
        }

        public bool MimeScan
        {
            get { return Convert.ToBoolean(_settings.Get("MimeScan", null)); }
            set { _settings.Set("MimeScan", value, false); }
        }

        public bool PgpScan
        {
            get { return Convert.ToBoolean(_settings.Get("PgpScan", null)); }
            set { _settings.Set("PgpScan", value, false); }
        }

        public bool Repair
        {
            get { return Convert.ToBoolean(_settings.Get("Repair", null)); }
            set { _settings.Set("Repair", value, false); }
        }

        public bool ReportEncryptedMime
        {
            get { return Convert.ToBoolean(_settings.Get("ReportEncryptedMime", null)); }
            set { _settings.Set("ReportEncryptedMime", value, false); }
        }

        public Version SavapiEngineVersion
        {
            get
            {
                return new Version(_settings.Get("SavapiEngineVersion", null));
            }
            set { _settings.Set("SavapiEngineVersion", value, false); }
        }

        public DateTime SavapiExpirationData
        {
            // Stored as a ToBinary long so the DateTimeKind survives the round trip; the getter
            // parses that number back with Convert.ToInt64.
            get { return DateTime.FromBinary(Convert.ToInt64(_settings.Get("SavapiExpirationData", null))); }
            set { _settings.Set("SavapiExpirationData", value.ToBinary(), false); }
        }

        public string SavapiProcessId
        {
            get { return _settings.Get("SavapiProcessId", null); }
            set { _settings.Set("SavapiProcessId", value, false); }
        }

        public Version SavapiVersion
        {
            get
            {
                return new Version(_settings.Get("SavapiVersion", null));
            }
            set { _settings.Set("SavapiVersion", value, false); }
        }
        public bool LimitRecursionDepth
        {
            get { return Convert.ToBoolean(_settings.Get("LimitRecursionDepth", null)); }
            // Here the third argument to Set is this property's own value, while every other
            // setter in the class passes false.
            set { _settings.Set("LimitRecursionDepth", value, value); }
        }

        public bool ScanArchive
        {
            get { return Convert.ToBoolean(_settings.Get("ScanArchive", null)); }
            set { _settings.Set("ScanArchive", value, false); }
        }

        public string ScanMode
        {
            // Plain text with SMART as the fallback default; SavapiHelper.ScanArchive sets ALL on
            // its own scanner regardless of this value.
            get { return _settings.Get("ScanMode", null); }
            set { _settings.Set("ScanMode", value, false); }
        }

        public bool ScanProgress
        {
            get { return Convert.ToBoolean(_settings.Get("ScanProgress", null)); }
            set { _settings.Set("ScanProgress", value, false); }
        }

        public uint ScanTimeout
        {
            get { return Convert.ToUInt32(_settings.Get("ScanTimeout", null)); }
            set { _settings.Set("ScanTimeout", value, false); }
        }

        public string SelectableDetect
        {
            // A comma-separated list kept as one string; nothing here splits or checks its
            // entries.
            get { return _settings.Get("SelectableDetect", null); }
            set { _settings.Set("SelectableDetect", value, false); }
        }

        public string TempDirectory
        {
            // This key is separate from TempDir below, which reads the TempDirAp key.
            get { return _settings.Get("TempDirectory", null); }
            set { _settings.Set("TempDirectory", value, false); }
        }

        public DateTime VdfExpirationData
        {
            get { return DateTime.FromBinary(Convert.ToInt64(_settings.Get("VdfExpirationData", null))); }
            set { _settings.Set("VdfExpirationData", value.ToBinary(), false); }
        }

        public uint VdfNumberOfSignatures
        {
            get { return Convert.ToUInt32(_settings.Get("VdfNumberOfSignatures", null)); }
            set { _settings.Set("VdfNumberOfSignatures", value, false); }
        }

        public Version VdfVersion
        {
            get
            {
                return new Version(_settings.Get("VdfVersion", null));
            }
            set { _settings.Set("VdfVersion", value, false); }
        }
        public bool Fpc
        {
            get { return Convert.ToBoolean(_settings.Get("Fpc", null)); }
            set { _settings.Set("Fpc", value, false); }
        }
        public uint FpcTimeout
        {
            get { return Convert.ToUInt32(_settings.Get("FpcTimeout", null)); }
            set { _settings.Set("FpcTimeout", value, false); }
        }
        public Extensions Extensions
        {
            // Builds a new Extensions from the stored text on every read, so changes to the
            // returned object are stored only when it is assigned back.
            get { return new Extensions(_settings.Get("Extensions", null)); }
            set { _settings.Set("Extensions", value, false); }
        }

        public bool ScanAllFiles
        {
            get { return Convert.ToBoolean(_settings.Get("ScanAllFiles", null)); }
            set { _settings.Set("ScanAllFiles", value, false); }
        }

        public string QuarantineDirectory
        {
            // Holds a copy of the path taken when the defaults were added, so it can differ from
            // SavapiHelper.QuarantineFolder, which is recomputed on each read.
            get { return _settings.Get("QuarantineDirectory", null); }
            set { _settings.Set("QuarantineDirectory", value, false); }
        }


        public string HistoryDirectory
        {
            // Holds a copy of the history path taken when the defaults were added, in the same way
            // as QuarantineDirectory.
            get { return _settings.Get("HistoryDirectory", null); }
            set { _settings.Set("HistoryDirectory", value, false); }
        }

        public bool CheckForUpdatesOnServiceStart
        {
            get { return Convert.ToBoolean(_settings.Get("CheckForUpdatesOnServiceStart", null)); }
            set { _settings.Set("CheckForUpdatesOnServiceStart", value, false); }
        }
        public bool ApEnabled
        {
            get { return Convert.ToBoolean(_settings.Get("ApEnabled", null)); }
            set { _settings.Set("ApEnabled", value, false); }
        }

        public int DefinitionsUpdateInterval
        {
            get { return Convert.ToInt32(_settings.Get("DefinitionsUpdateInterval", null)); }
            set { _settings.Set("DefinitionsUpdateInterval", value, false); }
        }
        public DateTime UpdateDate
        {
            // Reads as DateTime.MinValue until it is first set, because the static defaults store
            // MinValue.ToBinary().
            get { return DateTime.FromBinary(Convert.ToInt64(_settings.Get("UpdateDate", null))); }
            set { _settings.Set("UpdateDate", value.ToBinary(), false); }
        }
        public bool ScanRemovableDrives
        {
            get { return Convert.ToBoolean(_settings.Get("ScanRemovableDrives", null)); }
            set { _settings.Set("ScanRemovableDrives", value, false); }
        }
        public bool ScanUsbOnInsertation
        {
            get { return Convert.ToBoolean(_settings.Get("ScanUsbOnInsertation", null)); }
            set { _settings.Set("ScanUsbOnInsertation", value, false); }
        }
        public DateTime LastScan
        {
            // Like UpdateDate, this starts at DateTime.MinValue through the static defaults.
            get { return DateTime.FromBinary(Convert.ToInt64(_settings.Get("LastScan", null))); }
            set { _settings.Set("LastScan", value.ToBinary(), false); }
        }
        public ScanTypes ScanType
        {
            get
            {
                // Matches the stored text by member name; unknown text reads as Quick, the same
                // value as the default.
                switch (_settings.Get("ScanType", null))
                {
                    case "Quick":
                        return ScanTypes.Quick;
                    case "Deep":
                        return ScanTypes.Deep;
                    case "Custom":
                        return ScanTypes.Custom;
                    default:
                       return ScanTypes.Quick;
                }
            }
            set { _settings.Set("ScanType", value, false); }
        }
        public int DaysToKeepQuarantinedItems  
        {
            // Signed int with no range check here, so zero or negative day counts are stored and
            // returned as given.
            get { return Convert.ToInt32(_settings.Get("DaysToKeepQuarantinedItems", null)); }
            set { _settings.Set("DaysToKeepQuarantinedItems", value, false); }
        }
        public int DaysToKeepHistoryItems
        {
            get { return Convert.ToInt32(_settings.Get("DaysToKeepHistoryItems", null)); }
            set { _settings.Set("DaysToKeepHistoryItems", value, false); }
        }
        public bool AutomaticAction
        {
            get { return Convert.ToBoolean(_settings.Get("AutomaticAction", null)); }
            set { _settings.Set("AutomaticAction", value, false); }
        }
        public SavapiHelper.CleanAction CleanAction 
        {
            get
            {
                // The stored texts "None" and "Ignore" map to Ignore. Disinfect, Error and any
                // other text fall back to Quarantine.
                switch (_settings.Get("CleanAction", null))
                {
                    case "Quarantine":
                        return SavapiHelper.CleanAction.Quarantine;
                    case "Delete":
                        return SavapiHelper.CleanAction.Delete;
                    case "None":
                    case "Ignore":
                        return SavapiHelper.CleanAction.Ignore;
                    case "Recommended":
                        return SavapiHelper.CleanAction.Recommended;
                    default:
                        return SavapiHelper.CleanAction.Quarantine;
                }
            }
            set { _settings.Set("CleanAction", value, false); }
        }
        public int ScanningThreadsCount 
        {
            // Not range-checked here; 0 or negative thread counts are stored and read back
            // unchanged.
            get { return Convert.ToInt32(_settings.Get("ScanningThreadsCount", null)); }
            set { _settings.Set("ScanningThreadsCount", value, false); }
        }
        public bool SmartScan
        {
            get { return Convert.ToBoolean(_settings.Get("SmartScan", null)); }
            set { _settings.Set("SmartScan", value, false); }
        }
        public UpdateResult LastUpdateResult
        {
            // Stored as the enum's number, and a number with no named member still casts back
            // without error.
            get { return (UpdateResult)Convert.ToInt32(_settings.Get("LastUpdateResult", null)); }
            set { _settings.Set("LastUpdateResult", (int)value, false); }
        }
        public bool LastPushUpdateFlag        
        {
            get { return Convert.ToBoolean(_settings.Get("LastPushUpdateFlag", null)); }
            set { _settings.Set("LastPushUpdateFlag", value, false); }
        }
        public bool RunAtSystemStartup 
        {
            get { return Convert.ToBoolean(_settings.Get("RunAtSystemStartup", null)); }
            set { _settings.Set("RunAtSystemStartup", value, false); }
        }
        public bool ExitOnClose
        {
            get { return Convert.ToBoolean(_settings.Get("ExitOnClose", null)); }
            set { _settings.Set("ExitOnClose", value, false); }
        }
        public bool ExpNotification
        {
            get { return Convert.ToBoolean(_settings.Get("ExpNotification", null)); }
            set { _settings.Set("ExpNotification", value, false); }
        }

        public string TempDir
        {
            // Reads and writes the TempDirAp key, which the static defaults set to av_temp at the
            // system drive root.
            get { return _settings.Get("TempDirAp", null); }
            set { _settings.Set("TempDirAp", value, false); }
        }
    }
}
