using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Setup;
using Util;
using Util.CryptoTools;
using Xunit;

namespace Security.Tests
{
    public class SetupTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the key is rewritten before every test;
        /// other tests delete it or change Custom1.
        /// </summary>
        public SetupTests() => TestEnvironment.Install();

        [Fact]
        public void BrandSettingsComeFromTheBrandFile()
        {
            Assert.Equal("Security", LabelSetup.LabelName);
            Assert.Equal("SecurityDevelopers", LabelSetup.CompanyNameNoSpace);
            Assert.StartsWith("http://localhost:", LabelSetup.BackofficeLink);
            Assert.StartsWith("http://localhost:", LabelSetup.LicenseLink);
        }

        [Fact]
        public void UpdateServerSuffixFollowsCustom1()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(TestEnvironment.KeyPath))
            {
                key.DeleteValue("Custom1", false);
                // With Custom1 absent or "1", the suffix is the pattern that matches numbered
                // definition files.
                Assert.Equal(@"^security-(\d+)\.cvd$", LabelSetup.UpdateServerSuffix());
                key.SetValue("Custom1", "1");
                Assert.Equal(@"^security-(\d+)\.cvd$", LabelSetup.UpdateServerSuffix());
                // A Custom1 of "4" gives the fixed name "security-5.cvd".
                key.SetValue("Custom1", "4");
                Assert.Equal("security-5.cvd", LabelSetup.UpdateServerSuffix());
                // Removed again so later tests see the default suffix.
                key.DeleteValue("Custom1");
            }
        }

        [Fact]
        public void InstallPathsComeFromTheRegistry()
        {
            Assert.Equal(Path.Combine(TestEnvironment.Root, "Security"), Installation.AppData);
            Assert.Equal(Path.Combine(TestEnvironment.Root, "db"), Installation.DatabasePath);
            Assert.Equal(AppDomain.CurrentDomain.BaseDirectory, Installation.ProgramPath);
            Assert.Equal(Path.Combine(Installation.AppData, @"settings\pcFolderScanSettings.txt"), Installation.ScanFolderListFile);
        }

        [Fact]
        public void AbsentInstallKeyThrows()
        {
            // Installation keeps AppData in this private static field. Without clearing it, the
            // cached path would come back and the registry would not be read.
            var cache = typeof(Installation).GetField("appdata", BindingFlags.NonPublic | BindingFlags.Static);
            Registry.LocalMachine.DeleteSubKeyTree(TestEnvironment.KeyPath);
            cache.SetValue(null, null);
            try
            {
                Assert.Throws<ArgumentException>(() => Installation.AppData);
            }
            finally
            {
                // This restores the key. The cache stays null, so the next access reads the
                // registry again.
                TestEnvironment.Install();
            }
        }

        [Fact]
        public void UpdaterOptionFileIsWrittenAndReadBack()
        {
            var config = new ConfigManager();
            config.AddOption("MaxAttempts", "3");
            // The later value for the same option wins, so the file ends with "4".
            config.AddOption("MaxAttempts", "4");
            var path = Path.Combine(TestEnvironment.NewFolder(), "freshclam.conf");
            config.CreateConfigFile(path);

            var lines = File.ReadAllLines(path);
            Assert.Equal($"DatabaseDirectory \"{Installation.DatabasePath}\"", lines[0]);
            Assert.Equal("MaxAttempts \"4\"", lines[lines.Length - 1]);
            Assert.Equal(Installation.DatabasePath, config.DbLocation);
        }

        [Fact]
        public void SetupLogRotatesPastOneMegabyteToTheNextNumber()
        {
            var folder = TestEnvironment.NewFolder();
            var log = Path.Combine(folder, "setup.log");
            for (int round = 1; round <= 2; round++)
            {
                // 1048577 bytes is one byte over 1 MiB (1048576), which makes Open rotate. Round 1
                // moves the log to setup1.log, and round 2 moves it to setup2.log because
                // setup1.log is taken.
                File.WriteAllText(log, new string('x', 1048577));
                Assert.True(LoggerSetup.Open(log));
                LoggerSetup.Write("after rotation");
                LoggerSetup.Close();
                Assert.True(File.Exists(Path.Combine(folder, $"setup{round}.log")));
            }
            Assert.Contains("after rotation", File.ReadAllText(log));
            Assert.True(new FileInfo(log).Length < 1048576);
        }

        [Fact]
        public void IniValuesAreWrittenAndReadInTextAndInFiles()
        {
            var text = IniFile.LoadFromString("[a]\nx=1\n[b]\ny=2");
            text.WriteValue("x", "3", "a");
            text.WriteValue("z", "4", "b");
            // Section c does not exist yet, so writing creates it.
            text.WriteValue("w", "5", "c");
            Assert.Equal("3", text.ReadValue("a", "x"));
            Assert.Equal("2", text.ReadValue("b", "y"));
            Assert.Equal("4", text.ReadValue("b", "z"));
            Assert.Equal("5", text.ReadValue("c", "w"));
            Assert.Equal("none", text.ReadValue("a", "q", "none"));

            var file = new IniFile(Path.Combine(TestEnvironment.NewFolder(), "settings.ini"));
            file.WriteValue("x", "1", "a");
            file.WriteValue("y", "2", "b");
            // Rewriting a key replaces its value instead of adding a second entry.
            file.WriteValue("x", "3", "a");
            Assert.Equal("3", file.ReadValue("a", "x"));
            Assert.Equal("2", file.ReadValue("b", "y"));
            Assert.Equal("none", file.ReadValue("b", "x", "none"));
        }

        [Fact]
        public void CryptoRoundTrips()
        {
            var cipher = Crypto.EncryptStringAes("plain text");
            Assert.Equal("plain text", Crypto.DecryptStringAes(cipher));
            // A changed first character and a cut length give an empty string rather than an
            // exception.
            Assert.Equal(string.Empty, Crypto.DecryptStringAes("A" + cipher.Substring(1, 20)));

            var xor = new Crypto(1234);
            // Applying Xor twice with the same key gives back the input.
            Assert.Equal("plain text", xor.Xor(xor.Xor("plain text")));
        }
    }
}
