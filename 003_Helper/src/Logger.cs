using System.IO;
using AvSrvEngine.Util;

namespace Helper
{
    /// <summary>
    /// The client's log, helper.log in ProgramDataFolder, written through the service's Log class.
    /// </summary>
    public static class Logger
    {
        static readonly Log log = new Log(Path.Combine(Helper.ProgramDataFolder, "helper.log"));

        /// <param name="error">marks the line as an error</param>
        public static void AppendLine(string message, string category, bool error = false)
        {
            log.Write(error ? "Error: " + message : message, category);
        }
    }
}
