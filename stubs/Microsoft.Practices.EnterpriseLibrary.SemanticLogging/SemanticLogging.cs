// Stand-in for Enterprise Library Semantic Logging (Microsoft.Practices.EnterpriseLibrary.SemanticLogging)
// and its database sink, which no registry serves. An ObservableEventListener turns the events of
// the sources it enables into EventEntry values for its subscribers; LogToSqlDatabase subscribes a
// sink that inserts each entry as one row of the given table. The sink opens the connection string
// through Entity Framework's configured connection factory, so it writes to the same database the
// data layer uses (the SQLite file standing in for SQL Server).
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Diagnostics;
using Microsoft.Diagnostics.Tracing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

namespace Microsoft.Practices.EnterpriseLibrary.SemanticLogging
{
    /// <summary>One event as the listener hands it on: its source, ids, level and payload.</summary>
    public class EventEntry
    {
        public Guid ProviderId { get; set; }
        public string ProviderName { get; set; }
        public int EventId { get; set; }
        public long Keywords { get; set; }
        public int Level { get; set; }
        public int Opcode { get; set; }
        public int Task { get; set; }
        public int Version { get; set; }
        public DateTimeOffset Timestamp { get; set; }
        public string FormattedMessage { get; set; }
        public IList<string> PayloadNames { get; set; }
        public IList<object> Payload { get; set; }
        public Guid ActivityId { get; set; }
        public Guid RelatedActivityId { get; set; }
        public int ProcessId { get; set; }
        public int ThreadId { get; set; }
    }

    public class ObservableEventListener : EventListener, IObservable<EventEntry>
    {
        private readonly List<IObserver<EventEntry>> observers = new List<IObserver<EventEntry>>();

        public IDisposable Subscribe(IObserver<EventEntry> observer)
        {
            lock (observers)
                observers.Add(observer);
            return new Unsubscriber(this, observer);
        }

        protected override void OnEventWritten(EventWrittenEventArgs eventData)
        {
            var payload = eventData.Payload ?? (IList<object>)new object[0];
            var entry = new EventEntry
            {
                ProviderId = eventData.EventSource.Guid,
                ProviderName = eventData.EventSource.Name,
                EventId = eventData.EventId,
                Keywords = (long)eventData.Keywords,
                Level = (int)eventData.Level,
                Opcode = (int)eventData.Opcode,
                Task = (int)eventData.Task,
                Version = eventData.Version,
                Timestamp = DateTimeOffset.Now,
                FormattedMessage = eventData.Message == null ? null
                    : string.Format(CultureInfo.InvariantCulture, eventData.Message, payload.ToArray()),
                PayloadNames = eventData.PayloadNames ?? (IList<string>)new string[0],
                Payload = payload,
                ActivityId = eventData.ActivityId,
                RelatedActivityId = eventData.RelatedActivityId,
                ProcessId = Process.GetCurrentProcess().Id,
                ThreadId = Thread.CurrentThread.ManagedThreadId,
            };
            IObserver<EventEntry>[] current;
            lock (observers)
                current = observers.ToArray();
            foreach (var o in current)
                o.OnNext(entry);
        }

        public override void Dispose()
        {
            IObserver<EventEntry>[] current;
            lock (observers)
            {
                current = observers.ToArray();
                observers.Clear();
            }
            foreach (var o in current)
                o.OnCompleted();
            base.Dispose();
        }

        private sealed class Unsubscriber : IDisposable
        {
            private readonly ObservableEventListener listener;
            private readonly IObserver<EventEntry> observer;

            public Unsubscriber(ObservableEventListener listener, IObserver<EventEntry> observer)
            {
                this.listener = listener;
                this.observer = observer;
            }

            public void Dispose()
            {
                lock (listener.observers)
                    listener.observers.Remove(observer);
            }
        }
    }

    /// <summary>
    /// Writes entries into a table with the columns InstanceName, ProviderId, ProviderName, EventId,
    /// EventKeywords, Level, Opcode, Task, Timestamp, Version, FormattedMessage, Payload (JSON),
    /// ActivityId, RelatedActivityId, ProcessId and ThreadId. With a zero buffering interval each
    /// entry is written when it arrives; otherwise entries are kept until bufferingCount of them
    /// wait or the interval has passed, and at most maxBufferSize are kept.
    /// </summary>
    public sealed class SqlDatabaseSink : IObserver<EventEntry>, IDisposable
    {
        private readonly string instanceName;
        private readonly string connectionString;
        private readonly string tableName;
        private readonly TimeSpan bufferingInterval;
        private readonly int bufferingCount;
        private readonly int maxBufferSize;
        private readonly List<EventEntry> buffer = new List<EventEntry>();
        private readonly Timer timer;

        public SqlDatabaseSink(string instanceName, string connectionString, string tableName, TimeSpan bufferingInterval, int bufferingCount, int maxBufferSize)
        {
            this.instanceName = instanceName;
            this.connectionString = connectionString;
            this.tableName = tableName;
            this.bufferingInterval = bufferingInterval;
            this.bufferingCount = bufferingCount;
            this.maxBufferSize = maxBufferSize;
            if (bufferingInterval > TimeSpan.Zero)
                timer = new Timer(_ => Flush(), null, bufferingInterval, bufferingInterval);
        }

        public void OnNext(EventEntry value)
        {
            lock (buffer)
            {
                if (buffer.Count >= maxBufferSize)
                    return;
                buffer.Add(value);
            }
            if (bufferingInterval <= TimeSpan.Zero || buffer.Count >= bufferingCount)
                Flush();
        }

