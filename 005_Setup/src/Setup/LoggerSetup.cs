/*
 * Writes timestamped log text to one file and, optionally, the console, through process-wide
 * static state. Open records the path, rotates the file past 1 MB and appends a header. Only a
 * successful header write enables file output, which each Write overload checks. Every writer
 * clears and refills the one shared StringBuilder, so calls are expected one at a time. Close
 * writes a footer and resets the state, so Open must run again before more text reaches the file.
 * Write errors never propagate; they appear on the console only when console output is on.
 */
using System;
using System.IO;
using System.Text;

namespace Setup
{
    public static class LoggerSetup
    {
        /// <summary>
        /// Shared scratch buffer; its contents are valid only until the next call clears it.
        /// </summary>
        static StringBuilder sb = new StringBuilder(1024);
        static string logFilePath = null;
        static bool consoleOutput = false;
        static bool isWriterOpen = false;


        /// <summary>
        /// Opens the log file at the given path and appends to it. If the existing file
        /// is larger than 1 MB it is copied to a numbered file and cleared first.
        /// </summary>
        /// <param name="logFilePath">Path to the log file that logger writes</param>
        public static bool Open(string logFilePath, bool consoleOutput = false)
        {
            sb.Length = 0;

            sb.AppendLine("----------------------------------------------------------------------");
            sb.AppendFormat("Date: {0} {1}", DateTime.Now, Environment.NewLine);
            sb.AppendLine("----------------------------------------------------------------------");

            LoggerSetup.logFilePath = logFilePath;
            LoggerSetup.consoleOutput = consoleOutput;

            if (LoggerSetup.consoleOutput)
                Console.Write(sb);

            // Rotation is best-effort: any exception here is swallowed, and the header is then
            // appended to the existing, oversized file.
            if (File.Exists(logFilePath))
            {
                try
                {
                    long length;
                    using (FileStream fs = File.Open(LoggerSetup.logFilePath, FileMode.Open, FileAccess.Read))
                    {
                        length = fs.Length;
                    }
                    if (length > 1048576) // 1mb
                    {
                        var file = Path.GetFileNameWithoutExtension(logFilePath);
                        var ext = Path.GetExtension(logFilePath);

                        // Matches names that start with the log's base name and end with its
                        // extension, e.g. setup.log, setup1.log and setup3.log for setup.log.
                        string[] logFiles = Directory.GetFiles(Path.GetDirectoryName(LoggerSetup.logFilePath), file + "*" + ext);
                        int no = 0;
                        foreach (var item in logFiles)
                        {
                            // Walks left over digits before the last dot and parses them. For
                            // setup3.log the digits "3" give 3. For setup.log the parsed text is
                            // empty and TryParse skips it. With setup1.log and setup3.log present,
                            // no ends at 3 and the copy goes to setup4.log.
                            int index = item.LastIndexOf('.') - 1;
                            for (; char.IsNumber(item[index]); index--) ;

                            var n = item.Substring(index + 1);
                            var nn = n.Remove(n.IndexOf('.'));
                            int i = 0;
                            if (int.TryParse(nn, out i))
                            {
                                if (no < i)
                                    no = i;
                            }
                        }

                        ++no;

                        var newFileName = Path.GetDirectoryName(LoggerSetup.logFilePath) + "\\" + file + no.ToString() + ext;

                        // Copies then empties rather than moving, so the original path stays the
                        // live log; true lets an existing numbered file be overwritten.
                        File.Copy(LoggerSetup.logFilePath, newFileName, true);
                        File.WriteAllText(LoggerSetup.logFilePath, string.Empty);
                    }
                }
                catch { }
            }

            try
            {
                // If this append fails, file output stays off and every later Write reaches only
                // the console.
                File.AppendAllText(LoggerSetup.logFilePath, sb.ToString(), Encoding.UTF8);
                LoggerSetup.isWriterOpen = true;
            }
            catch(Exception ex)
            {
                LoggerSetup.isWriterOpen = false;
                if (LoggerSetup.consoleOutput)
                    Console.WriteLine("Logger error: {0}", ex.Message);
            }

            return LoggerSetup.isWriterOpen;

        }

        /// <summary>
        /// Timestamped form of ex.ToString(), so the stack trace is included; ex must not be null.
        /// </summary>
        public static void Write(Exception ex)
        {
            Write(ex.ToString(), false);
        }

