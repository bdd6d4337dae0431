using System;
using System.IO;
using Setup;

namespace AvSrvEngine
{
    /// <summary>
    /// Command channel beside the WCF host: a command is a file named after it in the commands
    /// folder. A watcher hands each command it finds to the handler and removes the file, so each
    /// command is carried out once.
    /// </summary>
    public class CommandWatcher : IDisposable
    {
        public static string CommandFolder => Path.Combine(Installation.AppData, "commands");

        private readonly Action<string> _processCommand;
        private readonly bool _startWatcher;
        private readonly object _lock = new object();
        private FileSystemWatcher _watcher;

        public CommandWatcher(Action<string> processCommand, bool startWatcher)
        {
            _processCommand = processCommand;
            _startWatcher = startWatcher;
        }

        public static void CreateCommand(string command)
        {
            Directory.CreateDirectory(CommandFolder);
            File.Create(Path.Combine(CommandFolder, command)).Dispose();
        }

        /// <summary>
        /// Unless made with startWatcher false, watches the folder and carries out the commands
        /// already waiting in it.
        /// </summary>
        public void Start()
        {
            if (!_startWatcher)
            {
                return;
            }

            Directory.CreateDirectory(CommandFolder);
            _watcher = new FileSystemWatcher(CommandFolder);
            _watcher.Created += (sender, e) => Process(e.FullPath);
            _watcher.EnableRaisingEvents = true;
            foreach (var file in Directory.GetFiles(CommandFolder))
            {
                Process(file);
            }
        }

        private void Process(string path)
        {
            lock (_lock)
            {
                if (!File.Exists(path))
                {
                    return;
                }
                File.Delete(path);
            }
            _processCommand(Path.GetFileName(path));
        }

        public void Dispose()
        {
            _watcher?.Dispose();
            _watcher = null;
        }
    }
}
