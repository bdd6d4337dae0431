using System;
using System.IO;
using System.Linq;

namespace AvSrvEngine.Util
{
    /// <summary>
    /// Static shared Logger class.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Start logging session.
        /// </summary>
        /// <param name="logFilePath">Path to log file on disk.</param>
        /// <param name="consoleOutput">Write log session directly to console.</param>
        public static void Open(string logFilePath, bool consoleOutput = false)
        {
            // Replaces any earlier session without closing it, so the earlier file gets no footer
            // until its finalizer runs.
            _log = new Log(logFilePath, consoleOutput);
        }

        /// <summary>
        /// Write exception to logging session.
        /// </summary>
        /// <param name="ex">Exception to write.</param>
        public static void Write(Exception ex)
        {
            // Each wrapper returns early when no session exists, so calls made before Open are
            // silently dropped.
            if (!IsOpen)
                return;

            // Locks the Log instance; Log.Write then also takes its own static Sync, so both locks
            // are always taken in the same order.
            lock (_log)
            {
                _log.Write(ex.ToString());
            }
        }

        /// <summary>
        /// Write parameters array to logging session.
        /// </summary>
        /// <param name="message">Message to output as title.</param>
        /// <param name="args">Arguments in array as string.</param>
        public static void Write(string message, string[] args, bool noTimeStamp = false)
        {
            if (!IsOpen)
                return;

            lock (_log)
            {
                _log.Write(message, args, noTimeStamp);
            }
        }

        /// <summary>
        /// Write text to logging session.
        /// </summary>
        /// <param name="text">Text string to write.</param>
        public static void Write(string text, bool noTimeStamp = false)
        {
            if (!IsOpen)
                return;

            lock (_log)
            {
                _log.Write(text, noTimeStamp);
            }
        }

        /// <summary>
        /// Write message with additinal description to logging session.
        /// </summary>
        /// <param name="message">Message to write.</param>
        /// <param name="description">Description string.</param>
        public static void Write(string message, string description)
        {
            if (!IsOpen)
                return;

            lock (_log)
            {
                _log.Write(message, description);
            }
        }

        /// <summary>
        /// Write message with additional description.
        /// </summary>
        /// <param name="file">File name where logging occured.</param>
        /// <param name="line">Line of ocurance.</param>
        /// <param name="text">Text to add to log.</param>
        /// <param name="exceptionMessage">Message from exception.</param>
        public static void Write(string file, int line, string text, string exceptionMessage = null)
        {
            if (!IsOpen)
                return;

            lock (_log)
            {
                _log.Write(file, line, text, exceptionMessage);
            }
        }

        /// <summary>
        /// Close logging session.
        /// </summary>
        public static void Close()
        {
            // A session that never opened, or whose header failed, is not closed again here.
            if (!IsOpen)
                return;

            lock (_log)
            {
                _log.Close();
            }
        }

        /// <summary>
        /// Get flag if logging session is open.
        /// </summary>
        public static bool IsOpen { get { return _log == null ? false : _log.IsOpen; } }

        /// <summary>
        /// Get log text.
        /// </summary>
        public static string LogText
        {
            get
            {
                // Returns an empty string, not null, when no session is open.
                if (!IsOpen)
                    return string.Empty;

                return _log.LogText;
            }
        }

        #region Inner
        private static Log _log;
        #endregion

    }
}
