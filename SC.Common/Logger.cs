/*
 * Each message becomes one line starting with the timestamp, the level and the managed thread id,
 * appended to the file for the current local date. The file is opened and closed on every call.
 * One lock guards both the folder and the append, so lines from different threads do not mix.
 * Before SetLogDirectory is called, lines that cannot reach the temp folder are dropped.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace SC.Common
{
    /// <summary>
    /// Process-wide text logger. Each day gets its own file, sccomm-yyyy-MM-dd.txt, in the log
    /// folder; a message given no arguments is written as it is.
    /// </summary>
    public sealed class Logger
    {
        private static readonly Logger _instance = new Logger();
        private readonly object _syncRoot = new object();
        private string _logDirectory = Path.Combine(Path.GetTempPath(), "sccomm");

        private Logger()
        {
        }

        public static Logger Instance
        {
            get { return _instance; }
        }

        public void SetLogDirectory(string dir)
        {
            lock (_syncRoot)
            {
                // The folder is created first, so if creation fails the call throws and the old
                // folder stays in use.
                Directory.CreateDirectory(dir);
                _logDirectory = dir;
            }
        }

        public void Trace(string format, params object[] args)
        {
            Write("TRACE", null, format, args);
        }

        public void Debug(string format, params object[] args)
        {
            Write("DEBUG", null, format, args);
        }

        public void Info(string format, params object[] args)
        {
            Write("INFO", null, format, args);
        }

        public void Warn(string format, params object[] args)
        {
            Write("WARN", null, format, args);
        }

        public void Error(string format, params object[] args)
        {
            Write("ERROR", null, format, args);
        }

        public void Error(Exception exception, string format, params object[] args)
        {
            Write("ERROR", exception, format, args);
        }

        private void Write(string level, Exception exception, string format, object[] args)
        {
            // With no arguments, braces in the message are kept as written; with arguments, a
            // malformed format throws FormatException to the caller.
            string message = args == null || args.Length == 0 ? format : string.Format(format, args);
            StringBuilder line = new StringBuilder();
            line.AppendFormat("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] [{2}] {3}", DateTime.Now, level, Thread.CurrentThread.ManagedThreadId, message);
            // The exception, with its stack trace, is skipped when the message already contains
            // its Message; e.g. Error(ex, "Save failed: {0}", ex.Message) writes it only once.
            if (exception != null && (message == null || !message.Contains(exception.Message)))
            {
                line.Append(" ").Append(exception);
            }
            line.AppendLine();

            lock (_syncRoot)
            {
                try
                {
                    // The date is read again here rather than taken from the timestamp, so a line
                    // written across midnight can land in the next day's file.
                    File.AppendAllText(Path.Combine(_logDirectory, string.Format("sccomm-{0:yyyy-MM-dd}.txt", DateTime.Now)), line.ToString(), Encoding.UTF8);
                }
                catch (IOException)
                {
                    // A log line that cannot be written is dropped rather than failing the caller.
                }
            }
        }
    }
}
