/*
 * Builds a configuration as an ordered list of name/value pairs and writes it to a text file. The
 * constructor seeds the list from Installation's registry-backed paths and from static defaults.
 * AddOption appends more pairs, and CreateConfigFile writes every pair in insertion order.
 * DbLocation reads from the same list. Constructing an instance needs the registry key that
 * Installation reads, or the constructor throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Resources;

namespace Setup
{
    public sealed class ConfigManager
    {
        public static string DatabaseCustomURL = null;
        public static string PrivateMirror = null;
        public static string ExtraDatabase = null;

        /// <summary>
        /// Built from LabelSetup's company and label names, so touching this field needs
        /// LabelSetup's static constructor to have read its settings file. The constructor below
        /// does not use it; it takes DatabaseDirectory from Installation.DatabasePath instead.
        /// </summary>
        public static string DatabaseDirectory = string.Format("{0}\\{1}", LabelSetup.CompanyName, LabelSetup.LabelName);

        /// <summary>
        /// Only a file name; the constructor joins it onto Installation.AppData to form the
        /// UpdateLogFile value.
        /// </summary>
        public static string UpdateLogFile = "freshclam.log";
        public static string LogFileMaxSize = "LogFileMaxSize";
        public static string LogTime = "LogTime";
        public static string LogVerbose = "LogTime";

        public static string LogSyslog = "LogSyslog";
        public static string LogFacility = "LogFacility";
        public static string LogRotate = "LogSyslog";

        public static string AllowSupplementaryGroups = "LogTime";

        public static string DNSDatabaseInfo = "DNSDatabaseInfo";

        public static string DatabaseMirror = "DatabaseMirror";

        public static string MaxAttempts = "MaxAttempts";
        public static string ScriptedUpdates = "LogTime";
        public static string CompressLocalDatabase = "LogSyslog";
        public static string HTTPProxyServer = "HTTPProxyServer";
        public static string HTTPProxyPort = "HTTPProxyPort";
        public static string HTTPProxyUsername = "HTTPProxyUsername";
        public static string HTTPProxyPassword = "HTTPProxyPassword";
        public static string HTTPUserAgent = "HTTPUserAgent";
        public static string LocalIPAddress = "LocalIPAddress";
        public static string NotifyClamd = "NotifyClamd";
        public static string OnUpdateExecute = "OnUpdateExecute";
        public static string OnErrorExecute = "OnUpdateExecute";
        public static string OnOutdatedExecute = "OnUpdateExecute";
        public static string Foreground = "LogTime";
        public static string Debug = "LogTime";
        public static string ConnectTimeout = "ConnectTimeout";
        public static string ReceiveTimeout = "ConnectTimeout";
        public static string TestDatabases = "LogTime";
        public static string SubmitDetectionStats = "NotifyClamd";
        public static string DetectionStatsCountry = "OnUpdateExecute";
        public static string DetectionStatsHostID = "LogFacility";
        public static string SafeBrowsing = "LogSyslog";
        public static string Bytecode = "LogTime";



        /// <summary>
        /// A list rather than a dictionary, so insertion order is the order written to the file and
        /// duplicate names are allowed.
        /// </summary>
        public List<Tuple<string, string>> Options = new List<Tuple<string, string>>();

        /// <summary>
        /// Reading Installation.DatabasePath and Installation.AppData can throw ArgumentException
        /// when the registry key is absent. The last three entries copy the public static fields
        /// above, so reassigning those fields only matters before construction.
        /// </summary>
        public ConfigManager()
        {            
            Options.Add(Tuple.Create("DatabaseDirectory", Setup.Installation.DatabasePath));
            Options.Add(Tuple.Create("UpdateLogFile", Path.Combine( Setup.Installation.AppData, UpdateLogFile)));
            Options.Add(Tuple.Create("LogFileMaxSize", LogFileMaxSize));
            Options.Add(Tuple.Create("LogTime", LogTime));
            Options.Add(Tuple.Create("DatabaseMirror", DatabaseMirror));
        }

        public string DbLocation { get { return GetOption("DatabaseDirectory"); } }

        /// <summary>
        /// Returns the value of the first pair whose name matches exactly, or null when none does.
        /// A later AddOption with an existing name is written to the file but never returned here.
        /// </summary>
        string GetOption( string optionName)
        {
            var option = Options.Find(o => o.Item1 == optionName);

            if (option == null)
                return null;

            return option.Item2;
        }

        /// <summary>
        /// No duplicate check; CreateConfigFile will write both lines.
        /// </summary>
        public void AddOption(string optionName, string optionValue)
        {
            Options.Add(Tuple.Create(optionName, optionValue));
        }


        /// <summary>
        /// Creates or overwrites configPath with one line per option: the name, a space, then the
        /// value in double quotes, e.g. DatabaseDirectory "D:\db". A null value renders as empty
        /// quotes, and the using block closes the file even if a write throws.
        /// </summary>
        public void CreateConfigFile(string configPath)
        {
            using (StreamWriter freshclamWriter = new StreamWriter(configPath))
            {
                foreach (Tuple<string, string> option in Options)
                {
                    freshclamWriter.WriteLine("{0} \"{1}\"", option.Item1, option.Item2);
                }
            }
        }
    }
}
