using System;
using System.IO;

namespace SavapiNET
{
    /// <summary>
    /// Copies the engine folder to a new folder beside it for a reload, so the engine folder itself stays
    /// free for updates; copies of earlier reloads are removed when done.
    /// </summary>
    public class EngineReloadHelper : IDisposable
    {
        private readonly string engineDirectory;

        public EngineReloadHelper(string engineDirectoryPath)
        {
            engineDirectory = Path.GetFullPath(engineDirectoryPath.Replace('\\', Path.DirectorySeparatorChar)).TrimEnd(Path.DirectorySeparatorChar);
            MovedDirectory = engineDirectory + "_" + Path.GetRandomFileName().Replace(".", "");
        }

        public string MovedDirectory { get; private set; }

        public void MoveEngineFiles()
        {
            foreach (string directory in Directory.GetDirectories(engineDirectory, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(MovedDirectory + directory.Substring(engineDirectory.Length));
            Directory.CreateDirectory(MovedDirectory);
            foreach (string file in Directory.GetFiles(engineDirectory, "*", SearchOption.AllDirectories))
                File.Copy(file, MovedDirectory + file.Substring(engineDirectory.Length));
        }

        public void Dispose()
        {
            foreach (string directory in Directory.GetDirectories(Path.GetDirectoryName(engineDirectory), Path.GetFileName(engineDirectory) + "_*"))
            {
                if (directory != MovedDirectory)
                    Directory.Delete(directory, true);
            }
        }
    }
}
