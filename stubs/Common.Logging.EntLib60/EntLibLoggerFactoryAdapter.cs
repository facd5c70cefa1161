// Stand-in for Common.Logging.EntLib60, which no registry serves: Common.Logging loggers that write
// through Enterprise Library Logging, each entry in the category named by the logger's name.
using System;
using System.Diagnostics;
using Common.Logging;
using Common.Logging.Factory;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Common.Logging.EntLib
{
    public class EntLibLoggerFactoryAdapter : AbstractCachingLoggerFactoryAdapter
    {
        protected override ILog CreateLogger(string name)
        {
            return new EntLibLogger(name);
        }
    }

    public class EntLibLogger : AbstractLogger
    {
        private readonly string category;

        public EntLibLogger(string category)
        {
            this.category = category;
        }

        /// <summary>
        /// Always enabled in this stub; the real adapter asks Enterprise Library's filters whether
        /// the level would be logged.
        /// </summary>
        public override bool IsTraceEnabled { get { return true; } }
        public override bool IsDebugEnabled { get { return true; } }
        public override bool IsInfoEnabled { get { return true; } }
        public override bool IsWarnEnabled { get { return true; } }
        public override bool IsErrorEnabled { get { return true; } }
        public override bool IsFatalEnabled { get { return true; } }

        protected override void WriteInternal(LogLevel level, object message, Exception exception)
        {
            var entry = new LogEntry { Message = exception == null ? Convert.ToString(message) : message + Environment.NewLine + exception, Severity = Severity(level) };
            entry.Categories.Add(category);
            Logger.Write(entry);
        }

        private static TraceEventType Severity(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Fatal: return TraceEventType.Critical;
                case LogLevel.Error: return TraceEventType.Error;
                case LogLevel.Warn: return TraceEventType.Warning;
                case LogLevel.Info: return TraceEventType.Information;
                default: return TraceEventType.Verbose;
            }
        }
    }
}
