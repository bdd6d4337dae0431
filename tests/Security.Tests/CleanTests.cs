using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using AvSrvEngine;
using Helper.Proxy;
using Microsoft.Win32;
using SavapiNET;
using Xunit;
using FileStatusData = AvSrvEngine.FileStatusData;
using CleanAction = AvSrvEngine.SavapiHelper.CleanAction;

namespace Security.Tests
{
    public class CleanTests : IClassFixture<ServiceFixture>
    {
        readonly ServiceFixture fixture;

        public CleanTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
            TestEnvironment.Install();
        }

        static AvServiceProxy Proxy => Helper.Global.Proxy;

        static string[] NewFiles(params string[] names)
        {
            var folder = TestEnvironment.NewFolder();
            // Each file holds TestEnvironment.Eicar, so the scan reports every one of them.
            return names.Select(n => { var p = Path.Combine(folder, n); File.WriteAllText(p, TestEnvironment.Eicar); return p; }).ToArray();
        }

        static List<FileStatusData> Scan(string folder)
        {
            var found = new List<FileStatusData>();
            var finished = new ManualResetEvent(false);
            // The handlers are kept in locals so that the same delegate instances can be removed
            // afterwards. Otherwise they would keep firing during later scans.
            AvServiceProxy.ReportFileStatusDataDelegate report = found.Add;
            AvServiceProxy.SavapiChangedStateDelegate state = s => { if (s == SavapiHelper.SavapiState.ScanFinished) finished.Set(); };
            Proxy.ReportFileStatusData += report;
            Proxy.SavapiChangedState += state;
            Proxy.Scan(new Helper.ScanType { Folders = { folder }, ScanToPerform = ScanTypes.CustomScan }, RunTypes.Manual);
            // The scan must finish within 30 seconds.
            Assert.True(finished.WaitOne(30000));
            Proxy.ReportFileStatusData -= report;
            Proxy.SavapiChangedState -= state;
            // Sorting by name lines the findings up with the files a to e.
            return found.OrderBy(f => f.FileDetails.Name).ToList();
        }

        static FileStatusData Found(string file, CleanAction action) => new FileStatusData
        {
            FileDetails = new FileDetails { Name = file },
            MalwareInfo = new MalwareInfo { Name = "Eicar-Test-Signature", Type = "virus", Message = "found" },
            Checked = true,
            Action = action
        };

        [Fact]
        public void CleanActsOnEachCheckedItemAndWritesBackResultsAndHistory()
        {
            var files = NewFiles("a", "b", "c", "d", "e");
            var found = Scan(Path.GetDirectoryName(files[0]));
            Assert.Equal(files, found.Select(f => f.FileDetails.Name));
            var actions = new[] { CleanAction.Quarantine, CleanAction.Recommended, CleanAction.Delete, CleanAction.Ignore, CleanAction.Quarantine };
            for (int i = 0; i < 5; i++)
            {
                found[i].Action = actions[i];
                // Only a to d are checked. The unchecked e must be left alone by Clean and come
                // back as Ignore.
                found[i].Checked = i < 4;
            }
            var calls = new BlockingCollection<string>();
            Proxy.ReportProgress += (f, p) => calls.Add($"progress {Path.GetFileName(f)} {p}");
            Proxy.QuarantineUpdated += saved => calls.Add("quarantine " + saved);
            Proxy.CleanCompleted += path => calls.Add("completed");
            Proxy.FoundIssues.Clear();
            Proxy.FoundIssues.AddRange(found);
            Proxy.Clean();

            // Takes six events, waiting up to 15 s for each. A missing event shows up as
            // "nothing". Sorting removes any dependence on arrival order.
            var seen = Enumerable.Range(0, 6).Select(_ => calls.TryTake(out var c, 15000) ? c : "nothing").OrderBy(c => c);
            // Progress is index × 100 / 5 of the checked items: a 0, b 20, c 40, d 60.
            Assert.Equal(new[] { "completed", "progress a 0", "progress b 20", "progress c 40", "progress d 60", "quarantine True" }, seen);
            // a (Quarantine) and b (Recommended) are quarantined and c is deleted. d (Ignore) and
            // the unchecked e stay in place.
            Assert.Equal(new[] { false, false, false, true, true }, files.Select(File.Exists));
            // Recommended resolves to Quarantine.
            Assert.Equal(new[] { CleanAction.Quarantine, CleanAction.Quarantine, CleanAction.Delete, CleanAction.Ignore, CleanAction.Ignore },
                AvServiceEng.DeserializeValues(AvServiceProxy.CleaningPath).Select(f => f.CleanResult).ToArray());
            var quarantine = new Quarantine();
            Assert.True(quarantine.TryLoadFromMetadata(SavapiHelper.QuarantineFolder));
            Assert.All(files.Take(2), file => Assert.True(File.Exists(quarantine.Single(q => q.OriginalPath == file).QuarantinePath)));
            // CleanedCount counts all four checked items, d's Ignore included. CleanFile instead
            // records 0 for an Ignore.
            Assert.Equal(4, new History(SavapiHelper.HistoryFolder).LastEntry().CleanedCount);
        }

