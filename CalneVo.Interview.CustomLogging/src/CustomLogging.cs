/*
 * Formats Enterprise Library log entries and hands them to a custom trace listener.
 * DebugTraceListener turns each traced object into one string and passes it to its own WriteLine.
 * CompactTextFormatter is a TextFormatter with four extra template tokens: shortSeverity,
 * shortWin32ThreadId, indentMessage and shortProcessName. Their handlers are built once in the
 * static constructor and given to the base class along with the template.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Microsoft.Practices.EnterpriseLibrary.Logging.Formatters;
using Microsoft.Practices.EnterpriseLibrary.Common.Configuration;
using Microsoft.Practices.EnterpriseLibrary.Logging.Configuration;
using Microsoft.Practices.EnterpriseLibrary.Logging.TraceListeners;

namespace CalneVo.Interview.CustomLogging
{
	[ConfigurationElementType(typeof(CustomTraceListenerData))]
	public class DebugTraceListener : CustomTraceListener
	{
		public override void TraceData(TraceEventCache eventCache, String source, TraceEventType eventType, Int32 id, Object data)
		{
			LogEntry le = data as LogEntry;
			String msg = String.Empty;
			// Both checks are needed: a LogEntry with no configured formatter falls back to its
			// ToString text, just like any other object.
			if (le != null && Formatter != null)
			{
				msg = Formatter.Format(le);
			}
			else
			{
				msg = data.ToString();
			}
			WriteLine(msg);
		}
		
		// We are forced to implement Write()
		public override void Write(String message)
		{
		}

		// We are forced to implement WriteLine()
		public override void WriteLine(String message)
		{
		}
	}

	[ConfigurationElementType(typeof(CustomFormatterData))]
	public class CompactTextFormatter : TextFormatter
	{
		// Built once, since it never changes.
		// Each tokenHandler is used by the GenericTextFormatter class to
		// replace a token in a log entry by its value.
		protected static readonly Dictionary<String, TokenHandler<LogEntry>> tokenHandlers;
		/// <summary>
		/// FormatMessage uses this as a total width, not as a count of spaces.
		/// </summary>
		const Int32 indent = 37;
		
		protected static String procName;
		
		static CompactTextFormatter()
		{
			tokenHandlers = new Dictionary<String, TokenHandler<LogEntry>>();
			
			// Read once when the type is first used, so every entry from this process shows the
			// same name.
			procName = Process.GetCurrentProcess().ProcessName;
			
			tokenHandlers["shortSeverity"] = GenericTextFormatter<LogEntry>.CreateSimpleTokenHandler(
				delegate(LogEntry le)
				{ return FormatSeverity(le.Severity); }
			);
			
			tokenHandlers["shortWin32ThreadId"] = GenericTextFormatter<LogEntry>.CreateSimpleTokenHandler(
				delegate(LogEntry le)
				{ return FormatTid(le.Win32ThreadId); }
			);
			
			// This token handler will replace all "\r\n" with '\r\n'+indent blank spaces.
			tokenHandlers["indentMessage"] = GenericTextFormatter<LogEntry>.CreateSimpleTokenHandler(
				delegate(LogEntry le)
				{ return FormatMessage(le.Message); }
			);
			
			tokenHandlers["shortProcessName"] = GenericTextFormatter<LogEntry>.CreateSimpleTokenHandler(
				delegate(LogEntry le)
				{ return FormatProcessName(); }
			);
		}
			
		/// <summary>
		/// Used when the formatter is built from configuration: the template comes from the
		/// "template" key, and Get returns null if that key is absent.
		/// </summary>
		public CompactTextFormatter(NameValueCollection parameters) :
			this(parameters.Get("template"))
		{
		}

		public CompactTextFormatter() :
			this(null, tokenHandlers)
		{
		}

		public CompactTextFormatter(string template) :
			this(template, tokenHandlers)
		{
		}

		protected CompactTextFormatter(string template, Dictionary<string, TokenHandler<LogEntry>> extraTokenHandlers) :
			base(template, extraTokenHandlers)
		{
		}

		// Same as base class, but different arguments (and type of arguments) that we need
		protected CompactTextFormatter(string template, IDictionary<string, TokenHandler<LogEntry>> extraTokenHandlers)
		{
		}
		
		static String FormatSeverity(TraceEventType sev)
		{
			switch (sev)
			{
				case TraceEventType.Critical:
					return "CRT";
				case TraceEventType.Error:
					return "ERR";
				case TraceEventType.Information:
					return "INF";
				case TraceEventType.Verbose:
					return "DBG";
				case TraceEventType.Warning:
					return "WRN";
			}
			
			// Covers the other enum names by taking their first three letters, e.g. Transfer
			// becomes "Tra".
			return sev.ToString().Substring(0,3);
		}
		
		static String FormatTid(String tid)
		{
			// Pads the id to at least six characters so columns line up; "1234" becomes "1234"
			// plus two spaces, and longer ids are kept whole.
			return tid.PadRight(6);
		}
		
		static String FormatMessage(String msg)
		{
			// "\r\n".PadRight(37) is the line break plus 35 spaces, so each continuation line of a
			// multi-line message starts 35 columns in.
			return msg.Replace("\r\n", "\r\n".PadRight(indent));
		}

		static String FormatProcessName()
		{
			return procName;
		}
	}
}
