using System;
using System.IO;
using System.Threading;
using AvSrvEngine;
using Helper;

namespace ScanFolder
{
    /// <summary>
    /// The client library's example: connects to the running service, scans the folder given on
    /// the command line, prints each finding as it is reported, then quarantines the findings.
    /// A scan that ends in state Error (an engine with no licence) ends it too.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            var optionsLoaded = new ManualResetEvent(false);
            if (!Global.CreateProxy(options => optionsLoaded.Set(), null) || !optionsLoaded.WaitOne(30000))
            {
                Console.WriteLine("No connection to the service.");
                return 1;
            }

            var scanFinished = new ManualResetEvent(false);
            var endState = SavapiHelper.SavapiState.ScanFinished;
            var cleanCompleted = new ManualResetEvent(false);
            Global.Proxy.ReportFileStatusData += data =>
            {
                Console.WriteLine("Found {0} in {1}", data.MalwareInfo.Name, data.FileDetails.Name);
                data.Checked = true;
                data.Action = SavapiHelper.CleanAction.QuarantineItem;
                Global.Proxy.FoundIssues.Add(data);
            };
            Global.Proxy.SavapiChangedState += state =>
            {
                if (state == SavapiHelper.SavapiState.ScanFinished || state == SavapiHelper.SavapiState.Error)
                {
                    endState = state;
                    scanFinished.Set();
                }
            };
            Global.Proxy.CleanCompleted += file => cleanCompleted.Set();

            Global.Proxy.Scan(new ScanType { Folders = { Path.GetFullPath(args[0]) }, ScanToPerform = ScanTypes.CustomScan }, RunTypes.Manual);
            scanFinished.WaitOne();
            if (endState == SavapiHelper.SavapiState.Error)
            {
                Console.WriteLine("Scan ended in state {0}.", endState);
                Global.Proxy.Dispose();
                return 1;
            }
            Console.WriteLine("Scan finished: {0} finding(s).", Global.Proxy.FoundIssues.Count);

            if (Global.Proxy.FoundIssues.Count > 0)
            {
                Global.Proxy.Clean();
                cleanCompleted.WaitOne();
                Console.WriteLine("Quarantined.");
            }
            Global.Proxy.Dispose();
            return 0;
        }
    }
}