        [Fact]
        public void CleanFileDeletesOrIgnoresWithOneHistoryRecordEach()
        {
            var files = NewFiles("a", "b");
            var done = new BlockingCollection<FileStatusData>();
            // The handler stays attached, so each CleanFile result lands in done in order.
            Proxy.CleanFileCompleted += done.Add;
            Proxy.CleanFile(Found(files[0], CleanAction.Delete));
            Assert.True(done.TryTake(out var deleted, 15000));
            Assert.Equal(CleanAction.Delete, deleted.CleanResult);
            Assert.False(File.Exists(files[0]));
            var record = new History(SavapiHelper.HistoryFolder).LastEntry();
            Assert.Equal(files[0], Assert.Single(record.IssueFiles).FileDetails.Name);
            Assert.Equal(1, record.CleanedCount);

            Proxy.CleanFile(Found(files[1], CleanAction.Ignore));
            Assert.True(done.TryTake(out var ignored, 15000));
            Assert.Equal(CleanAction.Ignore, ignored.CleanResult);
            Assert.True(File.Exists(files[1]));
            Assert.Equal(0, new History(SavapiHelper.HistoryFolder).LastEntry().CleanedCount);
        }

        [Fact]
        public void AFileWhoseQuarantineDetailsCannotBeWrittenIsKept()
        {
            var file = NewFiles("a")[0];
            var data = Found(file, CleanAction.Quarantine);
            // A null Message keeps the quarantine details from being written. The file must then
            // stay in place, and the log must record Error.
            data.MalwareInfo.Message = null;
            Proxy.CleanFile(data);
            // CleanFile returns before the work is done, so the log is polled.
            Assert.True(TestEnvironment.Eventually(() => File.ReadAllText(SavapiHelper.LogPath).Contains($"FILE: {file} CLEANING RESULT: Error")));
            Assert.True(File.Exists(file));
        }

