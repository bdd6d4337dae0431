using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using AvSrvEngine;
using AvSrvEngine.Util;
using Helper;
using Helper.Proxy;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using SavapiNET;
using Setup;
using Xunit;
using FileStatusData = AvSrvEngine.FileStatusData;
using SavapiOptions = Helper.SavapiOptions;

namespace Security.Tests
{
    /// <summary>
    /// The service started as its program starts it, in this process, and the client connected to
    /// it through Global.CreateProxy.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// Only Start assigns this, and it is closed in Dispose after the proxy is disposed.
        /// </summary>
        public readonly AvServiceEng Service;
        /// <summary>
        /// The result of Global.CreateProxy; CreateProxyConnectsAndLoadsTheOptions asserts it.
        /// </summary>
        public readonly bool Connected;
        /// <summary>
        /// Set by the callback CreateProxy is given, so it holds the options text the service sent
        /// at connect time.
        /// </summary>
        public string Options;

        // The install comes first, outside the methods that name the service's and the client's
        // types: Mono runs their static initialisers when it compiles such a method.
        public ServiceFixture()
        {
            // xUnit builds the fixture before any test's constructor, so the first install happens
            // here, ahead of Start and Connect.
            TestEnvironment.Install();
            Service = Start();
            Connected = Connect();
        }

        /// <summary>
        /// The lambda keeps the options text for a later comparison against Global.SettingsString.
        /// </summary>
        bool Connect() => Global.CreateProxy(options => Options = options, null);

        /// <summary>
        /// Order matters: the port and engine folder are set before the service exists, the statics
        /// are reset before it is built, and the engine is initialised before the host and client
        /// connection come up.
        /// </summary>
        public static AvServiceEng Start()
        {
            // A free port per start, so a host left from an earlier service in the process cannot
            // collide with this one.
            AvServiceEng.HostPort = TestEnvironment.FreePort();
            SavapiTests.CreateEngineFolder();
            Restartable();
            var service = new AvServiceEng();
            service.InitializeEngine(false);
            service.ConnectHost();
            service.Connect(null);
            return service;
        }

        /// <summary>
        /// The service runs once per process: Close drops its static timer and the engine, while
        /// the engine-initialised flag stays. A later service in this process gets them anew, as
        /// a new process would.
        /// </summary>
        public static void Restartable()
        {
            // Brings the helper's flag back in line with the engine's real state, which outlives
            // Close.
            SavapiHelper.IsSavapiInitialized = Savapi.IsInitialized;
            // The field is looked up by name. Renaming the private static field makes GetField
            // return null, and the next line then throws.
            var timer = typeof(AvServiceEng).GetField("pendingOperationsTimer", BindingFlags.NonPublic | BindingFlags.Static);
            // The timer is only replaced when Close left it null. A timer that is still set is
            // kept.
            if (timer.GetValue(null) == null)
                timer.SetValue(null, new System.Timers.Timer());
        }

