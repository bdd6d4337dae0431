/*
 * Holds the process-wide scanning engine state and the paths and helpers built around it.
 * InitializeSavapi must run before CreateNewScanner or ScanArchive create scanners; it guards
 * itself with IsSavapiInitialized and records its progress in CurrentState. ScanArchive scans one
 * archive at a time with a throwaway scanner under LockScanner. Through the ScannedArchive map it
 * shares with OnReportArchiveStatus, it turns the first deleted or disinfected item inside the
 * archive into a FoundInArchive event that carries the archive's own path. The folder properties
 * derive the data folders and the log and settings files from AppDataFolder, and CopyAvgio places
 * a DLL from the driver folder beside the running assembly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using AvServiceEngine;
using AvSrvEngine.Forms;
using AvSrvEngine.Util;
using Microsoft.Win32;
using SavapiNET;
using SaveapiHelper;
using AvSrvEngine.Util.ArchiveUtil;
using Setup;

namespace AvSrvEngine
{
    public static class SavapiHelper
    {
        /// <summary>
        /// Maps each archive scanner to the path given to ScanArchive. The status handler only
        /// receives the scanner as sender, so it looks up the outer archive's name here.
        /// ScanArchive clears the map once ScanFile returns.
        /// </summary>
        private static Dictionary<Scanner, string> ScannedArchive = new Dictionary<Scanner, string>();
        private static Dictionary<string, FileType> ApScannedArchive = new Dictionary<string, FileType>();
        /// <summary>
        /// LockData serialises CreateFileStatusDataSer, and LockScanner serialises ScanArchive so
        /// archive scans never overlap.
        /// </summary>
        private static readonly object LockData = new object();
        private static readonly object LockScanner = new object();


        /// <summary>
        /// Names longer than this are shortened with SquashPath in CreateFileStatusDataSer.
        /// </summary>
        public const int MaxPath = 250;
            
        private static uint productId = 12870;               
        public static bool IsSavapiInitialized;

        public static Scanner Scanner;
        public static Scanner ScannerActiveProtection;

        public static SavapiState CurrentState { get; set; }
        public static event Action<FileStatusData> FoundInArchive;
        public static bool IsScanAborted { get; set; }
        public static string LastOccuredError { get; set; }

        /// <summary>
        /// After a successful call the flag short-circuits later calls. If Savapi.Initialize
        /// throws, the flag stays false and CurrentState stays SavapiInitializing, so a later call
        /// tries again.
        /// </summary>
        public static void InitializeSavapi()
        {
            if (IsSavapiInitialized)
                return;

            CurrentState = SavapiState.SavapiInitializing;

            Savapi.Initialize(productId, ProtectionCloud.Enabled, OnAccessScan.Enabled, EngineReloadHandling.Automatic);

            CurrentState = SavapiState.SavapiInitialized;
            IsSavapiInitialized = true;
        }

        /// <summary>
        /// Disposes the previous shared scanner before replacing it, so Scanner holds a single
        /// engine scanner. A null result is turned into an exception, so callers never carry on
        /// quietly with a null Scanner.
        /// </summary>
        public static void CreateNewScanner()
        {
            Scanner?.Dispose();

            Scanner = Savapi.CreateScanner();

            if (Scanner == null)
                throw new Exception("Failed to create scanner: Engine cannot be initialized.");
        }

        /// <summary>
        /// Values 0 to 4 are fixed, and DisplayInTaskbar, AccessDenied and Unknown continue
        /// implicitly as 5, 6 and 7. QuarantineItem and DeleteItem share the values of Quarantine
        /// and Delete, so they compare equal to them.
        /// </summary>
        public enum CleanAction
        {
            Recommended = -1,
            Quarantine = 0,
            Disinfect = 1,
            Delete = 2,
            Ignore = 3,
            Error = 4,
            DisplayInTaskbar,
            AccessDenied,
            Unknown,
            QuarantineItem = Quarantine,
            DeleteItem = Delete
        }
        /// <summary>
        /// Scanning and UpdateFailed share the values of ScanStarted and UpdateError, so a check
        /// against either name matches the same state.
        /// </summary>
        public enum SavapiState
        {
            Unknown,
            Started,            
            SavapiInitializing,
            SavapiInitialized,
            ScanStarted,
            ScanFinished,
            Error,
            Updating,
            ReloadingEngine,
            ReloadEngineEnded,
            UpdateError,
            ScanAborted,
            Ready,
            Closed,
            Busy,
            PreLoad,
            WasMadeInformAtBoot,
            AltAceInformAtBoot,
            AceInformAtBoot,
            Scanning = ScanStarted,
            UpdateFailed = UpdateError,
        }

        /// <summary>
        /// Creates a dedicated scanner for each call instead of reusing Scanner, and forces archive
        /// scanning and scan mode ALL on top of the service options. The handler is attached and
        /// the scanner is registered in ScannedArchive before ScanFile runs, because reports arrive
        /// during that call.
        /// </summary>
        public static void ScanArchive(string path) 
        {
            lock (LockScanner)
            {
                using (var scanner = Savapi.CreateScanner())
                {
                    AvServiceEng.SetOptions(scanner);
                    scanner.Options.ScanMode = "ALL";                
                    scanner.Options.ScanArchive = true;
                
                    scanner.OnReportFileStatus += OnReportArchiveStatus;

                    ScannedArchive.Add(scanner, path);
                    scanner.ScanFile(path);
                    // Resets the map as soon as the scan returns, because the scanner is disposed
                    // right after and its entry must not remain.
                    ScannedArchive.Clear();                
                }
            }           
        }

        /// <summary>
        /// Clean and Error reports are ignored. The first Deleted or Disinfected report unhooks
        /// this handler and aborts the scan, so one archive yields at most one FoundInArchive
        /// event. Any other status passes without action.
        /// </summary>
        private static void OnReportArchiveStatus(object sender, FileStatusEventArgs e)
        {
            if (e.FileStatusData.ScanAnswer == ScanStatus.Clean || e.FileStatusData.ScanAnswer == ScanStatus.Error)
                return;

            var scanner = (Scanner) sender;
            if (e.FileStatusData.ScanAnswer == ScanStatus.Deleted || e.FileStatusData.ScanAnswer == ScanStatus.Disinfected)
            {
                scanner.OnReportFileStatus -= OnReportArchiveStatus;
                scanner.AbortScan();

                string archivePath;
                if (ScannedArchive.TryGetValue(scanner, out archivePath))
                {
                    // Reports the archive's path instead of the inner item's name, while keeping
                    // the inner item's malware info, type and nesting level.
                    var fileStatusData = new FileStatusData
                    {
                        MalwareInfo = e.FileStatusData.MalwareInfo,
                        ScanAnswer = e.FileStatusData.ScanAnswer,
                        FileDetails = new FileDetails
                        {
                            Name = archivePath,
                            Type = e.FileStatusData.FileDetails.Type,
                            Level = e.FileStatusData.FileDetails.Level
                        }
                    };

                    FoundInArchive?.Invoke(fileStatusData);
                }
            }           
        }

        /// <summary>
        /// Builds a record whose CleanResult is preset to Ignore. A name of 251 characters or more
        /// is squashed to fit MaxPath, while one of exactly 250 characters is kept as it is.
        /// </summary>
        public static FileStatusData CreateFileStatusDataSer(ScanStatus result, string fileName, string virusName, string type, string message)
        {
            lock (LockData)
            {
                if (fileName.Length > MaxPath)
                {
                    fileName = fileName.SquashPath(MaxPath);
                }
                return new FileStatusData
                {
                    FileDetails = new FileDetails
                    {
                        Name = fileName
                    },
                    MalwareInfo = new MalwareInfo
                    {
                        Name = virusName,
                        Type = type,
                        Message = message
                    },
                    ScanAnswer = result,
                    CleanResult = CleanAction.Ignore
                };
            }
           
        }

        public static string DisplayName => LabelSetup.LabelName;

        public static string LabelNameNoSpace => RemoveSpace(DisplayName);

        /// <summary>
        /// Drops every character that char.IsWhiteSpace matches, tabs and line breaks included, and
        /// keeps the order of the rest: "A b\tc" becomes "Abc".
        /// </summary>
        private static string RemoveSpace(string fromWhat)
        {
            var sb = new StringBuilder();
            foreach (var ch in fromWhat)
            {
                if (!char.IsWhiteSpace(ch))
                    sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Gives an empty string, not null, when the installation folder does not exist.
        /// </summary>
        public static string ProgramFolderPath => Directory.Exists(Installation.ProgramPath) ? Installation.ProgramPath : string.Empty;

        /// <summary>
        /// Creates the folder on first read, so the paths derived from it below can rely on it
        /// existing.
        /// </summary>
        public static string AppDataFolder
        {
            get
            {
                if (!Directory.Exists(Installation.AppData))
                {
                    Directory.CreateDirectory(Installation.AppData);
                }
                return Installation.AppData;
            }                    
        }

        /// <summary>
        /// Every read makes sure the Quarantine subfolder exists under AppDataFolder.
        /// </summary>
        public static string QuarantineFolder
        {
            get
            {
                var quarantineDirectory = Path.Combine(AppDataFolder, "Quarantine");
                if (!Directory.Exists(quarantineDirectory))
                {
                    Directory.CreateDirectory(quarantineDirectory);
                }
                return quarantineDirectory;
            }
        }

        /// <summary>
        /// Every read makes sure the History subfolder exists under AppDataFolder.
        /// </summary>
        public static string HistoryFolder
        {
            get
            {
                var historyDirectory = Path.Combine(AppDataFolder, "History");
                if (!Directory.Exists(historyDirectory))
                {
                    Directory.CreateDirectory(historyDirectory);
                }
                return historyDirectory;
            }
        }

        /// <summary>
        /// Unlike the folders above, MotifLib is never created here. A missing folder yields an
        /// empty string instead of a path.
        /// </summary>
        public static string MotifLibFolder
        {
            get {
                var vdfDirectory = Path.Combine(AppDataFolder, "MotifLib");
                return Directory.Exists(vdfDirectory) ? vdfDirectory : string.Empty;
            }
            
        }

        /// <summary>
        /// The file paths below append a literal backslash to AppDataFolder, and reading that
        /// property creates the folder if it is missing.
        /// </summary>
        public static string LogPathCommManager => AppDataFolder + "\\commlog.txt";
        public static string LogPath => AppDataFolder + "\\avservicelog.txt";

        public static string SettingsPath => $"{AppDataFolder}\\{"AvSvc"}.settings";

        public static string LogPath2 => AppDataFolder + "\\avlog.txt";
             
        /// <summary>
        /// Gives an empty string unless the on_access subfolder exists.
        /// </summary>
        public static string DriverFolder
        {
            get
            {
                var driverFolder = Path.Combine(MotifLibFolder, "on_access");
                return Directory.Exists(driverFolder) ? driverFolder : string.Empty;
            }
        }

        /// <summary>
        /// Copies avgio.dll from DriverFolder, picking win64 or win32 by OS bitness and then win8
        /// or win7 by Windows version, into the executing assembly's folder. A missing folder or
        /// source file ends the call without copying. Without checkVersion the copy always
        /// overwrites the target. With checkVersion it copies only when result stays true.
        /// </summary>
        public static void CopyAvgio(bool checkVersion = false)
        {
            var strAvgio = "avgio.dll";
            var driverFolder = DriverFolder;

            if (!Directory.Exists(driverFolder))
                return;
            var buildFolder = Path.Combine(driverFolder, SysInfo.Is64BitOS ? "win64" : "win32");

            if (!Directory.Exists(buildFolder))
                return;

            string targetFolder;

            // Windows 8 and later, Windows 10 included, take the win8 build; older systems take
            // the win7 build.
            if (SysInfo.IsWin10 || SysInfo.IsEightAndAbove)
                targetFolder = Path.Combine(buildFolder, "win8");
            else
                targetFolder = Path.Combine(buildFolder, "win7");
                
            if (!Directory.Exists(targetFolder))
                return;

            string strSourceFolder = targetFolder;

            string strTargetFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            if (!Directory.Exists(strTargetFolder))
                return;

            var absoluteSourcePath = Path.Combine(strSourceFolder, strAvgio);              
            var absoluteTargetPath = Path.Combine(strTargetFolder, strAvgio);

            if (!File.Exists(absoluteSourcePath))
            {
                Logger.Write("CopyAvgio: file is missing", false);
                return;
            }

            // Starts as true, so the copy goes ahead when there is no target file to compare, or
            // when reading or comparing the versions throws and is only logged.
            bool result = true;
            try
            {
                if (File.Exists(absoluteSourcePath) && File.Exists(absoluteTargetPath))
                {
                    var verA = FileVersionInfo.GetVersionInfo(absoluteSourcePath);
                    var verB = FileVersionInfo.GetVersionInfo(absoluteTargetPath);
                    result = CompareVersions(verA.FileVersion, verB.FileVersion);
                }
            }
            catch (Exception ex)
            {
                Logger.Write("CopyAvgio: " + ex.StackTrace, false);
            }

            if (!checkVersion)
            {
                File.Copy(absoluteSourcePath, absoluteTargetPath, true);
                return;
            }
            if(result)
                File.Copy(absoluteSourcePath, absoluteTargetPath, true);
        }

        public static bool CompareVersions(string strA, string strB)
        {
            Logger.Write("File Version downloaded: " + strA + " local: " + strB, false);
            var a = new Version(strA.Replace(",", "."));
            var b = new Version(strB.Replace(",", "."));

            if (a.CompareTo(b) > 0)
            {
                Logger.Write("File Version downloaded is newer than local file version", false);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps the device services whose display name contains any of the three substrings.
        /// String.Contains is case-sensitive and also matches names that only include one of them.
        /// </summary>
        public static HashSet<ServiceController> EnumAllDriverServices()
        {
            var allServices = new HashSet<ServiceController>();
            
            foreach (var service in ServiceController.GetDevices())
            {
                if (service.DisplayName.Contains("avkmg") || service.DisplayName.Contains("avipbb")
                    || service.DisplayName.Contains("avgntfl"))
                    allServices.Add(service);
            }
            return allServices;
        }
    }
}
