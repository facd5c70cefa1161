// Stand-in for Enterprise Library Logging (Microsoft.Practices.EnterpriseLibrary.Logging), which no
// registry serves. It holds only the members the project calls. With a "loggingConfiguration"
// section (LoggingConfiguration.cs) entries go to the listeners of their categories; without one,
// each entry is one text line in the file named by the appSetting "Logging.FilePath", or on
// standard error without that.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    public class LogEntry
    {
        public LogEntry()
        {
            Categories = new List<string>();
            Severity = TraceEventType.Information;
            Priority = -1;
            TimeStamp = DateTime.UtcNow;
            Win32ThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId.ToString();
        }

        public ICollection<string> Categories { get; set; }
        public TraceEventType Severity { get; set; }
        public string Message { get; set; }
        public int Priority { get; set; }
        public int EventId { get; set; }
        public DateTime TimeStamp { get; set; }
        public string Win32ThreadId { get; set; }
    }

    public class LogWriter : IDisposable
    {
        private readonly string path;
        private readonly object sync = new object();
        private readonly Configuration.LoggingSettings settings;

        public LogWriter(string path)
        {
            this.path = path;
        }

        /// <summary>A writer that hands each entry to the listeners of its categories, as configured.</summary>
        public LogWriter(Configuration.LoggingSettings settings)
        {
            this.settings = settings;
        }

        public bool IsLoggingEnabled()
        {
            // Always true in this stub. The library's writer answers from its configured filters.
            return true;
        }

        public void Write(LogEntry entry)
        {
            if (settings != null)
            {
                settings.Write(entry);
                return;
            }
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} [{2}] {3}", entry.TimeStamp.ToLocalTime(),
                entry.Severity, string.Join(",", entry.Categories), entry.Message);
            lock (sync)
            {
                if (string.IsNullOrEmpty(path))
                    Console.Error.WriteLine(line);
                else
                    File.AppendAllText(path, line + Environment.NewLine);
            }
        }

        public void Dispose()
        {
        }
    }

    public class LogWriterFactory
    {
        public LogWriter Create()
        {
            var settings = ConfigurationManager.GetSection(Configuration.LoggingSettings.SectionName) as Configuration.LoggingSettings;
            return settings != null ? new LogWriter(settings) : new LogWriter(ConfigurationManager.AppSettings["Logging.FilePath"]);
        }
    }

    public static class Logger
    {
        private static LogWriter writer;

        public static LogWriter Writer
        {
            // Builds a writer from configuration on first use. The library's Logger.Writer throws
            // until SetLogWriter has been called.
            get { return writer ?? (writer = new LogWriterFactory().Create()); }
        }

        public static void SetLogWriter(LogWriter logWriter, bool throwIfSet = true)
        {
            if (throwIfSet && writer != null)
                throw new InvalidOperationException("The log writer is already set.");
            writer = logWriter;
        }

        public static bool IsLoggingEnabled()
        {
            return Writer.IsLoggingEnabled();
        }

        public static void Write(LogEntry entry)
        {
            Writer.Write(entry);
        }

        public static void Write(object message, string category, int priority, int eventId, TraceEventType severity)
        {
            var entry = new LogEntry { Message = Convert.ToString(message), Priority = priority, EventId = eventId, Severity = severity };
            entry.Categories.Add(category);
            Writer.Write(entry);
        }
    }
}
