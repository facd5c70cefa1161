// Stand-in for Microsoft.Diagnostics.Tracing.EventSource, the out-of-band EventSource package, which
// no registry serves; Mono's System.Diagnostics.Tracing.EventSource is empty (IsEnabled is always
// false and no listener receives anything). Events go in-process only: WriteEvent finds the method
// that carries [Event(id)], and every listener that enabled the source for that level and those
// keywords gets the event with its message, payload and payload names.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Microsoft.Diagnostics.Tracing
{
    public enum EventLevel
    {
        LogAlways = 0,
        Critical = 1,
        Error = 2,
        Warning = 3,
        Informational = 4,
        Verbose = 5
    }

    [Flags]
    public enum EventKeywords : long
    {
        None = 0,
        All = -1
    }

    public enum EventOpcode
    {
        Info = 0
    }

    public enum EventTask
    {
        None = 0
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EventAttribute : Attribute
    {
        public EventAttribute(int eventId)
        {
            EventId = eventId;
        }

        public int EventId { get; private set; }
        public string Message { get; set; }
        public EventKeywords Keywords { get; set; }
        public EventLevel Level { get; set; }
        public EventOpcode Opcode { get; set; }
        public EventTask Task { get; set; }
        public byte Version { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NonEventAttribute : Attribute
    {
    }

    public class EventSource : IDisposable
    {
        private readonly Dictionary<int, Tuple<EventAttribute, ReadOnlyCollection<string>>> events;

        protected EventSource()
        {
            Name = GetType().Name;
            Guid = NameGuid(Name);
            events = new Dictionary<int, Tuple<EventAttribute, ReadOnlyCollection<string>>>();
            foreach (var m in GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                var attr = m.GetCustomAttribute<EventAttribute>();
                if (attr != null && m.GetCustomAttribute<NonEventAttribute>() == null)
                    events[attr.EventId] = Tuple.Create(attr, m.GetParameters().Select(p => p.Name).ToList().AsReadOnly());
            }
        }

        public string Name { get; private set; }
        public Guid Guid { get; private set; }

        public bool IsEnabled()
        {
            return EventListener.AnyEnabled(this);
        }

        protected void WriteEvent(int eventId, params object[] args)
        {
            Tuple<EventAttribute, ReadOnlyCollection<string>> ev;
            if (!events.TryGetValue(eventId, out ev))
                throw new ArgumentException("No event with id " + eventId + " in " + Name);
            EventListener.Dispatch(new EventWrittenEventArgs(this, eventId, ev.Item1, ev.Item2, new ReadOnlyCollection<object>(args ?? new object[0])));
        }

        public virtual void Dispose()
        {
        }

        /// <summary>
        /// SHA-1 is taken over the upper-cased name alone. EventSource hashes a fixed namespace
        /// prefix ahead of the name, so the Guid here differs from the one the real class derives
        /// for the same name.
        /// </summary>
        private static Guid NameGuid(string name)
        {
            using (var sha = SHA1.Create())
            {
                var hash = sha.ComputeHash(Encoding.BigEndianUnicode.GetBytes(name.ToUpperInvariant()));
                var bytes = new byte[16];
                Array.Copy(hash, bytes, 16);
                bytes[7] = (byte)((bytes[7] & 0x0F) | 0x50);
                return new Guid(bytes);
            }
        }
    }

    public class EventWrittenEventArgs : EventArgs
    {
        internal EventWrittenEventArgs(EventSource source, int eventId, EventAttribute attr, ReadOnlyCollection<string> names, ReadOnlyCollection<object> payload)
        {
            EventSource = source;
            EventId = eventId;
            Message = attr.Message;
            Keywords = attr.Keywords;
            Level = attr.Level;
            Opcode = attr.Opcode;
            Task = attr.Task;
            Version = attr.Version;
            PayloadNames = names;
            Payload = payload;
        }

        public EventSource EventSource { get; private set; }
        public int EventId { get; private set; }
        public string Message { get; private set; }
        public EventKeywords Keywords { get; private set; }
        public EventLevel Level { get; private set; }
        public EventOpcode Opcode { get; private set; }
        public EventTask Task { get; private set; }
        public byte Version { get; private set; }
        public ReadOnlyCollection<string> PayloadNames { get; private set; }
        public ReadOnlyCollection<object> Payload { get; private set; }
        /// <summary>
        /// Both activity ids are always empty here, whereas EventSource fills them from the
        /// thread's current activity.
        /// </summary>
        public Guid ActivityId { get { return Guid.Empty; } }
        public Guid RelatedActivityId { get { return Guid.Empty; } }
    }

    public abstract class EventListener : IDisposable
    {
        private static readonly List<EventListener> listeners = new List<EventListener>();
        private readonly Dictionary<EventSource, Tuple<EventLevel, EventKeywords>> enabled = new Dictionary<EventSource, Tuple<EventLevel, EventKeywords>>();

        protected EventListener()
        {
            lock (listeners)
                listeners.Add(this);
        }

        public void EnableEvents(EventSource eventSource, EventLevel level, EventKeywords matchAnyKeyword = EventKeywords.None)
        {
            lock (listeners)
                enabled[eventSource] = Tuple.Create(level, matchAnyKeyword);
        }

        protected abstract void OnEventWritten(EventWrittenEventArgs eventData);

        public virtual void Dispose()
        {
            lock (listeners)
                listeners.Remove(this);
        }

        private bool Wants(EventSource source, EventLevel level, EventKeywords keywords)
        {
            Tuple<EventLevel, EventKeywords> e;
            if (!enabled.TryGetValue(source, out e))
                return false;
            bool levelOk = e.Item1 == EventLevel.LogAlways || level <= e.Item1;
            bool keywordsOk = e.Item2 == EventKeywords.None || keywords == EventKeywords.None || (e.Item2 & keywords) != 0;
            return levelOk && keywordsOk;
        }

        internal static bool AnyEnabled(EventSource source)
        {
            lock (listeners)
                return listeners.Any(l => l.enabled.ContainsKey(source));
        }

        internal static void Dispatch(EventWrittenEventArgs e)
        {
            EventListener[] targets;
            lock (listeners)
                targets = listeners.Where(l => l.Wants(e.EventSource, e.Level, e.Keywords)).ToArray();
            foreach (var l in targets)
                l.OnEventWritten(e);
        }
    }
}
