using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text.RegularExpressions;
using System.Threading;
using AvSrvEngine;
using AvSrvEngine.Util;
using Helper.Proxy;
using Microsoft.Win32;
using SavapiNET;
using Setup;
using Xunit;
using FileStatusData = AvSrvEngine.FileStatusData;
using State = AvSrvEngine.SavapiHelper.SavapiState;

namespace Security.Tests
{
    /// <summary>
    /// The service started as its program starts it, with a client subscribed through AvServiceProxy
    /// and a second, unsubscribed channel for the calls the proxy does not make.
    /// </summary>
    public class ServiceJobsFixture : IDisposable
    {
        /// <summary>
        /// The fixture is shared by every test in ServiceJobsTests, so tests reuse one running
        /// service, proxy and client.
        /// </summary>
        public readonly AvServiceEng Service;
        public AvServiceProxy Proxy;
        public IAvServiceEng Client;

        public ServiceJobsFixture()
        {
            TestEnvironment.Install();
            Service = ServiceFixture.Start();
            Connect();
        }

        // Apart from the constructor, so the install comes before the client's static initialisers.
        void Connect()
        {
            Proxy = new AvServiceProxy();
            Proxy.CreateChannel();
            Client = new DuplexChannelFactory<IAvServiceEng>(new InstanceContext(new ServiceTests.Callback()), new NetTcpBinding(SecurityMode.None),
                $"net.tcp://localhost:{AvServiceEng.HostPort}/{SavapiHelper.LabelNameNoSpace}").CreateChannel();
            // The Security Center bridge's own log, as once it is loaded (loading it needs WMI and a key this machine lacks).
            WscNotifier.OpenElamLog();
        }

        /// <summary>
        /// Channels are aborted rather than closed, since closing a faulted WCF channel throws and
        /// abort does not; both clients go before the service closes its host.
        /// </summary>
        public void Dispose()
        {
            ((IClientChannel)Client).Abort();
            Proxy.Dispose();
            Service.Close();
            ServiceFixture.Restartable();
        }
    }

    public class ServiceJobsTests : IClassFixture<ServiceJobsFixture>
    {
        readonly AvServiceProxy proxy;
        readonly IAvServiceEng client;
        readonly AvServiceEng service;

        /// <summary>
        /// xUnit builds a new instance for every test while the fixture is built once, so the
        /// install runs again before each test.
        /// </summary>
        public ServiceJobsTests(ServiceJobsFixture fixture)
        {
            TestEnvironment.Install();
            proxy = fixture.Proxy;
            client = fixture.Client;
            service = fixture.Service;
        }


        /// <summary>
        /// from is a character offset, usually Log().Length taken before an action, so only text
        /// logged after it is searched. Substring throws if from is past the end of the file. A
        /// missing log reads as empty.
        /// </summary>
        public static string Log(int from = 0) => File.Exists(SavapiHelper.LogPath) ? File.ReadAllText(SavapiHelper.LogPath).Substring(from) : string.Empty;

        /// <summary>
        /// Points the brand's back-office and update links at port; PointLinksAt(8765) puts them back.
        /// </summary>
        public static void PointLinksAt(int port)
        {
            // Both are static properties of LabelSetup, so the change holds for the whole process
            // until it is put back.
            foreach (var link in new[] { "BackofficeLink", "DatebaseUpdateCheck" })
            {
                var property = typeof(LabelSetup).GetProperty(link);
                property.SetValue(null, Regex.Replace((string)property.GetValue(null), @":\d+/", $":{port}/"));
            }
        }

