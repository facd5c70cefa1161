/*
 * Sends application log messages through the Enterprise Library static Logger, tagging each entry
 * with a category and a TraceEventType severity. One lazily created ErrorLogger installs the
 * configured log writer in its constructor. Every public helper builds a LogEntry and ends in
 * WriteEntry, which holds a mutex around each write. ErrorLogTraceWriter adapts a TextWriter onto
 * that logger, turning buffered lines and WriteLine calls into verbose debug entries.
 */
using Microsoft.Practices.EnterpriseLibrary.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Threading;

namespace ErrorLog
{
    public class ErrorLogger
    {
        private static readonly string CATEGORY_EXCEPTION = "Exception";
        private static readonly string CATEGORY_DEBUGGING = "DebugMessage";
        private static readonly string CATEGORY_CRASH = "Crash";
        /// <summary>
        /// Created unowned and shared by every write on this instance, so only one Logger.Write
        /// runs at a time.
        /// </summary>
        private Mutex streamPosMutex;
        private static readonly int MUTEX_TIMEOUT = 5000; // ms; after this, assume bug (or deadlock)
        private static ErrorLogger theLogger = null;

        /// <summary>
        /// The first call constructs the instance, which also configures the static Logger; later
        /// calls return that same object.
        /// </summary>
        public static ErrorLogger GetLogger()
        {
            if (theLogger == null)
            {
                theLogger = new ErrorLogger();
            }

            return theLogger;
        }

        private ErrorLogger()
        {
            // Logger.SetLogWriter is called with false so it does not throw when a writer is
            // already set.
            streamPosMutex = new Mutex(false);

            // hook it up to the config values
            Logger.SetLogWriter(new LogWriterFactory().Create(), false);
        }

        public void WriteEntry(LogEntry entry)
        {
            // Tracks ownership so the finally block releases only a mutex this thread acquired;
            // ReleaseMutex from a non-owning thread throws.
            bool gotMutex = false;
            try
            {
                // If the wait exceeds MUTEX_TIMEOUT, WaitOne returns false and the entry is
                // dropped without any error.
                if (streamPosMutex.WaitOne(MUTEX_TIMEOUT))
                {
                    gotMutex = true;
                    LogWriter writer = Logger.Writer;

                    Logger.Write(entry);
                }
            }
            finally
            {
                if (gotMutex)
                {
                    streamPosMutex.ReleaseMutex();
                }
            }
        }

        public void WriteException(Exception ex)
        {
            LogEntry entry = new LogEntry();
            entry.Categories.Add(CATEGORY_EXCEPTION);
            entry.Severity = TraceEventType.Error;
            // ex.ToString() puts the type, message and stack trace into the log.
            entry.Message = ex.ToString();

            WriteEntry(entry);
        }

        public void WriteExceptionAndShowMessageBox(Exception ex, string msg)
        {
            this.WriteException(ex);

            // Only msg reaches the user; the exception details go to the log alone.
            string message = string.Format("An application error occurred.  See log files for more details:\n\n   {0}", msg);
            MessageBox.Show(message, "Exception handled", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        public void WriteErrorMessage(string message)
        {
            LogEntry entry = new LogEntry();
            entry.Categories.Add(CATEGORY_DEBUGGING);
            entry.Severity = TraceEventType.Error;
            entry.Message = message;

            WriteEntry(entry);
        }

        public void WriteErrorMessageFormat(string format, params object[] args)
        {
            // A bad format string or too few args throws FormatException here, before anything is
            // logged.
            string message = string.Format(format, args);
            WriteErrorMessage(message);
        }


        /// <summary>
        /// A call with only a string binds to the string overload, so braces in a plain message are
        /// never parsed as format items.
        /// </summary>
        public void WriteWarningMessage(string format, params object[] args)
        {
            WriteWarningMessage(string.Format(format, args));
        }

        public void WriteWarningMessage(string message)
        {
            LogEntry entry = new LogEntry();
            entry.Categories.Add(CATEGORY_DEBUGGING);
            entry.Severity = TraceEventType.Warning;
            entry.Message = message;

            WriteEntry(entry);
        }

        public void WriteInfoMessage(string format, params object[] args)
        {
            WriteInfoMessage(string.Format(format, args));
        }

        public void WriteInfoMessage(string message)
        {
            LogEntry entry = new LogEntry();
            entry.Categories.Add(CATEGORY_DEBUGGING);
            entry.Severity = TraceEventType.Information;
            entry.Message = message;

            WriteEntry(entry);
        }

        public void WriteDebugMessage(string format, params object[] args)
        {
            WriteDebugMessage(string.Format(format, args));
        }

        public void WriteDebugMessage(string message)
        {
            LogEntry entry = new LogEntry();
            entry.Categories.Add(CATEGORY_DEBUGGING);
            entry.Severity = TraceEventType.Verbose;
            entry.Message = message;

            WriteEntry(entry);
        }

        /// <summary>
        /// Crash entries are the only ones given Critical severity, under the Crash category.
        /// </summary>
        public void WriteCrash(Exception ex)
        {
            LogEntry entry = new LogEntry();
            entry.Categories.Add(CATEGORY_CRASH);
            entry.Severity = TraceEventType.Critical;
            entry.Message = ex.ToString();

            WriteEntry(entry);
        }

        public void WriteCrash(string message)
        {
            LogEntry entry = new LogEntry();
            entry.Categories.Add(CATEGORY_CRASH);
            entry.Severity = TraceEventType.Critical;
            entry.Message = message;

            WriteEntry(entry);
        }

        /// <summary>
        /// The category is passed through unchecked, so it must match a category in the logging
        /// configuration to be routed.
        /// </summary>
        public void Write(string category, TraceEventType level, string message)
        {
            LogEntry entry = new LogEntry();
            entry.Categories.Add(category);
            entry.Severity = level;
            entry.Message = message;

            WriteEntry(entry);
        }
    }

    public class ErrorLogTraceWriter : TextWriter
    {
        private ErrorLogger errorLog;
        private StringBuilder buffer = new StringBuilder();

        public ErrorLogTraceWriter(ErrorLogger errorLog)
        {
            this.errorLog = errorLog;
        }

        /// <summary>
        /// Any code that reads Encoding gets NotImplementedException.
        /// </summary>
        public override Encoding Encoding
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Characters collect until '\r', which logs the buffer as one debug entry and clears it;
        /// text with no '\r' stays buffered. With "ab\r\ncd\r\n", "ab" is logged, the '\n' begins
        /// the next buffer, and then "\ncd" is logged.
        /// </summary>
        public override void Write(char value)
        {
            if (value == '\r')
            {
                errorLog.WriteDebugMessage(buffer.ToString());
                buffer.Clear();
            }
            else
            {
                buffer.Append(value);
            }
        }

        /// <summary>
        /// Bypasses the buffer, logging value directly and leaving any pending characters
        /// unflushed.
        /// </summary>
        public override void WriteLine(string value)
        {
            errorLog.WriteDebugMessage(value);
        }
    }
}