        public void Dispose()
        {
            // The client is dropped while the host is still open. Restartable then readies the
            // statics for the next service in this process.
            Global.Proxy.Dispose();
            Service.Close();
            Restartable();
        }
    }

    public class HelperTests : IClassFixture<ServiceFixture>
    {
        readonly ServiceFixture fixture;

        public HelperTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
            // xUnit makes a new test class instance per test, so each test reinstalls while the
            // fixture's service stays up.
            TestEnvironment.Install();
        }



        static string NewEicar()
        {
            var file = Path.Combine(TestEnvironment.NewFolder(), "eicar.com");
            File.WriteAllText(file, TestEnvironment.Eicar);
            return file;
        }

        /// <summary>
        /// Collects every status report until the service signals ScanFinished. It fails if that
        /// takes longer than 30 seconds.
        /// </summary>
        static List<FileStatusData> Scan(string folder)
        {
            var found = new List<FileStatusData>();
            var finished = new ManualResetEvent(false);
            AvServiceProxy.ReportFileStatusDataDelegate report = found.Add;
            AvServiceProxy.SavapiChangedStateDelegate state = s => { if (s == SavapiHelper.SavapiState.ScanFinished) finished.Set(); };
            // Handlers are attached before Scan is called, so reports sent early in the scan are
            // not missed.
            Global.Proxy.ReportFileStatusData += report;
            Global.Proxy.SavapiChangedState += state;
            Global.Proxy.Scan(new ScanType { Folders = { folder }, ScanToPerform = ScanTypes.CustomScan }, RunTypes.Manual);
            Assert.True(finished.WaitOne(30000));
            // Detached so later tests on the shared proxy do not add into this list.
            Global.Proxy.ReportFileStatusData -= report;
            Global.Proxy.SavapiChangedState -= state;
            return found;
        }

        /// <summary>
        /// Null when no quarantine entry has this original path. More than one entry makes
        /// SingleOrDefault throw.
        /// </summary>
        static QuarantineItem Quarantined(string file) => new Quarantine(Global.Settings.QuarantineDirectory).SingleOrDefault(i => i.OriginalPath == file);

        [Fact]
        public void ScanReportsFindingsThatCleanQuarantinesAndRestoreBringsBack()
        {
            var file = NewEicar();
            var found = Scan(Path.GetDirectoryName(file));
            Assert.Equal(file, Assert.Single(found).FileDetails.Name);

            var cleaned = new ManualResetEvent(false);
            Global.Proxy.CleanCompleted += path => cleaned.Set();
            // Clean acts on issues in FoundIssues that are checked and carry a quarantine action.
            found[0].Checked = true;
            found[0].Action = SavapiHelper.CleanAction.QuarantineItem;
            Global.Proxy.FoundIssues.AddRange(found);
            Global.Proxy.Clean();
            Assert.True(cleaned.WaitOne(15000));
            Assert.False(File.Exists(file));

            Global.Proxy.RestoreFromQuarantine(new[] { Quarantined(file).QuarantinePath });
            // The restore is polled because the file reappears after the call returns.
            Assert.True(TestEnvironment.Eventually(() => File.Exists(file)));
            Assert.Equal(TestEnvironment.Eicar, File.ReadAllText(file));
        }

        [Fact]
        public void CleanFileQuarantinesThenQuarantineAndHistoryEntriesAreDeleted()
        {
            var file = NewEicar();
            var data = Assert.Single(Scan(Path.GetDirectoryName(file)));
            var cleaned = new ManualResetEvent(false);
            Global.Proxy.CleanFileCompleted += d => cleaned.Set();
            data.Action = SavapiHelper.CleanAction.QuarantineItem;
            Global.Proxy.CleanFile(data);
            Assert.True(cleaned.WaitOne(15000));
            var item = Quarantined(file);
            Assert.False(File.Exists(file));

            Global.Proxy.DeleteFromQuarantine(new[] { item.QuarantinePath });
            Assert.True(TestEnvironment.Eventually(() => Quarantined(file) == null));
            // Every history file is listed, including those from other tests. After deletion, none
            // of them may remain on disk.
            var history = new History(Global.Settings.HistoryDirectory).LoadFiles().Select(h => h.FilePath).ToList();
            Assert.NotEmpty(history);
            Global.Proxy.DeleteFromHistory(history);
            Assert.True(TestEnvironment.Eventually(() => history.All(h => !File.Exists(h))));
        }

        [Fact]
        public void StateIsSetAndReadAndAbortScanReportsAborted()
        {
            // SetState and the read are polled, since the new state need not be visible at once.
            Global.Proxy.SetState(SavapiHelper.SavapiState.Busy);
            Assert.True(TestEnvironment.Eventually(() => Global.Proxy.GetAvSavapiState() == SavapiHelper.SavapiState.Busy));
            Global.Proxy.SetState(SavapiHelper.SavapiState.Started);
            Global.Proxy.AbortScan();
            Assert.True(TestEnvironment.Eventually(() => Global.Proxy.AvState == SavapiHelper.SavapiState.ScanAborted));
        }

        [Fact]
        public void UpdateResultReachesTheService()
        {
            Global.Proxy.NotifyServiceUpdateResult(true);
            Assert.True(TestEnvironment.Eventually(() => WscNotifier.UpdateAvailable));
        }

        [Fact]
        public void OptionsSetOnTheClientComeBackFromTheService()
        {
            // The setting is written through Global.Settings, sent by path, and must come back in
            // the options text GetOptions fills in.
            Global.Settings.DaysToKeepHistoryItems = 12;
            Global.Proxy.SetOptions(Global.Settings.Path);
            Global.Proxy.GetOptions();
            Assert.Contains("DaysToKeepHistoryItems = 12", Global.SettingsString);
        }

        [Fact]
        public void EngineReloadsAndNoUpdateIsActive()
        {
            var states = new List<SavapiHelper.SavapiState>();
            Global.Proxy.SavapiChangedState += states.Add;
            Global.Proxy.ReloadEngine();
            // Either state counts as the end of the reload.
            Assert.True(TestEnvironment.Eventually(() => states.Contains(SavapiHelper.SavapiState.ReloadEngineEnded) || states.Contains(SavapiHelper.SavapiState.Started)));
            Global.Proxy.CancelUpdate();
            Assert.False(Global.Proxy.IsUpdateActive);
        }

        [Fact]
        public void ClientReconnectsAfterTheServiceRestartsItsHost()
        {
            // The service runs in this process, so its record names this process.
            Directory.CreateDirectory(ServiceController.Folder);
            // The record holds this process's id and "true", so the restart command is taken as
            // coming from the running service.
            File.WriteAllLines(Path.Combine(ServiceController.Folder, ServiceTool.AvSrvServiceName), new[] { Process.GetCurrentProcess().Id.ToString(), "true" });
            var host = AvServiceEng.Host;
            // Polled until a new host object exists and is open. The old host object alone does
            // not count.
            CommandWatcher.CreateCommand("restart_host");
            Assert.True(TestEnvironment.Eventually(() => AvServiceEng.Host != host && AvServiceEng.Host?.State == CommunicationState.Opened));
            // The first one-way call after the close still goes out; the next fails and reconnects.
            Global.Proxy.SetState(SavapiHelper.SavapiState.Started);
            // Two calls are made because the first one-way call does not detect the closed
            // channel, while the second fails and reconnects. GetOptions then proves the new
            // channel works.
            Global.Proxy.SetState(SavapiHelper.SavapiState.Started);
            Global.SettingsString = null;
            Global.Proxy.GetOptions();
            Assert.NotNull(Global.SettingsString);
        }

        [Fact]
        public void CreateChannelEndsWhenTheServiceNeverReplies()
        {
            var manager = AvServiceEng.CommMgr;
            var proxy = new AvServiceProxy();
            // With no communication manager the service never replies. CreateChannel must still
            // return within 20 seconds rather than hang.
            AvServiceEng.CommMgr = null;
            try
            {
                // This runs on a background thread so a hang fails the Join without keeping the
                // test process alive.
                var channel = new Thread(() => proxy.CreateChannel()) { IsBackground = true };
                channel.Start();
                Assert.True(channel.Join(20000));
            }
            finally
            {
                // Restored in finally, because the shared service needs its manager for every
                // later test.
                AvServiceEng.CommMgr = manager;
                proxy.Dispose();
            }
        }

        [Fact]
        public void CreateProxyConnectsAndLoadsTheOptions()
        {
            Assert.True(fixture.Connected);
            Assert.True(Global.EngineInitialized);
            Assert.True(Global.SettingsLoaded);
            // The text kept by the connect callback must be the same text Global holds.
            Assert.Equal(fixture.Options, Global.SettingsString);
            Assert.Contains("ScanArchive = ", fixture.Options);
        }

        static SavapiOptions NewOptions()
        {
            // Deleting the file first makes the returned options start from defaults, not from an
            // earlier test's file.
            File.Delete(new SavapiOptions().Path);
            return new SavapiOptions();
        }

        [Fact]
        public void QuickAndFullScansListTheirFolders()
        {
            var quick = new ScanType(ScanTypes.QuickScan).Folders;
            var drives = new ScanType(ScanTypes.FullScan).Folders;
            Assert.Contains(SpecialFolders.GetPath(SpecialFolder.Downloads), quick);
            Assert.Contains(SpecialFolders.GetPath(SpecialFolder.Desktop), quick);
            Assert.Contains(Path.GetTempPath(), quick);
            Assert.NotEmpty(drives);
            // Every full-scan drive is expected in the quick list as drive +
            // "/DefaultScanList.txt".
            Assert.All(drives, drive => Assert.Contains(drive + "/DefaultScanList.txt", quick));
        }

        [Fact]
        public void CustomScanReadsItsFolderListFile()
        {
            var folder = TestEnvironment.NewFolder();
            var guid = Guid.NewGuid();
            File.WriteAllLines(Helper.Helper.ScanFolderListFileSchedulerPrefix + guid, new[] { folder, folder + "/*.doc", folder + "/missing" });
            File.WriteAllLines(Helper.Helper.ScanFolderListFile, new[] { folder });
            Assert.Equal(new[] { folder, folder + "/" }, new ScanType(ScanTypes.CustomScan, guid).Folders);
            // Without a guid, the folders come from the plain list file.
            Assert.Equal(new[] { folder }, new ScanType(ScanTypes.CustomScan).Folders);
        }

        [Fact]
        public void OptionsLoadWritesTheServiceTextAndDefaultsToANewFile()
        {
            var options = NewOptions();
            bool? loaded = null;
            options.ReportSettingsLoaded += result => loaded = result;
            // With no file present, the service text is written out. Keys it omits take defaults,
            // for example 30 days and DisplayInTaskbar.
            options.Load("ScanType = FullScan\nApEnabled = False\n");
            var read = new SavapiOptions();
            Assert.True(loaded);
            Assert.Equal(ScanTypes.FullScan, read.ScanType);
            Assert.False(read.ApEnabled);
            Assert.Equal(30, read.DaysToKeepQuarantinedItems);
            Assert.Equal(SavapiHelper.CleanAction.DisplayInTaskbar, read.CleanAction);
        }

        [Fact]
        public void OptionsLoadKeepsAnExistingFileOverTheServiceText()
        {
            var options = new SavapiOptions();
            File.WriteAllText(options.Path, "DaysToKeepHistoryItems = 12\n");
            // An existing file wins for DaysToKeepHistoryItems (12 over 40), yet VdfVersion is
            // still taken from the service text.
            options.Load("DaysToKeepHistoryItems = 40\nVdfVersion = 8.1.2.3\n");
            Assert.Equal(12, options.DaysToKeepHistoryItems);
            Assert.Equal(new Version(8, 1, 2, 3), options.VdfVersion);
        }

        [Fact]
        public void OptionsReadTheirStoredTextOrFallBack()
        {
            var options = NewOptions();
            // "High" maps to LevelHigh, while "Sometimes" falls back to QuickScan. An empty
            // VdfVersion reads as 8.16.32.22.
            options.Load("HeuristicLevel = High\nCleanAction = DeleteItem\nLastUpdateResult = 1\nScanType = Sometimes\nVdfVersion = \n");
            Assert.Equal(HeuristicDetectionLevels.LevelHigh, options.HeuristicLevel);
            Assert.Equal(SavapiHelper.CleanAction.DeleteItem, options.CleanAction);
            Assert.Equal((UpdateResult)1, options.LastUpdateResult);
            Assert.Equal(ScanTypes.QuickScan, options.ScanType);
            Assert.Equal(new Version(8, 16, 32, 22), options.VdfVersion);
            File.Delete(options.Path);
            // "HeuristicHigh" is not accepted and falls back to LevelDefault. An unknown clean
            // action becomes DisplayInTaskbar.
            options.Load("HeuristicLevel = HeuristicHigh\nCleanAction = Sometimes\n");
            Assert.Equal(HeuristicDetectionLevels.LevelDefault, options.HeuristicLevel);
            Assert.Equal(SavapiHelper.CleanAction.DisplayInTaskbar, options.CleanAction);
        }

        [Fact]
        public void OptionsFromAnEmptyFileGetTheDefaultsInThatFile()
        {
            // An empty file is given the defaults, and they are written back into it.
            File.WriteAllText(new SavapiOptions().Path, string.Empty);
            Assert.True(new SavapiOptions().ScanArchive);
            Assert.Contains("ScanArchive = True", File.ReadAllText(new SavapiOptions().Path));
        }

        [Fact]
        public void HeuristicLevelScanTypeAndCleanActionReadBackAsSet()
        {
            var options = NewOptions();
            foreach (var level in new[] { HeuristicDetectionLevels.Off, HeuristicDetectionLevels.Lazy, HeuristicDetectionLevels.High, HeuristicDetectionLevels.Normal })
            {
                options.HeuristicLevel = level;
                // A fresh SavapiOptions reads the file, so each setter must have saved at once.
                Assert.Equal(level, new SavapiOptions().HeuristicLevel);
            }
            options.ScanType = ScanTypes.FullScan;
            options.CleanAction = SavapiHelper.CleanAction.QuarantineItem;
            Assert.Equal(ScanTypes.FullScan, new SavapiOptions().ScanType);
            Assert.Equal(SavapiHelper.CleanAction.QuarantineItem, new SavapiOptions().CleanAction);
        }

        [Fact]
        public void OptionsBatchIsSavedAtEndUpdate()
        {
            var options = NewOptions();
            options.Load(string.Empty);
            options.BeginUpdate();
            options.DaysToKeepHistoryItems = 12;
            // Between BeginUpdate and EndUpdate nothing is written, so the file still holds the
            // default of 30.
            Assert.Equal(30, new SavapiOptions().DaysToKeepHistoryItems);
            options.EndUpdate();
            Assert.Equal(12, new SavapiOptions().DaysToKeepHistoryItems);
        }

        [Fact]
        public void ScanTasksAreSavedReadChangedAndRemoved()
        {
            var guid = Guid.NewGuid();
            // The start is in 2030 so the task is in the future. Its arguments carry the scan type
            // and the guid that are read back.
            var task = new ScanTask { ScheduleID = 7, Arguments = $"-scan 7 FullScan {guid}", Guid = guid, StartDt = new DateTime(2030, 1, 1, 6, 27, 0), Monday = true };
            var folders = Helper.Helper.ScanFolderListFileSchedulerPrefix + guid;
            File.WriteAllText(folders, "/tmp");
            ScheduledTasks.SaveScanTask(task);
            var read = ScheduledTasks.LoadScanTasksAndPerformCleanup().Single(t => t.ScheduleID == 7);
            Assert.Equal(ScanTypes.FullScan, read.ScanType.ScanToPerform);
            Assert.Equal(guid, read.Guid);
            Assert.True(read.Enabled && read.Monday && !read.Sunday);
            // A different schedule at the same time and weekday counts as a clash.
            Assert.True(ScheduledTasks.TimeAlreadyExists(new ScanTask { ScheduleID = 8, StartDt = task.StartDt, Monday = true }));

            // The task starts enabled, so this call disables it. Its folder list file must
            // survive, and is only gone with the task.
            ScheduledTasks.EnableDisableScanTask(task);
            Assert.False(ScheduledTasks.LoadScanTasksAndPerformCleanup().Single(t => t.ScheduleID == 7).Enabled);
            Assert.True(File.Exists(folders));
            ScheduledTasks.RemoveScanTask(task);
            Assert.DoesNotContain(ScheduledTasks.LoadScanTasksAndPerformCleanup(), t => t.ScheduleID == 7);
        }

        [Fact]
        public void PopupAndUpdateTasksAreCreatedAndDeleted()
        {
            var tasks = new TaskService();
            ScheduledTasks.CreatePopupTask(new DateTime(2030, 1, 1, 21, 15, 40), "/popup", true);
            var popup = tasks.GetTask(ScheduledTasks.PopupTaskName).Definition;
            // A start at 21:15:40 gives a trigger at 21:15:00, so seconds are dropped.
            Assert.Equal(new TimeSpan(21, 15, 0), popup.Triggers[0].StartBoundary.TimeOfDay);
            Assert.Equal("/popup", ((ExecAction)popup.Actions[0]).Arguments);
            // A MinValue time with a false flag deletes the popup task.
            ScheduledTasks.CreatePopupTask(DateTime.MinValue, null, false);
            Assert.Null(tasks.GetTask(ScheduledTasks.PopupTaskName));

            Global.Settings.DefinitionsUpdateInterval = 130;
            ScheduledTasks.CreateAutoUpdateSchedule();
            // An interval of 130 gives a 30-minute repetition, and -1 removes the task.
            Assert.Equal(TimeSpan.FromMinutes(30), tasks.GetTask(ScheduledTasks.UpdateDefinitionsTaskName).Definition.Triggers[0].Repetition.Interval);
            Global.Settings.DefinitionsUpdateInterval = -1;
            ScheduledTasks.CreateAutoUpdateSchedule();
            Assert.Null(tasks.GetTask(ScheduledTasks.UpdateDefinitionsTaskName));
        }

        [Fact]
        public void PushPopupTaskIsDroppedOnceRecorded()
        {
            var guid = Guid.NewGuid().ToString();
            var runTime = DateTime.Now.AddDays(2);
            ScheduledTasks.CreatePushPopupTask(runTime, guid, "http://localhost/a b.png", null);
            var push = new TaskService().GetTask(guid).Definition;
            // The URL has a space, so it is quoted. The null last argument leaves a trailing
            // space.
            Assert.Equal($"notif {guid} \"http://localhost/a b.png\" ", ((ExecAction)push.Actions[0]).Arguments);
            // The trigger ends 30 hours after the run time.
            Assert.Equal(runTime.AddHours(30), push.Triggers[0].EndBoundary);

            // Once its guid is recorded in Recorded.txt, creating the push popup again removes the
            // task instead.
            File.WriteAllText(Path.Combine(Installation.AppData, "Recorded.txt"), guid);
            ScheduledTasks.CreatePushPopupTask(runTime, guid, "http://localhost/a b.png", null);
            Assert.Null(new TaskService().GetTask(guid));
        }

        [Fact]
        public void TrialStaysExpiredWithoutARecordedRunOrWithTheClockSetBack()
        {
            // The tree is wiped so there is no recorded first or last run.
            Registry.CurrentUser.DeleteSubKeyTree($@"Software\{LabelSetup.LabelNameNoSpace}", false);
            Global.Proxy.SetApEnable(true);
            Assert.True(TestEnvironment.Eventually(() => Savapi.IsOaAccessEnabled));
            // With no recorded run, the trial is expired, and reading that turns on-access off.
            Assert.True(Global.TrialExpired);
            Assert.True(TestEnvironment.Eventually(() => !Savapi.IsOaAccessEnabled));
            Registry.SetValue(Helper.Helper.UserKey, "FirstRun", DateTime.Now.ToBinary().ToString());
            // A last run a day ahead of now looks like the clock was set back, which also counts
            // as expired.
            Registry.SetValue(Helper.Helper.UserKey, "LastRun", DateTime.Now.AddDays(1).ToBinary().ToString());
            Assert.True(Global.TrialExpired);
            Registry.CurrentUser.DeleteSubKeyTree($@"Software\{LabelSetup.LabelNameNoSpace}", false);
        }
    }

    public class HelperShutdownTests
    {
        public HelperShutdownTests() => TestEnvironment.Install();

        [Fact]
        public void ShutDownFromTrayClosesTheServiceAndItsProgramEndsAndDisposeDisconnects()
        {
            // This is the same preparation as ServiceFixture.Start, but the service is started by
            // Program.Main on its own thread.
            AvServiceEng.HostPort = TestEnvironment.FreePort();
            SavapiTests.CreateEngineFolder();
            ServiceFixture.Restartable();
            var program = new Thread(() => Program.Main(new string[0])) { IsBackground = true };
            program.Start();
            var proxy = new AvServiceProxy();
            try
            {
                Assert.True(TestEnvironment.Eventually(() => AvServiceEng.Host?.State == CommunicationState.Opened));
                Assert.True(proxy.CreateChannel());
                proxy.ShutDownFromTray();
                // After ShutDownFromTray, Main must return within 15 seconds, leaving the engine
                // uninitialised and the port refusing connections.
                Assert.True(program.Join(15000));
                Assert.False(Savapi.IsInitialized);
                Assert.Throws<SocketException>(() => new TcpClient("localhost", AvServiceEng.HostPort));
                proxy.Dispose();
                Assert.False(proxy.IsConnected);
            }
            finally
            {
                // The statics are reset even on failure so later services in this process can
                // start.
                ServiceFixture.Restartable();
            }
        }
    }
}