        /// <summary>
        /// The back-office stand-in serving the definitions of updateDir (by default, its own), on a port
        /// of its own the links point at, so it meets no other back office on the brand file's port.
        /// </summary>
        public static Process Serve(string updateDir = null)
        {
            var port = TestEnvironment.FreePort();
            var script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/backoffice/server.py"));
            var arguments = updateDir == null ? "" : $" --update-dir \"{updateDir}\"";
            // Standard error is redirected because callers read the server's request lines from it
            // after it stops.
            var server = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" {port}{arguments}") { UseShellExecute = false, RedirectStandardError = true });
            PointLinksAt(port);
            // The test fails unless the port accepts a connection, so the first request cannot
            // reach it before it listens.
            Assert.True(TestEnvironment.Eventually(() =>
            {
                try { using (new TcpClient("localhost", port)) return true; }
                catch (SocketException) { return false; }
            }));
            return server;
        }

        /// <summary>
        /// Each call adds one more handler and earlier queues keep receiving, so each step takes a
        /// fresh queue to see only its own states.
        /// </summary>
        ConcurrentQueue<State> States()
        {
            var states = new ConcurrentQueue<State>();
            proxy.SavapiChangedState += states.Enqueue;
            return states;
        }

        [Fact]
        public void SetOptionsLoadsTheFileIntoTheScanner()
        {
            var path = Path.Combine(TestEnvironment.NewFolder(), "client.settings");
            File.WriteAllText(path, "ArchiveMaxCount = 42\nHeuristicLevel = High\nScanMode = ALL\nScanAllFiles = False\nExtensions = COM|True:DOC|False\n");
            proxy.SetOptions(path);
            var options = SavapiHelper.Scanner.Options;
            // options was read once before the wait, so this passes only if the scanner's options
            // object is updated in place. Once one value shows, the rest are asserted directly.
            Assert.True(TestEnvironment.Eventually(() => options.ArchiveMaxCount == 42));
            Assert.Equal(HeuristicDetectionLevels.High, options.HeuristicLevel);
            Assert.Equal("ALL", options.ScanMode);
            // Puts the service's own settings back for the tests that follow.
            proxy.SetOptions(SavapiHelper.SettingsPath);
        }

        [Fact]
        public void ActiveProtectionDeniesAThreatWrittenReportsItAndTellsSecurityCenter()
        {
            var watched = TestEnvironment.NewFolder();
            Environment.SetEnvironmentVariable("SAVAPI_STUB_WATCH", watched);
            var engineLog = new ConcurrentQueue<string>();
            EventHandler<LoggerEventArgs> onLog = (s, e) => engineLog.Enqueue(e.LogMessage);
            Savapi.OnLoggerMessage += onLog;
            // Marks the log first, so state lines from earlier tests cannot satisfy the checks
            // below.
            var mark = Log().Length;
            proxy.SetApEnable(false);
            // Switching off first makes the later state=0 line a fresh one; state=1 goes with
            // protection off and state=0 with it on.
            Assert.True(TestEnvironment.Eventually(() => !Savapi.IsOaAccessEnabled && Log(mark).Contains("AMSWSC_update_status state=1")));
            proxy.SetApEnable(true);
            Assert.True(TestEnvironment.Eventually(() => Savapi.IsOaAccessEnabled && Log(mark).Contains("AMSWSC_update_status state=0")));

            var file = Path.Combine(watched, "eicar.com");
            File.WriteAllText(file, TestEnvironment.Eicar);
            Assert.True(TestEnvironment.Eventually(() => engineLog.Contains("Access denied: " + file)));
            var reports = Path.Combine(AvServiceEng.Settings.TempDir, LabelSetup.LabelNameNoSpace);
            // The report is the one whose file name matches; with ?. a file that deserialises to
            // null counts as no match.
            Func<string> report = () => Directory.Exists(reports) ? Directory.GetFiles(reports).FirstOrDefault(r => FileStatusData.Deserialize(r)?.FileDetails.Name == file) : null;
            Assert.True(TestEnvironment.Eventually(() => report() != null));
            // Deleted so later tests do not find this report.
            File.Delete(report());
            // OnLoggerMessage is static, so the handler would otherwise outlive the test.
            Savapi.OnLoggerMessage -= onLog;
        }

        [Fact]
        public void UpdateInstallsNewerDefinitionsAndReloadsIsNotNeededAgainAndFailsWithTheServerDown()
        {
            var served = TestEnvironment.NewFolder();
            // The definitions only install if this version is newer than the installed one.
            File.WriteAllText(Path.Combine(served, Updater.DefinitionsFile), "version 8.20.99.0\n" + TestEnvironment.EicarSignature);
            var reloaded = new ManualResetEventSlim();
            proxy.EngineReloaded += reloaded.Set;
            var server = Serve(served);
            try
            {
                var states = States();
                client.UpdateDatabase();
                Assert.True(reloaded.Wait(15000));
                Assert.True(TestEnvironment.Eventually(() => states.LastOrDefault() == State.Started));
                // Distinct keeps first appearances in order, so repeated notifications of one
                // state do not break the sequence.
                Assert.Equal(new[] { State.Updating, State.ReloadingEngine, State.Started }, states.Distinct().ToArray());
                Assert.Equal(new Version(8, 20, 99, 0), AvServiceEng.Settings.VdfVersion);

                states = States();
                client.UpdateDatabase();
                Assert.True(TestEnvironment.Eventually(() => states.LastOrDefault() == State.Started));
                // No Distinct here: exactly Updating then Started, with no reload, because the
                // version is already installed.
                Assert.Equal(new[] { State.Updating, State.Started }, states.ToArray());

                server.Kill();
                // Waits for the exit so the port is closed before the third update asks.
                server.WaitForExit();
                states = States();
                client.UpdateDatabase();
                Assert.True(TestEnvironment.Eventually(() => states.Contains(State.UpdateError)));
            }
            finally
            {
                // The server is normally killed already; Kill on an exited process throws.
                if (!server.HasExited)
                    server.Kill();
                // 8765 is the port the links are put back to.
                PointLinksAt(8765);
            }
        }

        [Fact]
        public void AnUpdateFromTheStandInsOwnDefinitionsIsUpToDate()
        {
            var mark = Log().Length;
            var server = Serve();
            try
            {
                var states = States();
                client.UpdateDatabase();
                Assert.True(TestEnvironment.Eventually(() => states.LastOrDefault() == State.Started));
                Assert.Contains("Database is already up to date.", Log(mark));
                states = States();
                service.UpdateDatabaseNonAsync();
                Assert.True(TestEnvironment.Eventually(() => states.LastOrDefault() == State.Started));
            }
            finally
            {
                server.Kill();
                PointLinksAt(8765);
            }
        }

        [Fact]
        public void AnUpdateAskedDuringAScanRunsAfterItAndCanBeCancelled()
        {
            var states = States();
            // The listener takes connections but never answers, so the update stays in progress
            // until cancelled instead of failing at once. Port 0 gets a free port.
            var unanswered = new TcpListener(IPAddress.Loopback, 0);
            unanswered.Start();
            PointLinksAt(((IPEndPoint)unanswered.LocalEndpoint).Port);
            try
            {
                client.SetStateToService(State.ScanStarted);
                Assert.True(TestEnvironment.Eventually(() => proxy.GetAvSavapiState() == State.ScanStarted));
                client.UpdateDatabase();
                // Asked twice during the scan, yet only one Updating is expected below.
                client.UpdateDatabase();
                // The update waits while a scan runs.
                Assert.Equal(State.ScanStarted, proxy.GetAvSavapiState());
                client.SetStateToService(State.ScanFinished);
                Assert.True(TestEnvironment.Eventually(client.IsUpdateProgressActive));
                client.CancelUpdate();
                Assert.True(TestEnvironment.Eventually(() => states.Contains(State.UpdateError)));
                Assert.False(client.IsUpdateProgressActive());
                Assert.Single(states, s => s == State.Updating);
            }
            finally
            {
                unanswered.Stop();
                PointLinksAt(8765);
            }
        }

        [Fact]
        public void WscExpirationSendsTheDaysLeftToSecurityCenter()
        {
            var mark = Log().Length;
            using (var key = Registry.LocalMachine.CreateSubKey($@"Software\{LabelSetup.LabelNameNoSpace}"))
            {
                // Stored in the sortable "s" format; ten days ahead is expected to log days=10.
                key.SetValue("defaultExp", DateTime.Now.AddDays(10).ToString("s"));
                client.NotifyWscExpiration();
                Assert.True(TestEnvironment.Eventually(() => Log(mark).Contains("AMSWSC_notify_expiration days=10")));
                key.DeleteValue("defaultExp");
            }
        }
    }

    /// <summary>
    /// Jobs of a service with no client: its start with the licence expiry, its command watcher; and
    /// the rules its options rest on.
    /// </summary>
    public class ServiceJobsWithoutClientTests
    {
        public ServiceJobsWithoutClientTests()
        {
            TestEnvironment.Install();
        }

        /// <summary>
        /// The service's own cleanup runs even if the start throws.
        /// </summary>
        static void StartAndClose()
        {
            ServiceFixture.Restartable();
            var service = new AvServiceEng();
            try
            {
                service.InitializeEngine(false);
            }
            finally
            {
                service.Close();
                ServiceFixture.Restartable();
            }
        }

        [Fact]
        public void WithoutAKeyANewLicenceIsAskedRefusedAndTheStartEndsInErrorWhileAKeysDateToComeIsLogged()
        {
            var engine = SavapiTests.CreateEngineFolder();
            TestEnvironment.WriteKey(engine, null);
            var mark = ServiceJobsTests.Log().Length;
            var server = ServiceJobsTests.Serve();
            try
            {
                StartAndClose();
            }
            finally
            {
                server.Kill();
                // The process has exited before stderr is read to its end, so every request line
                // is there.
                server.WaitForExit();
                ServiceJobsTests.PointLinksAt(8765);
            }
            Assert.Contains("POST /backoffice", server.StandardError.ReadToEnd());
            Assert.Contains("Current state: Error", ServiceJobsTests.Log(mark));

            TestEnvironment.WriteKey(engine, TestEnvironment.KeyExpiry);
            mark = ServiceJobsTests.Log().Length;
            StartAndClose();
            Assert.Contains("KeyExp: 2099-12-31", ServiceJobsTests.Log(mark));
            Assert.DoesNotContain("Current state: Error", ServiceJobsTests.Log(mark));
        }

        [Fact]
        public void CommandsReopenTheHostReloadTheEngineAndTellSecurityCenter()
        {
            var service = ServiceFixture.Start();
            var written = new ConcurrentQueue<string>();
            // The watcher exists before any command, so files the service writes in reply, such as
            // update_gui, are seen.
            using (var watcher = new FileSystemWatcher(CommandWatcher.CommandFolder) { EnableRaisingEvents = true })
                try
                {
                    watcher.Created += (s, e) => written.Enqueue(e.Name);
                    AvServiceEng.CommMgr.Unsubscribe(); // clients of earlier services in this process are gone
                    WscNotifier.OpenElamLog();
                    // Kept to tell the reopened host from the old one by reference.
                    var host = AvServiceEng.Host;
                    CommandWatcher.CreateCommand("restart_host");
                    Assert.True(TestEnvironment.Eventually(() => AvServiceEng.Host != host && AvServiceEng.Host?.State == CommunicationState.Opened));

                    var mark = ServiceJobsTests.Log().Length;
                    // The expected state follows the current protection: 0 on, 1 off.
                    var state = Savapi.IsOaAccessEnabled ? 0 : 1;
                    CommandWatcher.CreateCommand("reload_engine");
                    // The trailing space makes the state end there, so a longer number cannot
                    // match.
                    Assert.True(TestEnvironment.Eventually(() => written.Contains("update_gui") && ServiceJobsTests.Log(mark).Contains($"AMSWSC_update_status state={state} ")));

                    mark = ServiceJobsTests.Log().Length;
                    CommandWatcher.CreateCommand("wscnotifyrenew");
                    Assert.True(TestEnvironment.Eventually(() => ServiceJobsTests.Log(mark).Contains("AMSWSC_update_status state=1 up_to_date=1")));
                }
                finally
                {
                    service.Close();
                    ServiceFixture.Restartable();
                }
        }


        [Fact]
        public void ScannerOptionsReadTheirStoredTextOrFallBack()
        {
            // Unknown text falls back: "LevelHigh" to Disable, "Full" to Quick, "Disinfect" to
            // Quarantine; "None" reads as Ignore.
            foreach (var (text, level) in new[] { ("Disable", HeuristicDetectionLevels.Disable), ("Lazy", HeuristicDetectionLevels.Lazy),
                ("Normal", HeuristicDetectionLevels.Normal), ("High", HeuristicDetectionLevels.High), ("LevelHigh", HeuristicDetectionLevels.Disable) })
                Assert.Equal(level, new ScannerOptions("HeuristicLevel = " + text).HeuristicLevel);
            foreach (var (text, type) in new[] { ("Quick", ScanTypes.Quick), ("Deep", ScanTypes.Deep), ("Custom", ScanTypes.Custom), ("Full", ScanTypes.Quick) })
                Assert.Equal(type, new ScannerOptions("ScanType = " + text).ScanType);
            foreach (var (text, action) in new[] { ("Quarantine", SavapiHelper.CleanAction.Quarantine), ("Delete", SavapiHelper.CleanAction.Delete),
                ("None", SavapiHelper.CleanAction.Ignore), ("Ignore", SavapiHelper.CleanAction.Ignore), ("Recommended", SavapiHelper.CleanAction.Recommended), ("Disinfect", SavapiHelper.CleanAction.Quarantine) })
                Assert.Equal(action, new ScannerOptions("CleanAction = " + text).CleanAction);

            var updated = new DateTime(2030, 1, 2, 3, 4, 5);
            var tempDir = TestEnvironment.NewFolder();
            // UpdateDate is stored as DateTime.ToBinary; the key TempDirAp fills TempDir.
            var options = new ScannerOptions($"UpdateDate = {updated.ToBinary()}\nLastUpdateResult = 7\nTempDirAp = {tempDir}\nExtensions = .EXE|True");
            Assert.Equal(updated, options.UpdateDate);
            Assert.Equal((UpdateResult)7, options.LastUpdateResult);
            Assert.Equal(tempDir, options.TempDir);
            // Extensions match without regard to case: ".EXE" stored, ".exe" found.
            Assert.True(options.Extensions.Contains(".exe"));
            Assert.False(options.ScanArchive);
            // With no VdfVersion stored, reading it throws ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => options.VdfVersion);
        }

        [Fact]
        public void SettingsSavedAreLoadedBackAndAddKeepsAValue()
        {
            var path = Path.Combine(TestEnvironment.NewFolder(), "x.settings");
            // A missing file throws, and the message is just the exception's type name.
            Assert.Equal("FileNotFoundException", Assert.Throws<FileNotFoundException>(() => new Settings(path).Load()).Message);
            var settings = new Settings(path);
            ScannerOptions.LoadDefaults(settings);
            // LoadDefaults has already set ScanArchive, so Add leaves its default "True".
            settings.Add("ScanArchive", false);
            settings.Set("DaysToKeepHistoryItems", 12);
            // Reading the file back matches, so Add and Set are already saved without a separate
            // save call.
            var read = new Settings(path);
            read.Load();
            Assert.Equal(settings.Table, read.Table);
            Assert.Equal("True", read.Get("ScanArchive"));
            // A trailing blank line leaves the loaded table unchanged.
            File.AppendAllText(path, "\n");
            read.Load();
            Assert.Equal(settings.Table, read.Table);
        }

        [Fact]
        public void AllowedExtensionsAreTheCheckedOnesWithoutWildcards()
        {
            // "." alone and unchecked entries are dropped, * and ? are stripped, and each kept
            // name gets one leading dot, joined by ';'.
            Assert.Equal(".EXE;.JS;.MD", new Extensions(".|True:EXE|True:DOC|False:.JS*|True:MD?|True").ToAllowedExtensionsString());
        }
    }
}
