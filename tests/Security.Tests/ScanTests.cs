using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.ServiceModel;
using System.Threading;
using AvSrvEngine;
using Helper;
using Helper.Proxy;
using SavapiNET;
using Xunit;
using FileStatusData = AvSrvEngine.FileStatusData;
using State = AvSrvEngine.SavapiHelper.SavapiState;

namespace Security.Tests
{
    /// <summary>
    /// Scans through the service's contract. The client library's proxy (ServiceFixture) is the
    /// subscriber that gets the reports; calls the proxy does not make go through a second,
    /// unsubscribed channel.
    /// </summary>
    public class ScanTests : IClassFixture<ServiceFixture>, IDisposable
    {
        /// <summary>
        /// A second channel without the proxy's subscription, used for calls the proxy does not
        /// make.
        /// </summary>
        readonly IAvServiceEng channel;
        /// <summary>
        /// These queues collect across every scan in one test and are never cleared, so assertions
        /// count everything since the test began.
        /// </summary>
        readonly ConcurrentQueue<State> states = new ConcurrentQueue<State>();
        readonly ConcurrentQueue<PreScanFileData> preScans = new ConcurrentQueue<PreScanFileData>();
        readonly ConcurrentQueue<FileStatusData> found = new ConcurrentQueue<FileStatusData>();

        public ScanTests(ServiceFixture fixture)
        {
            TestEnvironment.Install();
            channel = new DuplexChannelFactory<IAvServiceEng>(new InstanceContext(new ServiceTests.Callback()), new NetTcpBinding(SecurityMode.None),
                $"net.tcp://localhost:{AvServiceEng.HostPort}/{SavapiHelper.LabelNameNoSpace}").CreateChannel();
        }

        /// <summary>
        /// Abort rather than Close, so a faulted channel cannot throw in Dispose.
        /// </summary>
        public void Dispose() => ((IClientChannel)channel).Abort();

        /// <summary>
        /// A folder holding eicar.com and the given number of clean files.
        /// </summary>
        static string Folder(int clean)
        {
            var folder = TestEnvironment.NewFolder();
            File.WriteAllText(Path.Combine(folder, "eicar.com"), TestEnvironment.Eicar);
            for (int i = 0; i < clean; i++)
                File.WriteAllText(Path.Combine(folder, $"clean{i}.txt"), "clean " + i);
            return folder;
        }

        /// <summary>
        /// This reads the record of the most recent scan, whichever test ran it.
        /// </summary>
        static HistoryFile LastRecord => HistoryFile.Load(AvServiceEng.LastScanHistoryFilePath);

        /// <summary>
        /// Runs start and waits for the scan's end, keeping what the proxy is sent meanwhile.
        /// </summary>
        void Scan(Action start)
        {
            var finished = new ManualResetEventSlim();
            AvServiceProxy.SavapiChangedStateDelegate state = s => { states.Enqueue(s); if (s == State.ScanFinished) finished.Set(); };
            AvServiceProxy.ReportPreScanFileDataDelegate preScan = preScans.Enqueue;
            AvServiceProxy.ReportFileStatusDataDelegate report = found.Enqueue;
            Global.Proxy.SavapiChangedState += state;
            Global.Proxy.PreScan += preScan;
            Global.Proxy.ReportFileStatusData += report;
            start();
            // Fails when ScanFinished does not arrive within 30 seconds.
            Assert.True(finished.Wait(30000));
            Global.Proxy.SavapiChangedState -= state;
            Global.Proxy.PreScan -= preScan;
            Global.Proxy.ReportFileStatusData -= report;
        }

        void Scan(params string[] folders)
        {
            var type = new ScanType { ScanToPerform = ScanTypes.CustomScan };
            type.Folders.AddRange(folders);
            Scan(() => Global.Proxy.Scan(type, RunTypes.Manual));
        }

        [Fact]
        public void FolderScanPreScansEvery13thFileReportsTheFindingAndSavesItsHistory()
        {
            var folder = Folder(26);
            Scan(folder);
            Assert.Equal("ScanStarted ScanFinished", string.Join(" ", states));
            // The folder holds 27 files, and three pre-scan reports are expected for them.
            Assert.Equal(3, preScans.Count);
            var finding = Assert.Single(found);
            Assert.Equal((Path.Combine(folder, "eicar.com"), "Eicar-Test-Signature", ScanStatus.Infected),
                (finding.FileDetails.Name, finding.MalwareInfo.Name, finding.ScanAnswer));
            var record = LastRecord;
            Assert.Equal((27, 1, ScanTypes.Custom), (record.TotalScanned, record.FoundCount, record.ScanType));
            Assert.Equal(SavapiHelper.HistoryFolder, Path.GetDirectoryName(record.FilePath));
            Assert.Equal(1, HistoryFile.Load(record.FilePath).FoundCount);
        }

        [Fact]
        public void AFilterLimitsTheScanAndAnEmptyListOrAMissingFolderJustFinish()
        {
            var folder = Folder(1);
            // The "|*.txt" suffix filters the folder to clean0.txt, giving one file scanned and no
            // finding.
            Scan(folder + "|*.txt");
            Assert.Empty(found);
            Assert.Equal(1, LastRecord.TotalScanned);
            Scan(() => channel.ScanFolder(new List<string>(), ScanTypes.Custom, RunTypes.Manual));
            Scan(folder + "/missing");
            // Each of the three scans, including the empty list and the missing folder, ends with
            // ScanFinished and none with Error.
            Assert.Equal(3, states.Count(s => s == State.ScanFinished));
            Assert.DoesNotContain(State.Error, states);
        }

