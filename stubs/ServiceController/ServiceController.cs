// Stand-in for the Windows service manager, which this machine lacks (System.ServiceProcess's
// ServiceController throws NotImplementedException under Mono). It carries only the members of
// System.ServiceProcess that Helper's ServiceTool uses, and knows each service from its record in
// the folder ServiceController.Folder: a file named after the service holding the process id on its
// first line and the shell command that starts the service on its second (start.sh records the
// service it starts). A service is Running while that process lives (while /proc lists it: Mono's
// Process.GetProcessById answers from handles the caller still holds) and Stopped otherwise; Start
// runs the command in a session of its own and records the new process id.
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, Running = 4 }

    public class ServiceController : IDisposable
    {
        public static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Services");

        public ServiceController(string name)
        {
            ServiceName = name;
            Refresh();
        }

        public string ServiceName { get; }
        public ServiceControllerStatus Status { get; private set; }
        string Record => Path.Combine(Folder, ServiceName);

        public static ServiceController[] GetServices() => !Directory.Exists(Folder) ? new ServiceController[0]
            : Directory.GetFiles(Folder).Select(f => new ServiceController(Path.GetFileName(f))).ToArray();

        public void Refresh()
        {
            Status = File.Exists(Record) && Directory.Exists("/proc/" + File.ReadLines(Record).First()) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
        }

        public void Start(string[] args)
        {
            var command = File.ReadAllLines(Record)[1];
            var shell = new ProcessStartInfo("/bin/sh", $"-c \"exec setsid {command} {string.Join(" ", args)} </dev/null >/dev/null 2>&1\"") { UseShellExecute = false };
            using (var process = Process.Start(shell))
                File.WriteAllLines(Record, new[] { process.Id.ToString(), command });
        }

        public void Dispose() { }
    }
}
