using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SavapiNET;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The engine wrapper over the engine stand-in (stubs/savapi), in an engine folder of its own.
    /// </summary>
    public class SavapiTests : IDisposable
    {
        /// <summary>
        /// A new folder per test, since xUnit builds one instance per test.
        /// </summary>
        readonly string engine = CreateEngineFolder();

        /// <summary>
        /// An engine folder as an installer leaves it: the engine library and its definitions, taken
        /// from the test output, and Savapi pointed at it; licensed until KeyExpiry.
        /// </summary>
        public static string CreateEngineFolder()
        {
            var folder = TestEnvironment.NewFolder();
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libsavapi.so"), Path.Combine(folder, "savapi.dll"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Updater.DefinitionsFile), Path.Combine(folder, Updater.DefinitionsFile));
            TestEnvironment.WriteKey(folder, TestEnvironment.KeyExpiry);
            // The path is a single setting, so the most recent folder is the one every later
            // Initialize uses.
            Savapi.SavapiSdkBinPath = folder;
            return folder;
        }

        public void Dispose()
        {
            // Without this, the next test's Initialize fails with AlreadyInitialized.
            if (Savapi.IsInitialized)
                Savapi.Uninitialize();
        }

        string WriteFile(string folder, string name, string text)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// The signature is appended so a definitions rewrite still detects the EICAR file.
        /// </summary>
        void SetDefinitions(string lines) => WriteFile(engine, Updater.DefinitionsFile, lines + "\n" + TestEnvironment.EicarSignature);

        static List<FileStatusData> Reports(Scanner scanner)
        {
            var reports = new List<FileStatusData>();
            scanner.OnReportFileStatus += (s, e) => reports.Add(e.FileStatusData);
            return reports;
        }

        [Fact]
        public void InitializeReadsTheVersionsOfTheDefinitions()
        {
            Savapi.Initialize(1);
            Assert.True(Savapi.IsInitialized);
            Assert.Equal(new Version(1, 0, 0, 0), Savapi.Version);
            Assert.Contains("VDF version: 8.20.30.0", Savapi.EngineVersion);
            Assert.Equal(new Version(8, 20, 30, 0), Savapi.VdfVersion);
            Savapi.Uninitialize();
            Assert.False(Savapi.IsInitialized);
        }

        [Fact]
        public void ScanFileReportsTheSignatureFound()
        {
            Savapi.Initialize(1);
            var folder = TestEnvironment.NewFolder();
            using (var scanner = Savapi.CreateScanner())
            {
                var reports = Reports(scanner);
                Assert.Equal(Status.Success, scanner.ScanFile(WriteFile(folder, "eicar.com", TestEnvironment.Eicar)));
                Assert.Equal(Status.Success, scanner.ScanFile(WriteFile(folder, "clean.txt", "hello")));
                // A missing file returns FileNotFound and raises no report, so only two reports
                // exist.
                Assert.Equal(Status.FileNotFound, scanner.ScanFile(Path.Combine(folder, "missing")));
                Assert.Equal(ScanStatus.Infected, reports[0].ScanAnswer);
                Assert.Equal("Eicar-Test-Signature", reports[0].MalwareInfo.Name);
                Assert.Equal(ScanStatus.Clean, reports[1].ScanAnswer);
                Assert.Equal(2, reports.Count);
            }
        }

        [Fact]
        public void ScanDirectoryReportsEachFileOnceFilteredAndAbortable()
        {
            Savapi.Initialize(1);
            var folder = TestEnvironment.NewFolder();
            WriteFile(folder, "a.txt", "a");
            WriteFile(Directory.CreateDirectory(Path.Combine(folder, "sub")).FullName, "b.txt", TestEnvironment.Eicar);
            WriteFile(folder, "c.doc", "c");
            using (var scanner = Savapi.CreateScanner())
            {
                var reports = Reports(scanner);
                scanner.ScanDirectory(folder);
                // Three reports are expected, including the file in "sub", so the walk is
                // recursive and reports each file once.
                Assert.Equal(3, reports.Count);
                Assert.Equal(3, new HashSet<string>(reports.ConvertAll(r => r.FileDetails.Name)).Count);
                Assert.Single(reports, r => r.ScanAnswer == ScanStatus.Infected);

                reports.Clear();
                scanner.ScanDirectory(folder, "*.txt");
                // "*.txt" matches a.txt and sub/b.txt, which shows the filter applies in
                // subfolders too.
                Assert.Equal(2, reports.Count);

                reports.Clear();
                // Aborting from the first report leaves exactly one report.
                scanner.OnReportFileStatus += (s, e) => scanner.AbortScan();
                scanner.ScanDirectory(folder);
                Assert.Single(reports);
            }
        }

        [Fact]
        public void OptionsReadBackWhatIsSet()
        {
            Savapi.Initialize(1);
            using (var scanner = Savapi.CreateScanner())
            {
                scanner.Options.ArchiveMaxCount = 42;
                scanner.Options.ScanArchive = true;
                scanner.Options.HeuristicLevel = HeuristicDetectionLevels.High;
                scanner.Options.ScanMode = "ALL";
                // ArchiveMaxCount is unsigned, hence 42u.
                Assert.Equal(42u, scanner.Options.ArchiveMaxCount);
                Assert.True(scanner.Options.ScanArchive);
                // Setting High reads back as LevelHigh.
                Assert.Equal(HeuristicDetectionLevels.LevelHigh, scanner.Options.HeuristicLevel);
                Assert.Equal("ALL", scanner.Options.ScanMode);
                Assert.Equal(new Version(8, 20, 30, 0), scanner.Options.VdfVersion);
            }
        }

        [Fact]
        public void OnAccessScannersScanFilesWrittenInWatchedFolders()
        {
            var watched = TestEnvironment.NewFolder();
            // This variable names the watched folder and is set before the on-access Initialize.
            Environment.SetEnvironmentVariable("SAVAPI_STUB_WATCH", watched);
            Savapi.Initialize(1, onAccessScan: OnAccessScan.Enabled);
            var scanners = new List<Scanner>();
            var denied = new ManualResetEventSlim();
            EventHandler<OnAccessInstanceEventArgs> init = (s, e) =>
            {
                scanners.Add(e.scanner);
                // The result handler denies access only when this scanner's last report flagged
                // malware.
                e.scanner.OnReportFileStatus += (o, a) => e.scanner.userData.malwareFound = a.FileStatusData.ScanAnswer == ScanStatus.Infected;
                e.scanner.OnAccessFileResult += (o, a) =>
                {
                    if (e.scanner.userData.malwareFound)
                    {
                        a.OnAccessScanAction = OnAccessScanAction.DenyAccess;
                        denied.Set();
                    }
                };
            };
            Savapi.OnAccessScannerInitCallback += init;
            try
            {
                Savapi.OnAccessCreateScanners();
                Assert.NotEmpty(scanners);
                Savapi.OnAccessStartScan();
                Assert.True(Savapi.IsOaAccessEnabled);
                WriteFile(watched, "clean.txt", "hello");
                WriteFile(watched, "eicar.com", TestEnvironment.Eicar);
                Assert.True(denied.Wait(5000));
                Savapi.OnAccessStopScan();
                Assert.False(Savapi.IsOaAccessEnabled);
            }
            finally
            {
                Savapi.OnAccessScannerInitCallback -= init;
            }
        }

        [Fact]
        public void UninitializeAfterAnInitializeThatFoundTheEngineUpReleasesTheOnAccessScanners()
        {
            var created = new List<Scanner>();
            var released = new List<Scanner>();
            EventHandler<OnAccessInstanceEventArgs> init = (s, e) => created.Add(e.scanner), uninit = (s, e) => released.Add(e.scanner);
            Savapi.OnAccessScannerInitCallback += init;
            Savapi.OnAccessScannerUninitCallback += uninit;
            try
            {
                Savapi.Initialize(1, onAccessScan: OnAccessScan.Enabled);
                Savapi.OnAccessCreateScanners();
                // A second Initialize while the engine is up throws AlreadyInitialized and leaves
                // the engine running.
                Assert.Equal(Status.AlreadyInitialized, Assert.Throws<SavapiException>(() => Savapi.Initialize(1, onAccessScan: OnAccessScan.Enabled)).Code);
                Savapi.Uninitialize();
                created.Clear();
                Savapi.Initialize(1, onAccessScan: OnAccessScan.Enabled);
                Savapi.OnAccessCreateScanners();
                Savapi.Uninitialize();
                Assert.NotEmpty(released);
                // released is never cleared. The equality therefore needs the scanners released
                // across both Uninitialize calls to be exactly those created in the second round.
                Assert.Equal(created, released);
            }
            finally
            {
                Savapi.OnAccessScannerInitCallback -= init;
                Savapi.OnAccessScannerUninitCallback -= uninit;
            }
        }

        [Fact]
        public void UninitializeEndsOnAccessAndCloud()
        {
            Savapi.Initialize(1, ProtectionCloud.Enabled, OnAccessScan.Enabled);
            Savapi.Uninitialize();
            Savapi.Initialize(1);
            // A plain Initialize after Uninitialize must not bring back on-access or cloud.
            Assert.False(Savapi.IsOnAccessInitialized);
            Assert.False(Savapi.IsApcInitialized);
        }

        [Fact]
        public void ReloadsRaiseEngineReloadedReadChangedDefinitionsAndSignalDoneAlsoWhenTheyFail()
        {
            Savapi.Initialize(1);
            var events = new List<ReloadEvent>();
            EventHandler<ReloadEngineEventArgs> reloaded = (s, e) => events.Add(e.ReloadEvent);
            Savapi.EngineReloaded += reloaded;
            var reload = new[] { ReloadEvent.ReloadStarted, ReloadEvent.SignalReloadDone };
            try
            {
                SetDefinitions("version 8.20.31.0");
                Savapi.RestartEngine();
                Assert.Equal(new Version(8, 20, 31, 0), Savapi.VdfVersion);
                SetDefinitions("version 8.20.32.0");
                Savapi.ReloadEngine();
                Assert.Equal(new Version(8, 20, 32, 0), Savapi.VdfVersion);
                // RestartEngine and ReloadEngine each raise ReloadStarted then SignalReloadDone.
                Assert.Equal(reload.Concat(reload), events);

                events.Clear();
                File.Delete(Path.Combine(engine, Updater.DefinitionsFile));
                Savapi.ReloadEngine();
                Directory.Delete(engine, true);
                // A reload with the definitions deleted, and one with the folder gone, still
                // signal both events, even though the second throws.
                Assert.Throws<DirectoryNotFoundException>(() => Savapi.ReloadEngine());
                Assert.Equal(reload.Concat(reload), events);
            }
            finally
            {
                Savapi.EngineReloaded -= reloaded;
            }
        }

        [Fact]
        public void TheLicenceIsTheKeyFilesDateAndIsInForce()
        {
            Savapi.Initialize(1);
            Assert.Equal(TestEnvironment.KeyExpiry, Savapi.GetKeyExpiration());
            Savapi.Uninitialize();

            // A past date and a key with no date both make Initialize fail with Expired, leaving
            // the engine down.
            foreach (var expire in new[] { "20200101", null })
            {
                TestEnvironment.WriteKey(engine, expire);
                Assert.Equal(Status.Expired, Assert.Throws<SavapiException>(() => Savapi.Initialize(1)).Code);
                Assert.False(Savapi.IsInitialized);
            }
        }

        [Fact]
        public void CheckResultThrowsForFailuresButNotForBusy()
        {
            Savapi.CheckResult(Status.Success);
            // Busy does not throw. Only failure codes do.
            Savapi.CheckResult(Status.Busy);
            Assert.Equal(Status.FileNotFound, Assert.Throws<SavapiException>(() => Savapi.CheckResult(Status.FileNotFound)).Code);
        }
    }
}