        [Fact]
        public void AFileThatCannotBeDeletedIsHandedToDeleteOnReboot()
        {
            // what a locked file is on Windows: the system refuses its removal
            const string file = "/proc/version";
            // The pending value is cleared first so that only this test's entry is compared.
            using (var key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager"))
                key.DeleteValue("PendingFileRenameOperations", false);
            Proxy.CleanFile(Found(file, CleanAction.Delete));
            // A source with the "\??\" prefix followed by an empty target is the entry that
            // deletes the file at the next restart.
            Assert.True(SpinWait.SpinUntil(() => (Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Session Manager", "PendingFileRenameOperations", null) as string[])
                ?.SequenceEqual(new[] { @"\??\" + file, "" }) == true, 15000));
        }

        [Fact]
        public void CleanOfAMissingListIsLoggedAndAnEmptyDeleteListDoesNothing()
        {
            var list = Path.Combine(TestEnvironment.NewFolder(), "list");
            // A list path that does not exist must only be logged.
            fixture.Service.Clean(list);
            Assert.Contains("CLEAN: File path does not exist: " + list, File.ReadAllText(SavapiHelper.LogPath));
            using (var stream = File.Create(list))
                new BinaryFormatter().Serialize(stream, new Hashtable());
            // An empty Hashtable deserializes to null.
            Assert.Null(AvServiceEng.DeserializeValues(list));
            File.WriteAllText(list, "");
            // An empty delete list changes nothing; even the list file itself must remain.
            fixture.Service.DeleteFromQuarantine(list);
            Assert.True(File.Exists(list));
        }

        static QuarantineItem AddTo(Quarantine quarantine, byte[] bytes)
        {
            var file = Path.Combine(TestEnvironment.NewFolder(), "x.bin");
            File.WriteAllBytes(file, bytes);
            var data = Found(file, CleanAction.Quarantine);
            quarantine.Add(data);
            // The original is deleted so that Restore has to recreate it from the quarantine copy.
            File.Delete(file);
            return data.QuarantineItem;
        }

        [Fact]
        public void QuarantineEncodesAndRestoresTheBytes()
        {
            // 1300 bytes run through every byte value more than five times.
            var bytes = Enumerable.Range(0, 1300).Select(i => (byte)i).ToArray();
            var quarantine = new Quarantine(TestEnvironment.NewFolder());
            var item = AddTo(quarantine, bytes);
            var stored = File.ReadAllBytes(item.QuarantinePath);
            // The last 1300 bytes of the stored file differ from the input, so the content is not
            // stored as is after a header.
            Assert.NotEqual(bytes, stored.Skip(stored.Length - bytes.Length).ToArray());
            quarantine.Restore(item.QuarantinePath);
            Assert.Equal(bytes, File.ReadAllBytes(item.OriginalPath));
            Assert.False(File.Exists(item.QuarantinePath));
            Assert.Empty(quarantine);
        }

        [Fact]
        public void QuarantineLoadsBackFromItsMetadataOrElseFromItsFolder()
        {
            var folder = TestEnvironment.NewFolder();
            var quarantine = new Quarantine(folder);
            var item = AddTo(quarantine, new byte[] { 1, 2, 3 });
            // SerializeItems writes metadata/items.bin, which TryLoadFromMetadata reads.
            Assert.True(quarantine.SerializeItems());
            // as the service loads it at its start
            var fromMetadata = new Quarantine();
            Assert.True(fromMetadata.TryLoadFromMetadata(folder));
            File.Delete(Path.Combine(folder, "metadata", "items.bin"));
            var fromFolder = new Quarantine();
            // Without items.bin, TryLoadFromMetadata gives false. Load must then rebuild the same
            // item from the folder alone.
            Assert.False(fromFolder.TryLoadFromMetadata(folder));
            fromFolder.Load(folder);
            foreach (var read in new[] { fromMetadata, fromFolder }.Select(q => Assert.Single(q)))
            {
                Assert.Equal(item.OriginalPath, read.OriginalPath);
                Assert.Equal(item.QuarantinePath, read.QuarantinePath);
                Assert.Equal(item.Md5, read.Md5);
                Assert.Equal(item.MalwareName, read.MalwareName);
                Assert.Equal(item.DateAdded, read.DateAdded);
            }
        }

        [Fact]
        public void HistoryRecordSaveAndLoadKeepTheCounts()
        {
            var folder = TestEnvironment.NewFolder();
            var history = new History(folder);
            var loadedAsync = new ManualResetEvent(false);
            history.SetOnLoadEvent(files => loadedAsync.Set());
            history.Add(new HistoryFile { FilePath = Path.Combine(folder, "record"), TotalScanned = 5, FoundCount = 2, CleanedCount = 1, IssueFiles = { new FileStatusData(), new FileStatusData() } });
            history.Save();
            var loaded = new History(folder);
            // A new History over the same folder must report the saved totals.
            Assert.Equal(new[] { 5, 2, 1 }, new[] { loaded.TotalFilesScanned, loaded.TotalThreatsFound, loaded.TotalFilesCleaned });
            var record = Assert.Single(loaded.LoadFiles());
            Assert.Equal(new[] { 5, 2, 1 }, new[] { record.TotalScanned, record.FoundCount, record.CleanedCount });
        }
    }
}