        [Fact]
        public void TheEngineFoldersDefinitionsAreNotFoundWhileAnEicarFileBesideThemIs()
        {
            var eicar = Path.Combine(Savapi.SavapiSdkBinPath, "eicar.com");
            File.WriteAllText(eicar, TestEnvironment.Eicar);
            try
            {
                Scan(Savapi.SavapiSdkBinPath);
                // The definitions file holds the signature but is not reported. Only eicar.com is.
                Assert.Equal(eicar, Assert.Single(found).FileDetails.Name);
            }
            finally
            {
                File.Delete(eicar);
            }
        }

        [Fact]
        public void AFileFoundTwiceInAScanIsReportedOnce()
        {
            var folder = Folder(0);
            Scan(folder, folder);
            Assert.Single(found);
            // Both passes count toward TotalScanned (2), but the one finding is reported once.
            Assert.Equal((2, 1), (LastRecord.TotalScanned, LastRecord.FoundCount));
        }

        [Fact]
        public void AbortScanStopsAScanOfALargeFolder()
        {
            var folder = TestEnvironment.NewFolder();
            for (int i = 0; i < 600; i++)
                File.WriteAllText(Path.Combine(folder, $"clean{i}.txt"), "clean " + i);
            Scan(() =>
            {
                Global.Proxy.Scan(new ScanType { Folders = { folder }, ScanToPerform = ScanTypes.CustomScan }, RunTypes.Manual);
                // The abort waits for the first pre-scan, so the scan is underway and has scanned
                // some files but not all 600.
                Assert.True(SpinWait.SpinUntil(() => !preScans.IsEmpty, 15000));
                Global.Proxy.AbortScan();
            });
            Assert.Equal("ScanStarted ScanAborted ScanFinished", string.Join(" ", states));
            Assert.InRange(LastRecord.TotalScanned, 1, 599);
        }

        [Fact]
        public void ScanFileScansThroughTheServiceScannerAndKeepsNoHistory()
        {
            var folder = Folder(1);
            var records = Directory.GetFiles(SavapiHelper.HistoryFolder).Length;
            var verdicts = new ConcurrentQueue<ScanStatus>();
            EventHandler<FileStatusEventArgs> onStatus = (s, e) => verdicts.Enqueue(e.FileStatusData.ScanAnswer);
            SavapiHelper.Scanner.OnReportFileStatus += onStatus;
            channel.ScanFile(Path.Combine(folder, "eicar.com"), RunTypes.Manual);
            channel.ScanFile(Path.Combine(folder, "clean0.txt"), RunTypes.Manual);
            // Unsubscribing right after the calls works because ScanFile returns only once the
            // scan has reported.
            SavapiHelper.Scanner.OnReportFileStatus -= onStatus;
            Assert.Equal("Infected Clean", string.Join(" ", verdicts));
            Assert.Equal(records, Directory.GetFiles(SavapiHelper.HistoryFolder).Length);
        }

        [Fact]
        public void AlwaysAllowedListIsClearedByTheResetValueAndSpecialFilesAreNotReported()
        {
            var folder = Folder(0);
            var list = Path.Combine(folder, "allowed.bin");
            using (var stream = File.Create(list))
                new BinaryFormatter().Serialize(stream, new List<ExcludedItem> { new ExcludedItem { Type = AlwaysAllowedType.Folder, Path = folder } });
            channel.UpdateAlwaysAllowed(list);
            Thread.Sleep(500); // one-way
            Scan(folder);
            Assert.Empty(found);
            // This value clears the list, so the next scan finds eicar.com again.
            channel.UpdateAlwaysAllowed("{8532B84C-7DB2-400D-9ED4-726FDC5E6631}");
            Thread.Sleep(500);
            Scan(folder);
            Assert.Single(found);

            var white = Path.Combine(folder, "list.bwl");
            // The lower-cased path is listed as a special file. found already holds one entry, so
            // Single proves the third scan added none.
            File.WriteAllText(white, Path.Combine(folder, "eicar.com").ToLowerInvariant());
            SpecialFiles.Load(white);
            try
            {
                Scan(folder);
                Assert.Single(found);
            }
            finally
            {
                // An empty list is loaded so the special file does not affect later tests.
                File.WriteAllText(white, "");
                SpecialFiles.Load(white);
            }
        }

        [Fact]
        public void AReportedPathOver250CharactersIsSquashedKeepingTheFileName()
        {
            var path = "/" + string.Join("/", Enumerable.Repeat(new string('d', 50), 6)) + "/eicar.com";
            var data = SavapiHelper.CreateFileStatusDataSer(ScanStatus.Infected, path, "Eicar-Test-Signature", "virus", "");
            // The path is 316 characters. The first 237 are kept, then "..." and "/eicar.com": 237
            // + 3 + 10 = 250.
            Assert.Equal(path.Substring(0, 237) + ".../eicar.com", data.FileDetails.Name);
            Assert.Equal(250, data.FileDetails.Name.Length);
        }
    }
}
