using System.IO;
using System.Linq;
using AvSrvEngine.Util;

namespace AvSrvEngine
{
    /// <summary>
    /// The remote white list (list.bwl): one lower-case path or pattern (* and ?) a line. Files on
    /// it are never reported.
    /// </summary>
    public static class SpecialFiles
    {
        private static string[] _entries = new string[0];

        public static void Load(string listPath)
        {
            _entries = File.ReadAllLines(listPath).Where(line => line.Length > 0).ToArray();
        }

        public static bool IsOnWhiteList(string path)
        {
            var name = path?.ToLowerInvariant();
            return name != null && _entries.Any(entry => name.IsWildcardMatch(entry));
        }
    }
}
