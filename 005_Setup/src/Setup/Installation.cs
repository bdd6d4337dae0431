/*
 * Resolves install locations from the key HKEY_LOCAL_MACHINE\SOFTWARE\{company}\{label}, and the
 * version of the assembly holding this code. Each path property reads its registry value once and
 * caches it in a static field. Later registry changes are therefore not seen for the rest of the
 * process. The key path uses LabelSetup, so LabelSetup's static initialization must succeed first.
 * A missing key throws ArgumentException from whichever property asks first.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace Setup
{
    public static class Installation
    {
        /// <summary>
        /// Null means not yet read. A missing registry value is cached as an empty string, which is
        /// non-null and so is never re-read.
        /// </summary>
        static string appdata = null;
        static string programPath = null;
        static string databasePath = null;


        public static string ApplicationVersionStr { get { return string.Format("{0}.{1}.{2}", MajorVersion, MinorVersion, BuildVersion); } }
        public static int MajorVersion { get { return ApplicationVersion.Major; } }
        public static int MinorVersion { get { return ApplicationVersion.Minor; } }
        public static int BuildVersion { get { return ApplicationVersion.Build; } }

        public static System.Version ApplicationVersion
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version;
            }
        }

        /// <summary>
        /// Appends LabelName to the InstallFolder value. If InstallFolder is missing, Path.Combine
        /// with an empty first part yields just the label name, a relative path.
        /// </summary>
        public static string AppData
        {
            get
            {
                if (appdata == null)
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(string.Format("SOFTWARE\\{0}\\{1}", LabelSetup.CompanyName, LabelSetup.LabelName)))
                        if (k != null)
                            appdata = Path.Combine((string)k.GetValue("InstallFolder", string.Empty), LabelSetup.LabelName);
                        else
                            throw new ArgumentException("Couldnt get AppData");
                return appdata;
            }
        }

        public static string ProgramPath
        {
            get
            {
                if (programPath == null)
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(string.Format("SOFTWARE\\{0}\\{1}", LabelSetup.CompanyName, LabelSetup.LabelName)))
                        if (k != null)
                            programPath = (string)k.GetValue("ProgramFolder", string.Empty);
                        else
                            throw new ArgumentException("Could not get ProgramFolder.");
                return programPath;
            }
        }

        public static string DatabasePath
        {
            get
            {
                if (databasePath == null)
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(string.Format("SOFTWARE\\{0}\\{1}", LabelSetup.CompanyName, LabelSetup.LabelName)))
                        if (k != null)
                            databasePath = (string)k.GetValue("DatabaseFolder", string.Empty);
                        else
                            throw new ArgumentException("Could not get DatabaseFolder.");
                return databasePath;
            }
        }

        /// <summary>
        /// Rebuilt from AppData on every call, so it throws the same ArgumentException when the
        /// registry key is absent.
        /// </summary>
        public static string ScanFolderListFile
        {
            get
            {
                return Path.Combine(AppData, @"settings\pcFolderScanSettings.txt");
            }
        }

        public static string ScanFolderListFileSchedulerPrefix
        {
            get
            {
                return Path.Combine(AppData, "settings");
            }
        }
    }
}
