// Stand-in for Enterprise Library Logging's configuration section ("loggingConfiguration"), only as
// much of it as the project's settings use: named formatters and trace listeners, given by type
// with their own attributes, and category sources naming the listeners of each category; an entry
// of a category without a source goes to the sources of defaultCategory. A formatter type is made
// with its (NameValueCollection attributes) constructor if it has one, else with (string template)
// or none; a listener with its default constructor, then given its formatter and attributes.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Logging.Formatters;
using Microsoft.Practices.EnterpriseLibrary.Logging.TraceListeners;

namespace Microsoft.Practices.EnterpriseLibrary.Logging.Configuration
{
    public class LoggingSettings : ConfigurationSection
    {
        public const string SectionName = "loggingConfiguration";

        private readonly object sync = new object();
        private Dictionary<string, TraceListener[]> categories;

        [ConfigurationProperty("defaultCategory")]
        public string DefaultCategory { get { return (string)this["defaultCategory"]; } }

        [ConfigurationProperty("formatters")]
        public NamedElementCollection<TypedElement> Formatters { get { return (NamedElementCollection<TypedElement>)this["formatters"]; } }

        [ConfigurationProperty("listeners")]
        public NamedElementCollection<TypedElement> Listeners { get { return (NamedElementCollection<TypedElement>)this["listeners"]; } }

        [ConfigurationProperty("categorySources")]
        public NamedElementCollection<CategorySourceElement> CategorySources { get { return (NamedElementCollection<CategorySourceElement>)this["categorySources"]; } }

        /// <summary>Hands the entry to the listeners of each of its categories, each listener once.</summary>
        internal void Write(LogEntry entry)
        {
            lock (sync)
            {
                if (categories == null)
                    categories = Build();
                TraceListener[] defaults;
                categories.TryGetValue(DefaultCategory ?? "", out defaults);
                var listeners = entry.Categories
                    .SelectMany(c => { TraceListener[] l; return categories.TryGetValue(c, out l) ? l : (defaults ?? new TraceListener[0]); })
                    .Distinct();
                foreach (var listener in listeners)
                {
                    listener.TraceData(new TraceEventCache(), string.Join(",", entry.Categories), entry.Severity, entry.EventId, entry);
                    listener.Flush();
                }
            }
        }

        private Dictionary<string, TraceListener[]> Build()
        {
            var formatters = Formatters.Cast<TypedElement>().ToDictionary(f => f.Name, CreateFormatter);
            var listeners = Listeners.Cast<TypedElement>().ToDictionary(l => l.Name, l => CreateListener(l, formatters));
            return CategorySources.Cast<CategorySourceElement>().ToDictionary(c => c.Name,
                c => c.Listeners.Cast<NamedElement>().Select(l => listeners[l.Name]).ToArray());
        }

        private static ILogFormatter CreateFormatter(TypedElement element)
        {
            var type = Type.GetType(element.TypeName, true);
            if (type.GetConstructor(new[] { typeof(NameValueCollection) }) != null)
                return (ILogFormatter)Activator.CreateInstance(type, element.Attributes);
            if (type.GetConstructor(new[] { typeof(string) }) != null)
                return (ILogFormatter)Activator.CreateInstance(type, element.Attributes["template"]);
            return (ILogFormatter)Activator.CreateInstance(type);
        }

        private static TraceListener CreateListener(TypedElement element, Dictionary<string, ILogFormatter> formatters)
        {
            var listener = (TraceListener)Activator.CreateInstance(Type.GetType(element.TypeName, true));
            listener.Name = element.Name;
            foreach (string key in element.Attributes)
                listener.Attributes[key] = element.Attributes[key];
            var custom = listener as CustomTraceListener;
            string formatter = element.Attributes["formatter"];
            if (custom != null && !string.IsNullOrEmpty(formatter))
                custom.Formatter = formatters[formatter];
            return listener;
        }
    }

    public class NamedElement : ConfigurationElement
    {
        [ConfigurationProperty("name", IsRequired = true, IsKey = true)]
        public string Name { get { return (string)this["name"]; } }
    }

    /// <summary>A named element with a type; every other attribute is kept for the object made from it.</summary>
    public class TypedElement : NamedElement
    {
        public NameValueCollection Attributes { get; } = new NameValueCollection();

        [ConfigurationProperty("type", IsRequired = true)]
        public string TypeName { get { return (string)this["type"]; } }

        protected override bool OnDeserializeUnrecognizedAttribute(string name, string value)
        {
            Attributes[name] = value;
            return true;
        }
    }

    public class CategorySourceElement : NamedElement
    {
        [ConfigurationProperty("listeners")]
        public NamedElementCollection<NamedElement> Listeners { get { return (NamedElementCollection<NamedElement>)this["listeners"]; } }

        protected override bool OnDeserializeUnrecognizedAttribute(string name, string value)
        {
            return true;
        }
    }

    public class NamedElementCollection<T> : ConfigurationElementCollection where T : NamedElement, new()
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new T();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((T)element).Name;
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Logging.TraceListeners
{
    /// <summary>Appends each entry, formatted, as a line to the file of its fileName attribute.</summary>
    public class FlatFileTraceListener : CustomTraceListener
    {
        private string FileName
        {
            get { return Attributes["fileName"]; }
        }

        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, object data)
        {
            var entry = data as LogEntry;
            WriteLine(entry != null && Formatter != null ? Formatter.Format(entry) : Convert.ToString(data));
        }

        public override void Write(string message)
        {
            File.AppendAllText(FileName, message);
        }

        public override void WriteLine(string message)
        {
            File.AppendAllText(FileName, message + Environment.NewLine);
        }
    }
}
