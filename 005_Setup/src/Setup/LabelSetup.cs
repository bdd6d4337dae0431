/*
 * Loads branding and link settings once per process from SetupScripts\BIN_FILE beside the
 * executable. The text goes through Crypto.DecryptStringAes and is parsed as the INI section
 * "setup". The static constructor fills the properties and derives two lowercase .cvd name strings
 * from the label name. UpdateServerSuffix later chooses between those strings using the registry
 * Custom1 value. Other classes build registry keys and paths from LabelName and CompanyName, so a
 * failure here surfaces wherever those are first read.
 */
using System;
using System.Text;
using System.IO;
using System.Resources;
using Util.CryptoTools;
using Util;
using Microsoft.Win32;

namespace Setup
{
    public static class LabelSetup
    {
        static string labelId;
        static string labelName;
        static string company;
        static string backofficeLink;
        static string bugReportLink;
        static string licenseLink;
        static string datebaseUpdateCheck;
        static string domainInfo;
        static string custom1;

        public static Guid Guid64 = new Guid("6B1A8139-1A72-4FBA-9223-9D86720E25A0");
        public static Guid Guid32 = new Guid("563817AC-264D-4C6E-9AD3-8C4684BFE304");
        
        /// <summary>
        /// If the file is missing or cannot be decrypted or parsed, the exception is wrapped in
        /// TypeInitializationException, and every later access to the type fails the same way.
        /// </summary>
        static LabelSetup()
        {
             string content = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SetupScripts\\BIN_FILE"));

            IniFile ini = Util.IniFile.LoadFromString(Crypto.DecryptStringAes(content));

            // string.Empty is passed as the default for every key read here.
            LabelId = ini.ReadValue("setup", "LabelId", string.Empty);
            LabelName = ini.ReadValue("setup", "LabelName", string.Empty);
            CompanyName = ini.ReadValue("setup", "CompanyName", string.Empty);
            BackofficeLink = ini.ReadValue("setup", "BackofficeLink", string.Empty);
            BugReportLink = ini.ReadValue("setup", "BugReportLink", string.Empty);
            LicenseLink = ini.ReadValue("setup", "LicenseLink", string.Empty);
            DatebaseUpdateCheck = ini.ReadValue("setup", "DatebaseUpdateCheck", string.Empty);
            DomainInfo = ini.ReadValue("setup", "DomainInfo", string.Empty);
            Custom1 = ini.ReadValue("setup", "Custom1", string.Empty);


            // Whitespace is removed and the result lowercased, e.g. "My Label" gives "mylabel", so
            // s_pattern is ^mylabel-(\d+)\.cvd$ and s_fileFormat is mylabel-{0}.cvd. The doubled
            // braces survive this Format as one placeholder for later use.
            string lname = LabelNameNoSpace.ToLower();

            s_pattern = string.Format(@"^{0}-(\d+)\.cvd$", lname);
            s_fileFormat = string.Format("{0}-{{0}}.cvd", lname);

        }


        public static string LabelId { get { return labelId; } private set { labelId = value; } }
        public static string LabelName { get { return labelName; } private set { labelName = value; } }
        public static string CompanyName { get { return company; } private set { company = value; } }
        public static string BackofficeLink { get { return backofficeLink; } private set { backofficeLink = value; } }
        public static string BugReportLink { get { return bugReportLink; } private set { bugReportLink = value; } }
        public static string LicenseLink { get { return licenseLink; } private set { licenseLink = value; } }
        public static string DatebaseUpdateCheck { get { return datebaseUpdateCheck; } private set { datebaseUpdateCheck = value; } }
        public static string DomainInfo { get { return domainInfo; } private set { domainInfo = value; } }
        /// <summary>
        /// Unlike the others this setter is public, and it changes only the in-memory value, not
        /// the registry Custom1 that GetCustom1Key reads.
        /// </summary>
        public static string Custom1 { get { return custom1; } set { custom1 = value; } }

        public static string LabelNameNoSpace { get { return RemoveWhitespace(LabelName); } }
        public static string CompanyNameNoSpace { get { return RemoveWhitespace(CompanyName); } }

        public static string Eula { get { return "Eula.txt"; } }
        public static string PrivacyPolicy { get { return "PrivacyNotice.pdf"; } }
        public static string UninstallInstructions { get { return "UninstallInstructions.pdf"; } }

        /// <summary>
        /// Drops every char for which char.IsWhiteSpace is true, including tabs and newlines.
        /// </summary>
        private static string RemoveWhitespace(string input)
        {
            StringBuilder temp = new StringBuilder();

            foreach (char item in input)
                if (!char.IsWhiteSpace(item))
                    temp.Append(item);

            return temp.ToString();
        }


        public static string LabelNameOld { get { return "EvvitraGuard"; } }
        public static string LabelNameNoSpaceOld { get { return RemoveWhitespace(LabelNameOld); } }



        /// <summary>
        /// Set only in the static constructor: s_pattern is a regular expression, s_fileFormat a
        /// composite format string with one placeholder.
        /// </summary>
        static readonly string s_pattern;
        static readonly string s_fileFormat;


        /// <summary>
        /// Null when the key or the value is missing. Convert.ToInt32 throws FormatException for a
        /// non-numeric string value.
        /// </summary>
        public static int? GetCustom1Key()
        {
            object v = Registry.GetValue(string.Format(@"HKEY_LOCAL_MACHINE\SOFTWARE\{0}\{1}", CompanyName, LabelName), "Custom1", null);
            if (v != null)
                return Convert.ToInt32(v);
            return null;
        }

        /// <summary>
        /// Returns s_pattern when Custom1 is missing, 0 or 1. Otherwise it returns a concrete file
        /// name, rounding even keys up to the next odd number. With "mylabel": key 4 gives
        /// mylabel-5.cvd, key 7 gives mylabel-7.cvd, and key -2 gives mylabel--1.cvd, since -2 % 2
        /// is 0. Callers get either a regex or a literal name.
        /// </summary>
        public static string UpdateServerSuffix()
        {
            int key = LabelSetup.GetCustom1Key() ?? 0;
            if (key < 0 || key > 1)
            {
                int number = key % 2 == 0 ? key + 1 : key;
                return string.Format(s_fileFormat, number);
            }
            return s_pattern;
        }
    }
}
