using System;
using System.IO;

namespace AvServiceEngine.Util
{
    public static class FileExtensions
    {
        /// <summary>
        /// Deletes the file without throwing. True when the file is gone (or was not there).
        /// </summary>
        public static bool SilentDelete(this string path)
        {
            return path.SilentDelete(out _);
        }

        /// <summary>
        /// As SilentDelete; wasInUse tells that the file could not be deleted because it is open.
        /// </summary>
        public static bool SilentDelete(this string path, out bool wasInUse)
        {
            wasInUse = false;
            try
            {
                File.Delete(path);
                return true;
            }
            catch (IOException)
            {
                wasInUse = true;
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
