using System;
using System.IO;
using Microsoft.Win32;
using Setup;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// The install an installer would leave: the brand's registry key (in Mono's file registry)
    /// pointing at a folder of the test run.
    /// </summary>
    public static class TestEnvironment
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "security-tests-" + System.Diagnostics.Process.GetCurrentProcess().Id);
        public static string KeyPath => $"SOFTWARE\\{LabelSetup.CompanyName}\\{LabelSetup.LabelName}";

        static TestEnvironment()
        {
            // Clients and services share this process's thread pool, and under Mono each open WCF channel
            // holds a pool thread while it waits; with the pool's minimum at the core count, Mono's web
            // requests then wait for a thread.
            System.Threading.ThreadPool.SetMinThreads(32, 32);
            Install();
        }

        public static void Install()
        {
            Directory.CreateDirectory(Path.Combine(Root, LabelSetup.LabelName, "settings"));
            Directory.CreateDirectory(Path.Combine(Root, "db"));
            using (var key = Registry.LocalMachine.CreateSubKey(KeyPath))
            {
                key.SetValue("InstallFolder", Root);
                key.SetValue("ProgramFolder", AppDomain.CurrentDomain.BaseDirectory);
                key.SetValue("DatabaseFolder", Path.Combine(Root, "db"));
            }
        }

        public const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

        /// <summary>
        /// The EICAR signature as the engine stand-in's definitions hold it, in hexadecimal.
        /// </summary>
        public static readonly string EicarSignature = "signature Eicar-Test-Signature virus " + BitConverter.ToString(System.Text.Encoding.ASCII.GetBytes(Eicar)).Replace("-", "") + "\n";

        public static bool Eventually(Func<bool> condition)
        {
            for (int i = 0; i < 150 && !condition(); i++)
                System.Threading.Thread.Sleep(100);
            return condition();
        }

        public const string KeyExpiry = "20991231";

        /// <summary>
        /// The engine's licence key file; a null date removes it.
        /// </summary>
        public static void WriteKey(string folder, string expire)
        {
            var key = Path.Combine(folder, "HBEDV.KEY");
            if (expire == null)
                File.Delete(key);
            else
                File.WriteAllText(key, "expire " + expire + "\n");
        }

        public static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string NewFolder()
        {
            var folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
