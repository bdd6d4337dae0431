using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SavapiNET;

namespace AvSrvEngine
{
    /// <summary>
    /// Several engine scanners working through one scan: the files of a directory are shared out
    /// among them. The options are those of the first scanner, handed on to the others when a scan
    /// starts.
    /// </summary>
    public class ScannerPool : IScanner, IDisposable
    {
        private readonly List<Scanner> _scanners = new List<Scanner>();
        private volatile bool _aborted;

        public ScannerPool(int instanceCount)
        {
            for (var i = 0; i < instanceCount; i++)
            {
                _scanners.Add(Savapi.CreateScanner());
            }
        }

        public SavapiOptions Options => _scanners[0].Options;

        public event EventHandler<FileStatusEventArgs> OnReportFileStatus
        {
            add { _scanners.ForEach(scanner => scanner.OnReportFileStatus += value); }
            remove { _scanners.ForEach(scanner => scanner.OnReportFileStatus -= value); }
        }

        public event EventHandler<PreScanEventArgs> OnPreScan
        {
            add { _scanners.ForEach(scanner => scanner.OnPreScan += value); }
            remove { _scanners.ForEach(scanner => scanner.OnPreScan -= value); }
        }

        public event EventHandler<OpenArchiveEventArgs> OnArchiveOpen
        {
            add { _scanners.ForEach(scanner => scanner.OnArchiveOpen += value); }
            remove { _scanners.ForEach(scanner => scanner.OnArchiveOpen -= value); }
        }

        public void ScanDirectory(string directory)
        {
            ScanDirectory(directory, "*");
        }

        public void ScanDirectory(string directory, string filter)
        {
            _aborted = false;
            foreach (SavapiNET.Options option in Enum.GetValues(typeof(SavapiNET.Options)))
            {
                if (option < SavapiNET.Options.SAVAPI_OPTION_OA_EXTENSIONS)
                {
                    _scanners.Skip(1).ToList().ForEach(scanner => scanner.Options.SavapiSetString(option, Options.SavapiGetString(option)));
                }
            }

            var files = new ConcurrentQueue<string>(Directory.EnumerateFiles(directory, filter, SearchOption.AllDirectories));
            Task.WaitAll(_scanners.Select(scanner => Task.Run(() =>
            {
                while (!_aborted && files.TryDequeue(out var file))
                {
                    scanner.ScanFile(file);
                }
            })).ToArray());
        }

        public void AbortScan()
        {
            _aborted = true;
            _scanners.ForEach(scanner => scanner.AbortScan());
        }

        public void Dispose()
        {
            _scanners.ForEach(scanner => scanner.Dispose());
        }
    }
}
