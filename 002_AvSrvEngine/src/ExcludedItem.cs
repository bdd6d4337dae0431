using System;
using AvSrvEngine.Util;

namespace AvSrvEngine
{
    /// <summary>
    /// One entry of the always-allowed list. The client writes the list with BinaryFormatter, the
    /// service reads it back.
    /// </summary>
    [Serializable]
    public class ExcludedItem
    {
        public AlwaysAllowedType Type { get; set; }

        public string Path { get; set; }

        /// <summary>
        /// A Folder entry takes the folder and all below it, a Path entry is a pattern with * and ?,
        /// a File or Website entry takes itself. Case does not count, as on Windows.
        /// </summary>
        public bool Match(string path)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(Path))
            {
                return false;
            }

            switch (Type)
            {
                case AlwaysAllowedType.Folder:
                    var folder = Path.TrimEnd('\\', '/');
                    return path.StartsWith(folder, StringComparison.OrdinalIgnoreCase)
                           && (path.Length == folder.Length || path[folder.Length] == '\\' || path[folder.Length] == '/');
                case AlwaysAllowedType.Path:
                    return path.ToLowerInvariant().IsWildcardMatch(Path.ToLowerInvariant());
                default:
                    return string.Equals(path, Path, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
