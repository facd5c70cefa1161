// Stand-in for the task-friendly synchronization context of ASP.NET on IIS, which Mono's System.Web
// does not have: there, code that continues after an await in a request (on another thread, or
// after ConfigureAwait(false)) still sees the request's HttpContext.Current. Mono keeps
// HttpContext.Current in thread-local call context data, which neither flows to other threads nor
// survives an async continuation. This module starts each asynchronous handler with the request's
// context in an AsyncLocal, which flows with the handler's execution context, and sets
// HttpContext.Current on every thread that execution context moves to.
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
        private static readonly AsyncLocal<HttpContext> current =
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

        /// <summary>The handler starts, and everything it goes on to, with the request's context flowing.</summary>
        public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback cb, object extraData)
        {
            current.Value = context;
            try
            {
                return inner.BeginProcessRequest(context, cb, extraData);
            }
            finally
            {
                current.Value = null;
                HttpContext.Current = context;
            }
        }

        public void EndProcessRequest(IAsyncResult result)
        {
            inner.EndProcessRequest(result);
        }
    }
}