        public void OnError(Exception error)
        {
            Flush();
        }

        public void OnCompleted()
        {
            Dispose();
        }

        public void Dispose()
        {
            timer?.Dispose();
            Flush();
        }

        public void Flush()
        {
            EventEntry[] entries;
            lock (buffer)
            {
                entries = buffer.ToArray();
                buffer.Clear();
            }
            if (entries.Length == 0)
                return;
            try
            {
                // This sink opens its connection through Entity Framework's configured
                // IDbConnectionFactory and inserts each entry with its own parameterized INSERT,
                // all of one flush in one transaction; the library's SQL Server sink instead
                // writes through SqlConnection and passes each batch to a stored procedure as a
                // table-valued parameter.
                var factory = (IDbConnectionFactory)DbConfiguration.DependencyResolver.GetService(typeof(IDbConnectionFactory), null);
                using (var conn = factory.CreateConnection(connectionString))
                {
                    conn.Open();
                    using (var tx = conn.BeginTransaction())
                    {
                        foreach (var e in entries)
                            Insert(conn, tx, e);
                        tx.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                // A batch that fails here goes only to the trace, and its entries are dropped with
                // no retry; the library's sink retries transient SQL Server errors before giving
                // up.
                Trace.TraceError("Semantic logging database sink: {0}", ex);
            }
        }

        private void Insert(DbConnection conn, DbTransaction tx, EventEntry e)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT INTO [" + tableName.Replace("]", "]]") + "] (InstanceName, ProviderId, ProviderName, EventId, " +
                    "EventKeywords, Level, Opcode, Task, Timestamp, Version, FormattedMessage, Payload, ActivityId, RelatedActivityId, " +
                    "ProcessId, ThreadId) VALUES (@InstanceName, @ProviderId, @ProviderName, @EventId, @EventKeywords, @Level, @Opcode, " +
                    "@Task, @Timestamp, @Version, @FormattedMessage, @Payload, @ActivityId, @RelatedActivityId, @ProcessId, @ThreadId)";
                Add(cmd, "@InstanceName", instanceName);
                Add(cmd, "@ProviderId", e.ProviderId);
                Add(cmd, "@ProviderName", e.ProviderName);
                Add(cmd, "@EventId", e.EventId);
                Add(cmd, "@EventKeywords", e.Keywords);
                Add(cmd, "@Level", e.Level);
                Add(cmd, "@Opcode", e.Opcode);
                Add(cmd, "@Task", e.Task);
                Add(cmd, "@Timestamp", e.Timestamp.ToString("o", CultureInfo.InvariantCulture));
                Add(cmd, "@Version", e.Version);
                Add(cmd, "@FormattedMessage", e.FormattedMessage);
                Add(cmd, "@Payload", PayloadJson(e));
                Add(cmd, "@ActivityId", e.ActivityId);
                Add(cmd, "@RelatedActivityId", e.RelatedActivityId);
                Add(cmd, "@ProcessId", e.ProcessId);
                Add(cmd, "@ThreadId", e.ThreadId);
                cmd.ExecuteNonQuery();
            }
        }

        private static void Add(DbCommand cmd, string name, object value)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = name;
            p.Value = value ?? DBNull.Value;
            cmd.Parameters.Add(p);
        }

        private static string PayloadJson(EventEntry e)
        {
            var sb = new StringBuilder("{");
            for (int i = 0; i < e.Payload.Count; i++)
            {
                if (i > 0)
                    sb.Append(',');
                string name = i < e.PayloadNames.Count ? e.PayloadNames[i] : "arg" + i;
                sb.Append(Quote(name)).Append(':');
                object v = e.Payload[i];
                if (v == null)
                    sb.Append("null");
                else if (v is int || v is long || v is short || v is byte || v is double || v is float || v is decimal)
                    sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
                else if (v is bool)
                    sb.Append((bool)v ? "true" : "false");
                else
                    sb.Append(Quote(Convert.ToString(v, CultureInfo.InvariantCulture)));
            }
            return sb.Append('}').ToString();
        }

        private static string Quote(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\')
                    sb.Append('\\').Append(c);
                else if (c < ' ')
                    sb.AppendFormat("\\u{0:x4}", (int)c);
                else
                    sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }

    public sealed class SinkSubscription<TSink> : IDisposable
    {
        private readonly IDisposable subscription;

        public SinkSubscription(IDisposable subscription, TSink sink)
        {
            this.subscription = subscription;
            Sink = sink;
        }

        public TSink Sink { get; private set; }

        public void Dispose()
        {
            subscription.Dispose();
            (Sink as IDisposable)?.Dispose();
        }
    }

    public static class SqlDatabaseLog
    {
        public static SinkSubscription<SqlDatabaseSink> LogToSqlDatabase(this IObservable<EventEntry> eventStream, string instanceName,
            string connectionString, string tableName = "Traces", TimeSpan? bufferingInterval = null, int bufferingCount = 1000,
            TimeSpan? onCompletedTimeout = null, int maxBufferSize = 30000)
        {
            // onCompletedTimeout is ignored in this stub, so the flush that Dispose or OnCompleted
            // runs has no time limit; in the library it bounds how long that last flush may take
            // before the sink is disposed.
            var sink = new SqlDatabaseSink(instanceName, connectionString, tableName, bufferingInterval ?? TimeSpan.FromSeconds(30),
                bufferingCount, maxBufferSize);
            return new SinkSubscription<SqlDatabaseSink>(eventStream.Subscribe(sink), sink);
        }
    }
}
