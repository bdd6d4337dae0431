/*
 * Writes a text log to one file, echoing each entry to the console when asked, and rotates the
 * file once it passes MaxLogSize. The constructor appends a session header and marks the session
 * open only if that write succeeds. Every Write overload and Close then work under the static Sync
 * lock: each rebuilds the shared _buffer for one entry, appends it as UTF-8 and adds its length to
 * _logSize. When _logSize exceeds MaxLogSize, SplitLog copies the file to the next numbered name
 * and empties it; Dispose and the finalizer both end the session through Close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AvSrvEngine.Util
{
    /// <summary>
    /// Loggin class, write to log file.
    /// </summary>
    public class Log : IDisposable
    {
        #region  Constructor

        /// <summary>
        /// Start logging session.
        /// </summary>
        /// <param name="logFilePath">Path to log file on disk.</param>
        /// <param name="consoleOutput">Write log session directly to console.</param>
        public Log(string logFilePath, bool consoleOutput = false)
        {
            // Builds the session header in the shared buffer: a rule line, the start time with the
            // file path, and a second rule line.
            _buffer.Length = 0;
            _buffer.AppendLine("===============================================================================================");
            _buffer.AppendFormat("[{0}] Logging session started: {1}", DateTime.Now, logFilePath);
            _buffer.AppendLine();
            _buffer.AppendLine("_______________________________________________________________________________________________");


            _logFile = logFilePath;
            _isConsole = consoleOutput;
            if (_isConsole)
                Console.Write(_buffer);

            FileInfo logFile = new FileInfo(_logFile);
            // Starts the size count from the existing file, so an old log already over MaxLogSize
            // is rotated by SplitLog before the header is added; a missing file starts at zero.
            _logSize = logFile.Exists ? (int)logFile.Length : 0;

            if(File.Exists(logFilePath))
                SplitLog(MaxLogSize);

            // IsOpen becomes true only when the header is written; on failure it stays false, so
            // every Write returns at once and nothing more reaches the file.
            try
            {
                File.AppendAllText(_logFile, _buffer.ToString(), Encoding.UTF8);
                IsOpen = true;
            }
            catch (Exception ex)
            {
                if (_isConsole)
                    Console.WriteLine("Writting to log failed: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Destuctor will destroy the log session and release all used resources.
        /// </summary>
        ~Log()
        {
            // Runs Close only while the session is open, so a log that was closed or never opened
            // gets no second footer.
            if (IsOpen)
                Close();
        }

        #endregion

        #region Properties
        /// <summary>
        /// Get flag if logging session is open.
        /// </summary>
        public bool IsOpen { get; private set; }

        /// <summary>
        /// Get log content.
        /// </summary>
        public string LogText
        {
            get
            {
                try
                {
                    // Returns null once the session is closed or if it never opened; while open it
                    // reads the whole current file, which after a split holds only text written
                    // since the split.
                    if (!IsOpen)
                        return null;

                    lock (this)
                    {
                        return File.ReadAllText(_logFile);
                    }
                }
                catch (Exception ex)
                {
                    // Read errors come back as text instead of being thrown, so while the log is
                    // open callers always get a string.
                    return "Log text can't be retrieved. Exception occured while reading log file: " + _logFile + "; " + ex;
                }
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Close logging session.
        /// </summary>
        public void Close()
        {
            string info = "_______________________________________________________________________________________________\r\n" +
                        "Closed session for: " + _logFile + "\r\n" +
                        "===============================================================================================";
            // Holds Sync like the writers, so no entry is appended after the footer.
            lock (Sync)
            {
                try
                {
                    File.AppendAllText(_logFile, info);
                    // IsOpen goes false only after the footer is appended; if the append throws,
                    // the exception is swallowed and the session stays open.
                    IsOpen = false;
                    return;
                }
                catch { return; }
            }

        }

        /// <summary>
        /// Dispose of log file
        /// </summary>
        public void Dispose()
        {
            // Dispose(true) runs Close, and SuppressFinalize keeps the finalizer from running
            // Close a second time.
            Dispose(true);
            GC.SuppressFinalize(this);
    }

        /// <summary>
        /// Write exception.
        /// </summary>
        /// <param name="ex">Exception object.</param>
        public void Write(Exception ex)
        {
            // ex.ToString() carries the exception type, message and stack trace, written as one
            // timestamped entry.
            Write(ex.ToString());
        }

        /// <summary>
        /// Write parameters array (args).
        /// </summary>
        /// <param name="message">Message to output as title.</param>
        /// <param name="args">Arguments in array as string.</param>
        public void Write(string message, string[] args, bool noTimeStamp = false)
        {
            // This check only spares building the string; the Write called at the end checks
            // IsOpen again under Sync.
            if (!IsOpen)
                return;

            // The message is the title, e.g. "Started with params" and {"a","b"} give "Started
            // with params: a, b".
            StringBuilder builder = new StringBuilder(message + ": ");
            foreach (string s in args)
            {
                builder.Append(s);
                builder.Append(", ");

            }

            // An empty array yields "message: None".
            if (args.Length > 0)
            {
                // Drops the trailing ", " after the last argument.
                builder.Length = builder.Length - 2;
            }
            else
                builder.Append("None");
            Write(builder.ToString(), noTimeStamp);
        }

        /// <summary>
        /// Write string to log.
        /// </summary>
        /// <param name="text">String to write.</param>
        public void Write(string text, bool noTimeStamp = false)
        {
            // Sync is static, so entries from every Log instance are serialized, and the shared
            // _buffer is rebuilt only while the lock is held.
            lock (Sync)
            {
                if (!IsOpen)
                    return;

                _buffer.Length = 0;
                // With noTimeStamp the text is written as is plus a line break; otherwise it gets
                // the local time in brackets, e.g. "[<time>] Started".
                if (noTimeStamp)
                {
                    _buffer.AppendLine(text);
                }
                else
                {
                    _buffer.AppendFormat("[{0}] {1}{2}", DateTime.Now, text, Environment.NewLine);
                }

                if (_isConsole)
                    Console.Write(_buffer);

                try
                {

                    File.AppendAllText(_logFile, _buffer.ToString(), Encoding.UTF8);
                    // _logSize grows by the entry's character count; crossing MaxLogSize after
                    // this append makes SplitLog move the whole file, this entry included, to a
                    // numbered copy.
                    _logSize += _buffer.Length;
                    if (_logSize > MaxLogSize)
                        SplitLog(MaxLogSize);

                }
                catch (Exception ex)
                {
                    // A failed append is reported only on the console when console output is on;
                    // the entry is dropped and _logSize is left unchanged.
                    if (_isConsole)
                        Console.WriteLine("Writting to log failed: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Write string to log as thread
        /// </summary>
        /// <param name="text">String to write.</param>
        /// <param name="token">cancel token</param>
        public void WriteThread(string text, CancellationToken token, bool noTimeStamp = false)
        {
            // The entry is written on a task-pool thread and the call returns at once; the token
            // only stops the task if it is cancelled before it starts, and the entry's place among
            // other writes depends on when the task takes Sync.
            Task.Factory.StartNew(() => {
                lock (Sync)
                {
                    if (!IsOpen)
                        return;

                    _buffer.Length = 0;
                    if (noTimeStamp)
                    {
                        _buffer.AppendLine(text);
                    }
                    else
                    {
                        _buffer.AppendFormat("[{0}] {1}{2}", DateTime.Now, text, Environment.NewLine);
                    }

                    if (_isConsole)
                        Console.Write(_buffer);

                    try
                    {

                        File.AppendAllText(_logFile, _buffer.ToString(), Encoding.UTF8);
                        _logSize += _buffer.Length;
                        if (_logSize > MaxLogSize)
                            SplitLog(MaxLogSize);

                    }
                    catch (Exception ex)
                    {
                        if (_isConsole)
                            Console.WriteLine("Thread Writting to log failed: {0}", ex.Message);
                    }
                }
            }, token);
        }

        /// <summary>
        /// Write message with additional description.
        /// </summary>
        /// <param name="message">Message to write.</param>
        /// <param name="description">Description of message.</param>
        public void Write(string message, string description)
        {
            lock (Sync)
            {
                if (!IsOpen)
                    return;

                _buffer.Length = 0;
                // Produces three lines: "[time] message: ", the description indented by a tab, and
                // a dashed separator.
                _buffer.AppendFormat("[{0}] {1}: {2}", DateTime.Now, message, Environment.NewLine);
                _buffer.AppendFormat("\t{0}{1}", description, Environment.NewLine);
                _buffer.AppendLine("   -------------------------------");

                if (_isConsole)
                    Console.Write(_buffer);

                try
                {
                    File.AppendAllText(_logFile, _buffer.ToString(), Encoding.UTF8);
                    _logSize += _buffer.Length;
                    if (_logSize > MaxLogSize)
                        SplitLog(MaxLogSize);
                }
                catch (Exception ex)
                {
                    if (_isConsole)
                        Console.WriteLine("Writting to log failed: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Write message with additional description.
        /// </summary>
        /// <param name="file">File name where logging occured.</param>
        /// <param name="line">Line of ocurance.</param>
        /// <param name="text">Text to add to log.</param>
        /// <param name="exceptionMessage">Message from exception.</param>
        public void Write(string file, int line, string text, string exceptionMessage = null)
        {
            lock (Sync)
            {
                if (!IsOpen)
                    return;

                _buffer.Length = 0;
                _buffer.AppendFormat("[{0}] {1} at line {2}: {3}{4}", DateTime.Now, file, line, text, Environment.NewLine);
                if (exceptionMessage != null)
                {
                    _buffer.AppendLine("   ------ Exception message ------");
                    _buffer.AppendFormat("\t{0}{1}", exceptionMessage, Environment.NewLine);
                    _buffer.AppendLine("   -------------------------------");
                }

                if (_isConsole)
                    Console.Write(_buffer);

                try
                {

                    File.AppendAllText(_logFile, _buffer.ToString(), Encoding.UTF8);
                    _logSize += _buffer.Length;
                    if (_logSize > MaxLogSize)
                        SplitLog(MaxLogSize);

                }
                catch (Exception ex)
                {
                    if (_isConsole)
                        Console.WriteLine("Writting to log failed: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Split log into two or more parts in same folder where log fisk reside. Log file will be without specification and other will be with index [logFileName + index + extension]
        /// </summary>
        private void SplitLog(int size)
        {
            try
            {

                // Rotates only when the tracked size is above the given limit; both callers pass
                // MaxLogSize.
                if (_logSize > size)
                {
                    string fileName = Path.GetFileNameWithoutExtension(_logFile);
                    string ext = Path.GetExtension(_logFile);
                    // Matches every file in the log's directory whose name starts with the log's
                    // base name, so the live log and its numbered copies are all found.
                    string[] files = Directory.GetFiles(Path.GetDirectoryName(Path.GetFullPath(_logFile)), fileName + "*");

                    int max = 0;
                    foreach (string f in files)
                    {
                        // The digits just before the last dot are taken as a file's index: with
                        // "app.log", "app2.log" gives 2, while "app.log" itself yields an empty
                        // string that fails to parse and counts as 0.
                        int i = f.LastIndexOf('.') - 1;

                        for (; char.IsNumber(f[i]);)
                            i--;

                        string newFileByIndex = f.Substring(i + 1);
                        string index = newFileByIndex.Remove(newFileByIndex.IndexOf('.'));
                        int find = 0;
                        int.TryParse(index, out find);

                        if (max < find)
                            max = find;
                    }

                    // The copy gets the highest index plus one, so with app2.log present it
                    // becomes app3.log; the live file is then emptied and _logSize reset, and any
                    // exception on the way is swallowed.
                    max++;
                    string newFilePath = Path.GetDirectoryName(Path.GetFullPath(_logFile)) + "\\" + fileName + max.ToString() + ext;
                    File.Copy(_logFile, newFilePath, true);
                    File.WriteAllText(_logFile, string.Empty);
                    _logSize = 0;
                }
            }
            catch { }
        }
        #endregion

        #region Inner
        private const int MaxLogSize = 1024 * 1024; // One megabyte
        /// <summary>
        /// Only disposing == true closes the log; the finalizer calls Close directly instead of
        /// this method.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }
        }


        /// <summary>
        /// One lock object shared by all instances, taken by Close and by every write path.
        /// </summary>
        private static object Sync = new object();
        private string _logFile;
        /// <summary>
        /// Reused for each entry and reset at the start of every write, so its content is only
        /// meaningful while Sync is held.
        /// </summary>
        private StringBuilder _buffer = new StringBuilder(1024);
        private bool _isConsole = false;
        /// <summary>
        /// Estimated file length: starts from the file's byte length, grows by characters written,
        /// and returns to zero on rotation.
        /// </summary>
        private int _logSize = 0;
        #endregion
    }
}
