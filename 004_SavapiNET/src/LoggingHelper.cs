using System;
using System.IO;

namespace SavapiNET
{
    /// <summary>
    /// Trace log of the wrapper, appended to savapi.log in the temporary folder once opened
    /// </summary>
    public static class LoggingHelper
    {
        private static readonly object logLock = new object();
        private static StreamWriter writer;

        public static void OpenLogger()
        {
            lock (logLock)
            {
                if (writer == null)
                    writer = new StreamWriter(new FileStream(Path.Combine(Path.GetTempPath(), "savapi.log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
            }
        }

        public static void TraceMessage(string message)
        {
            lock (logLock)
                writer?.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1}", DateTime.Now, message);
        }
    }

    public static class EventHandlerExtensions
    {
        /// <summary>
        /// Raises the event if anyone listens; a handler's exception is traced, never passed on, since
        /// events are raised from the engine's threads
        /// </summary>
        public static void SafeInvoke<T>(this EventHandler<T> handler, object sender, T e)
        {
            try
            {
                handler?.Invoke(sender, e);
            }
            catch (Exception ex)
            {
                LoggingHelper.TraceMessage("Event handler failed: " + ex);
            }
        }
    }
}
