// Stand-in for the task-friendly synchronization context of ASP.NET on IIS, which Mono's System.Web
// does not have: there, code that continues after an await in a request still sees the request's
// HttpContext.Current. Mono keeps HttpContext.Current in thread-local call context data, which
// neither flows to other threads nor survives the switch of execution context an async
// continuation makes. This module starts each asynchronous handler with
// - the request's context in an AsyncLocal, whose change callback sets HttpContext.Current on
//   every thread the request's execution context moves to, and
// - a synchronization context of the request, which runs continuations on the thread pool from a
//   clean execution context (so that moving into the request's one always counts as a change).
using System;
using System.Threading;
using System.Web;

namespace AspNetSynchronizationContext
{
    public class AspNetSynchronizationContextModule : IHttpModule
    {
        public void Init(HttpApplication context)
        {
            context.PreRequestHandlerExecute += (s, e) =>
            {
                var http = ((HttpApplication)s).Context;
                if (http.Handler is IHttpAsyncHandler handler && !(handler is RequestContextHandler))
                    http.Handler = new RequestContextHandler(handler);
            };
        }

        public void Dispose()
        {
        }
    }

    internal sealed class RequestContextHandler : IHttpAsyncHandler
    {
        internal static readonly AsyncLocal<HttpContext> Current =
            new AsyncLocal<HttpContext>(change => HttpContext.Current = change.CurrentValue);

        private readonly IHttpAsyncHandler inner;

        public RequestContextHandler(IHttpAsyncHandler inner)
        {
            this.inner = inner;
        }

        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            inner.ProcessRequest(context);
        }

        public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback cb, object extraData)
        {
            var previous = SynchronizationContext.Current;
            Current.Value = context;
            SynchronizationContext.SetSynchronizationContext(new RequestSynchronizationContext(context));
            try
            {
                return inner.BeginProcessRequest(context, cb, extraData);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
                Current.Value = null;
                HttpContext.Current = context;
            }
        }

        public void EndProcessRequest(IAsyncResult result)
        {
            inner.EndProcessRequest(result);
        }
    }

    internal sealed class RequestSynchronizationContext : SynchronizationContext
    {
        private readonly HttpContext context;

        public RequestSynchronizationContext(HttpContext context)
        {
            this.context = context;
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            ThreadPool.UnsafeQueueUserWorkItem(_ => Send(d, state), null);
        }

        /// <summary>
        /// Runs the callback as the request: a new instance is current meanwhile, so a task that
        /// completes here posts its continuation instead of running it inline.
        /// </summary>
        public override void Send(SendOrPostCallback d, object state)
        {
            var previous = SynchronizationContext.Current;
            var previousContext = HttpContext.Current;
            SetSynchronizationContext(new RequestSynchronizationContext(context));
            HttpContext.Current = context;
            try
            {
                d(state);
            }
            finally
            {
                HttpContext.Current = previousContext;
                SetSynchronizationContext(previous);
            }
        }

        public override SynchronizationContext CreateCopy()
        {
            return new RequestSynchronizationContext(context);
        }
    }
}
