// Stand-in for Enterprise Library Logging's formatters, custom trace listener base and the
// configuration types that name them (not served): only the members the project calls.
// A TextFormatter template holds tokens such as {timestamp}, {severity}, {category}, {message},
// {win32ThreadId} or {eventid}; extra tokens come from the handlers given to the constructor.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Practices.EnterpriseLibrary.Logging.Formatters;

namespace Microsoft.Practices.EnterpriseLibrary.Logging.Formatters
{
    public interface ILogFormatter
    {
        string Format(LogEntry log);
    }

    /// <summary>Gives a token's text for one entry.</summary>
    public delegate string TokenHandler<T>(T value);

    public static class GenericTextFormatter<T>
    {
        public static TokenHandler<T> CreateSimpleTokenHandler(Func<T, string> formatter)
        {
            return value => formatter(value);
        }
    }

    public class TextFormatter : ILogFormatter
    {
        public const string DefaultTemplate = "{timestamp} {severity} [{category}] {message}";

        private static readonly Regex Token = new Regex(@"\{(\w+)\}");
        private readonly string template;
        private readonly Dictionary<string, TokenHandler<LogEntry>> handlers = new Dictionary<string, TokenHandler<LogEntry>>
        {
            { "timestamp", e => e.TimeStamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) },
            { "severity", e => e.Severity.ToString() },
            { "category", e => string.Join(", ", e.Categories) },
            { "message", e => e.Message },
            { "win32ThreadId", e => e.Win32ThreadId },
            { "eventid", e => e.EventId.ToString(CultureInfo.InvariantCulture) },
            { "priority", e => e.Priority.ToString(CultureInfo.InvariantCulture) },
            { "newline", e => Environment.NewLine },
            { "tab", e => "\t" },
        };

        public TextFormatter()
            : this(null)
        {
        }

        public TextFormatter(string template)
            : this(template, null)
        {
        }

        public TextFormatter(string template, IDictionary<string, TokenHandler<LogEntry>> extraTokenHandlers)
        {
            this.template = string.IsNullOrEmpty(template) ? DefaultTemplate : template;
            if (extraTokenHandlers != null)
                foreach (var h in extraTokenHandlers)
                    handlers[h.Key] = h.Value;
        }

        public string Format(LogEntry log)
        {
            return Token.Replace(template, m =>
            {
                TokenHandler<LogEntry> h;
                return handlers.TryGetValue(m.Groups[1].Value, out h) ? h(log) : m.Value;
            });
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Logging.TraceListeners
{
    /// <summary>Base of a trace listener named in the logging configuration.</summary>
    public abstract class CustomTraceListener : TraceListener
    {
        public ILogFormatter Formatter { get; set; }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Logging.Configuration
{
    /// <summary>Configuration element of a custom trace listener.</summary>
    public class CustomTraceListenerData
    {
    }

    /// <summary>Configuration element of a custom formatter.</summary>
    public class CustomFormatterData
    {
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Common.Configuration
{
    /// <summary>Names the configuration element type that describes the class it is put on.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ConfigurationElementTypeAttribute : Attribute
    {
        public ConfigurationElementTypeAttribute(Type configurationType)
        {
            ConfigurationType = configurationType;
        }

        public Type ConfigurationType { get; private set; }
    }
}
