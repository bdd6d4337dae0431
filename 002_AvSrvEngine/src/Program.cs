using System;
using System.Threading;

namespace AvSrvEngine
{
    public static class Program
    {
        /// <summary>
        /// The service: initialises the engine, opens the host and runs until interrupted (SIGINT,
        /// Ctrl+C) or until a client's ShutDown has closed it. The first argument is passed to
        /// Connect (wscenable, wscdisable).
        /// </summary>
        public static void Main(string[] args)
        {
            var service = new AvServiceEng();
            service.InitializeEngine(false);
            service.ConnectHost();
            service.Connect(args.Length > 0 ? args[0] : null);

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            // A client's ShutDown closes the host and drops it; restart_host replaces it.
            while (!stop.WaitOne(500) && AvServiceEng.Host != null)
            {
            }
            service.Close();
        }
    }
}