        /// <summary>
        /// Writes the message, then args joined with ", " with the trailing separator trimmed, e.g.
        /// "Start", {"a","b"} gives "Start Argument list: a, b". An empty array gives "Start Argument
        /// list: No parameter".
        /// </summary>
        public static void Write(string message, string[] args, bool noTimeStamp = false)
        {
            // args must not be null, or the foreach throws before anything is written.
            StringBuilder stb = new StringBuilder(message + " Argument list: ");
            foreach (string arg in args)
            {
                stb.Append(arg);
                stb.Append(", ");
            }

            if (args.Length != 0)
                stb.Length -= 2;
            else
                stb.Append("No parameter");

            Write(stb.ToString(), noTimeStamp);
        }


        /// <summary>
        /// Writes simple text in the following format: [Date][text]\n
        /// </summary>
        /// <param name="text">Text to write</param>
        public static void Write(string text, bool noTimeStamp = false)
        {
            LoggerSetup.sb.Length = 0;

            if (noTimeStamp)
            {
                LoggerSetup.sb.AppendLine(text);
            }
            else
            {
                LoggerSetup.sb.AppendFormat("[{0}] {1}{2}", DateTime.Now, text, Environment.NewLine);
            }

            if (LoggerSetup.consoleOutput)
                Console.Write(LoggerSetup.sb);

            try
            {
                // Without a successful Open the text is dropped unless console output is on. A
                // failed append leaves isWriterOpen true, so the next write tries again.
                if (LoggerSetup.isWriterOpen)
                    File.AppendAllText(LoggerSetup.logFilePath, LoggerSetup.sb.ToString(), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                if (LoggerSetup.consoleOutput)
                    Console.WriteLine("Logger error: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Error block: a dashed header with time and message, then the description, then a dashed
        /// separator.
        /// </summary>
        public static void Write(string message, string description)
        {
            LoggerSetup.sb.Length = 0;
            LoggerSetup.sb.AppendFormat("--------Error [{0}] {1}{2}", DateTime.Now, message, Environment.NewLine);
            LoggerSetup.sb.AppendFormat("{0}{1}", description, Environment.NewLine);
            LoggerSetup.sb.AppendLine("----------------------------------------");

            if (LoggerSetup.consoleOutput)
                Console.Write(LoggerSetup.sb);

            try
            {
                if (LoggerSetup.isWriterOpen)
                    File.AppendAllText(LoggerSetup.logFilePath, LoggerSetup.sb.ToString(), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                if (LoggerSetup.consoleOutput)
                    Console.WriteLine("Logger error: {0}", ex.Message);
            }
        }



        /// <summary>
        /// The exception section and its separator are added for any non-null exceptionMessage,
        /// including an empty string.
        /// </summary>
        public static void Write(string file, int line, string text, string exceptionMessage = null)
        {
            LoggerSetup.sb.Length = 0;
            LoggerSetup.sb.AppendFormat("--------[{0}] {1} Line: {2} Message --> {3}{4}", DateTime.Now, file, line, text, Environment.NewLine);

            if (exceptionMessage != null)
            {
                LoggerSetup.sb.AppendLine("Exception");
                LoggerSetup.sb.AppendFormat("{0}{1}", exceptionMessage, Environment.NewLine);
                LoggerSetup.sb.AppendLine("----------------------------------------");
            }

            if (LoggerSetup.consoleOutput)
                Console.Write(LoggerSetup.sb);

            try
            {
                if (LoggerSetup.isWriterOpen)
                    File.AppendAllText(LoggerSetup.logFilePath, LoggerSetup.sb.ToString(), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                if (LoggerSetup.consoleOutput)
                    Console.WriteLine("Logger error: {0}", ex.Message);
            }
        }

        /// <summary>
        /// The footer goes through Write while the state is still set, so it reaches the file only
        /// if the log is open. Afterwards logFilePath is null and file output is off until the next
        /// Open.
        /// </summary>
        public static void Close()
        {
            Write("----------------------------------------------------------------------", true);
            Write("Closing log file...");
            Write("----------------------------------------------------------------------", true);
            sb.Length = 0;
            logFilePath = null;
            LoggerSetup.consoleOutput = false;
            LoggerSetup.isWriterOpen = false;
        }

        /// <summary>
        /// Gets a value indicating whether writer open.
        /// </summary>
        /// <value><see langword="true"/> if writer open; <see langword="false"/> otherwise.</value>
        public static bool IsOpen
        {
            get { return LoggerSetup.isWriterOpen; }
            // Setting false stops file output without closing. Setting true only affects the file
            // once Open has set logFilePath.
            set { LoggerSetup.isWriterOpen = value; }
        }
    }
}
