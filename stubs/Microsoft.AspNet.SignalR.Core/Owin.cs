// Stand-in for OWIN (Owin, Microsoft.Owin) and its System.Web host (Microsoft.Owin.Host.SystemWeb),
// which no registry serves. The host module runs the class named by [assembly: OwinStartup] on the
// first request; Map branches a path, and a request under a mapped path goes to what that branch
// runs (here only SignalR's dispatcher).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }

        /// <summary>Sets what handles the requests that reach this branch.</summary>
        void Run(Func<HttpContextBase, Task> handler);
    }

    public static class MapExtensions
    {
        public static IAppBuilder Map(this IAppBuilder app, string pathMatch, Action<IAppBuilder> configuration)
        {
            var branch = new Microsoft.Owin.Host.SystemWeb.AppBuilder();
            configuration(branch);
            ((Microsoft.Owin.Host.SystemWeb.AppBuilder)app).Branches[pathMatch.TrimEnd('/')] = branch;
            return app;
        }
    }
}

namespace Microsoft.Owin
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class OwinStartupAttribute : Attribute
    {
        public OwinStartupAttribute(Type startupType)
        {
            StartupType = startupType;
        }

        public Type StartupType { get; private set; }
    }
}

namespace Microsoft.Owin.Host.SystemWeb
{
    public class AppBuilder : global::Owin.IAppBuilder
    {
        internal readonly Dictionary<string, AppBuilder> Branches = new Dictionary<string, AppBuilder>(StringComparer.OrdinalIgnoreCase);
        internal Func<HttpContextBase, Task> Handler;

        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        public void Run(Func<HttpContextBase, Task> handler)
        {
            Handler = handler;
        }

        /// <summary>Finds the handler for a path under one of the mapped branches.</summary>
        internal Func<HttpContextBase, Task> Find(string path, out string rest)
        {
            foreach (var b in Branches)
            {
                if (path.Equals(b.Key, StringComparison.OrdinalIgnoreCase) || path.StartsWith(b.Key + "/", StringComparison.OrdinalIgnoreCase))
                {
                    var handler = b.Value.Find(path.Substring(b.Key.Length), out rest);
                    if (handler != null)
                        return handler;
                }
            }
            rest = path;
            return Handler;
        }
    }

    /// <summary>
    /// Runs the OWIN startup class once per application, on the first request (after
    /// Application_Start), and serves the requests under the paths it mapped.
    /// </summary>
    public class OwinHttpModule : IHttpModule
    {
        private static readonly object sync = new object();
        private static AppBuilder root;

        public void Init(HttpApplication context)
        {
            context.PostAuthenticateRequest += (s, e) => Serve(((HttpApplication)s).Context);
        }

        private static AppBuilder Root()
        {
            lock (sync)
            {
                if (root == null)
                {
                    var builder = new AppBuilder();
                    var startup = System.Web.Compilation.BuildManager.GetReferencedAssemblies().Cast<Assembly>()
                        .SelectMany(a => a.GetCustomAttributes<OwinStartupAttribute>())
                        .FirstOrDefault();
                    if (startup != null)
                    {
                        object instance = Activator.CreateInstance(startup.StartupType);
                        startup.StartupType.GetMethod("Configuration").Invoke(instance, new object[] { builder });
                    }
                    root = builder;
                }
                return root;
            }
        }

        private static void Serve(HttpContext context)
        {
            string path = context.Request.AppRelativeCurrentExecutionFilePath.TrimStart('~');
            string rest;
            var handler = Root().Find(path, out rest);
            if (handler == null)
                return;
            var wrapper = new HttpContextWrapper(context);
            wrapper.Items["owin.RemainingPath"] = rest;
            handler(wrapper).GetAwaiter().GetResult();
            context.ApplicationInstance.CompleteRequest();
        }

        public void Dispose()
        {
        }
    }
}
