using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using AvSrvEngine;
using AvSrvEngine.Util;
using Xunit;

namespace Security.Tests
{
    public class ServiceTests
    {
        public ServiceTests() => TestEnvironment.Install();

        /// <summary>
        /// The client side of the service's callback contract: records what the service sends.
        /// </summary>
        [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
        public class Callback : IServiceCallback
        {
            public readonly BlockingCollection<string> Calls = new BlockingCollection<string>();

            /// <summary>
            /// Waits up to 15 s; "nothing" turns a missing callback into a failed comparison
            /// instead of a hang.
            /// </summary>
            public string Next() => Calls.TryTake(out var call, 15000) ? call : "nothing";

            public void OnAvStateChanged(SavapiHelper.SavapiState state) => Calls.Add("state " + state);
            public void ReturnSettingsLoaded(bool settingsLoaded) => Calls.Add("settings loaded " + settingsLoaded);
            /// <summary>
            /// Only the fact of a reply is recorded, not its text.
            /// </summary>
            public void Reply(string response) => Calls.Add("reply");
            public void OnAvPreScan(PreScanFileData fileStatus) { }
            public void OnAvReportFileStatusData(FileStatusData fileStatus) { }
            public void OnAvApReportFileStatusData(FileStatusData fileStatus) { }
            public void OnAvReportProgress(string file, int percentCompleted) { }
            public void OnAvCleanCompleted(string file) { }
            public void OnAvCleanFileCompleted(FileStatusData data) { }
            public void OnHistoryCompleted() { }
            public void OnWatchdogReset() { }
            public void OnQuarantineUpdated(bool metadataExists) { }
            public void OnQuarantineRestoreProgress(string fileName, int percentUpdated) { }
            public void OnEngineReloaded() { }
            public void OnBlockedSite(string websiteDomain, string websiteIpAdress) { }
            public void OnOptionsLoaded(string result) { }
            public void KeepAliveService(string message) { }
            public void AvStatesPropertyChanged(string propertyName, string propValue) { }
        }

        [Fact]
        public void ServiceStartsAndAClientSubscribes()
        {
            // Set before the service is built, so the host listens on a port no other test holds.
            AvServiceEng.HostPort = TestEnvironment.FreePort();
            SavapiTests.CreateEngineFolder();
            ServiceFixture.Restartable();
            var service = new AvServiceEng();
            service.InitializeEngine(false);
            Assert.True(service.ConnectHost());
            Assert.True(service.Connect(null));
            Assert.Contains("Current state: SavapiInitialized", File.ReadAllText(SavapiHelper.LogPath));

            var callback = new Callback();
            var factory = new DuplexChannelFactory<IAvServiceEng>(new InstanceContext(callback), new NetTcpBinding(SecurityMode.None),
                $"net.tcp://localhost:{AvServiceEng.HostPort}/{SavapiHelper.LabelNameNoSpace}");
            var client = factory.CreateChannel();
            try
            {
                client.Init("test client");
                Assert.True(client.Subscribe(Guid.NewGuid(), "hello"));
                // Subscribing is answered with a Reply callback.
                Assert.Equal("reply", callback.Next());
                // Keep-alive records no callback, so the next one is GetState's answer.
                client.KeepAliveClient("alive");
                client.GetState();
                Assert.Equal("state SavapiInitialized", callback.Next());
                client.SetStateToService(SavapiHelper.SavapiState.Started);
                Assert.Equal("state Started", callback.Next());
                client.GetSettingsLoaded();
                // Settings count as loaded only after GetOptions, which also sends the current
                // state.
                Assert.Equal("settings loaded False", callback.Next());
                client.GetOptions();
                Assert.Equal("state Started", callback.Next());
                client.GetSettingsLoaded();
                Assert.Equal("settings loaded True", callback.Next());
                client.UnSubscribe();
            }
            finally
            {
                factory.Abort();
                service.Close();
                ServiceFixture.Restartable();
            }
        }

        [Fact]
        public void ExcludedItemsMatchTheirFileFolderOrPattern()
        {
            Assert.True(new ExcludedItem { Type = AlwaysAllowedType.File, Path = @"C:\a\b.exe" }.Match(@"c:\A\B.EXE"));
            var folder = new ExcludedItem { Type = AlwaysAllowedType.Folder, Path = @"C:\Data\" };
            Assert.True(folder.Match(@"C:\Data\sub\x.exe"));
            // A folder matches as a path prefix with its trailing backslash, so C:\Database is
            // outside C:\Data\.
            Assert.False(folder.Match(@"C:\Database\x.exe"));
            // Patterns ignore case, and a leading * stands for the drive.
            Assert.True(new ExcludedItem { Type = AlwaysAllowedType.Path, Path = @"*\tmp\*.js" }.Match(@"D:\Tmp\x.js"));
            // A trailing * also matches nothing.
            Assert.True(new ExcludedItem { Type = AlwaysAllowedType.Path, Path = @"C:\a\b.exe*" }.Match(@"C:\a\b.exe"));
        }

        [Fact]
        public void StringHelpersEscapeCompareAndShortenTheWholeText()
        {
            // Backslash and quote are each doubled: a\'b becomes a\\''b.
            Assert.Equal(@"a\\''b", @"a\'b".EscapeMySql());
            // Every & is escaped, even one that already starts an entity.
            Assert.Equal("&amp;lt; &lt;", "&lt; <".EscapeXml());
            // A lone high surrogate is removed; a valid pair stays.
            Assert.Equal("a\U0001F600b", "a\U0001F600\uD800b".CleanInvalidXmlChars());
            Assert.True("a@b.com".IsEmailValid());
            Assert.False("a@b.com x".IsEmailValid());
            // Duplicates count: {a, a} differs from {a, b}.
            Assert.False(new List<string> { "a", "a" }.IsContentEqual(new List<string> { "a", "b" }));
            Assert.False(new List<string> { "a" }.IsContentEqual(new List<string> { "A" }, StringComparison.Ordinal));
            var name = new string('n', 300);
            // A 300-character name with no separators comes back whole despite the 250 limit.
            Assert.Equal(name, name.SquashPath(250));
        }

        [Fact]
        public void QueueRefusesAnItemAlreadyQueued()
        {
            var queue = new BlockingCollection<string>(new NoDuplicatesConcurrentQueue<string>());
            Assert.True(queue.TryAdd("a"));
            // A duplicate is refused with an exception rather than a false return.
            Assert.Throws<InvalidOperationException>(() => queue.TryAdd("a"));
            Assert.Equal("a", queue.Take());
            // Once taken, the item may be queued again.
            Assert.True(queue.TryAdd("a"));
        }

        [Fact]
        public void SpecialFilesWhiteListTheListedPaths()
        {
            var list = Path.Combine(TestEnvironment.NewFolder(), "list.bwl");
            File.WriteAllLines(list, new[] { @"c:\tools\*.exe" });
            SpecialFiles.Load(list);
            // List entries match without regard to case, with * as a wildcard.
            Assert.True(SpecialFiles.IsOnWhiteList(@"C:\Tools\x.exe"));
            Assert.False(SpecialFiles.IsOnWhiteList(@"C:\Other\x.exe"));
        }

        [Fact]
        public void AFileWatcherKeepsReportingChangesToTheHandlersLeft()
        {
            var folder = TestEnvironment.NewFolder();
            var changed = new BlockingCollection<string>();
            FileSystemEventHandler removed = (s, e) => { }, kept = (s, e) => changed.Add(e.Name);
            using (var watcher = new FileSystemWatcherEx { Path = folder })
            {
                watcher.All += removed;
                watcher.All += kept;
                watcher.All -= removed;
                watcher.EnableRaisingEvents = true;
                File.WriteAllText(Path.Combine(folder, "a"), "a");
                Assert.True(changed.TryTake(out var name, 10000));
                Assert.Equal("a", name);
            }
        }

        [Fact]
        public void CommandWatcherDeliversACommandOnce()
        {
            var received = new BlockingCollection<string>();
            using (var watcher = new CommandWatcher(received.Add, startWatcher: true))
            {
                watcher.Start();
                CommandWatcher.CreateCommand("reload_engine");
                Assert.True(received.TryTake(out var command, 10000));
                Assert.Equal("reload_engine", command);
                // The command file is removed once delivered, which is what keeps it from arriving
                // twice.
                Assert.Empty(Directory.GetFiles(CommandWatcher.CommandFolder));
            }
        }
    }
}
