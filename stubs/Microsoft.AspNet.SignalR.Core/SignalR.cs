// Stand-in for the ASP.NET SignalR 2 server (Microsoft.AspNet.SignalR.Core and .SystemWeb), which no
// registry serves. Hubs are created through the configured IHubActivator. Every call a hub or a hub
// context makes on its clients (All, Others, Caller, Client(id)) is queued for each connected
// client that it addresses.
// Under the mapped path the dispatcher answers: negotiate (a new connection id), connect,
// send (form field data = {"H": hub, "M": method, "A": [args], "I": id}: runs the hub method),
// poll (the queued messages as {"M": [{"H","M","A"}]}) and abort.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNet.SignalR.Hubs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class AuthorizeAttribute : Attribute
    {
        /// <summary>Only an authenticated user may call the hub.</summary>
        public virtual bool UserAuthorized(IPrincipal user)
        {
            // Only authentication is checked here. SignalR's AuthorizeAttribute also checks its
            // Users and Roles lists, which this stub leaves out.
            return user != null && user.Identity != null && user.Identity.IsAuthenticated;
        }
    }

    public interface IDependencyResolver
    {
        object GetService(Type serviceType);
        void Register(Type serviceType, Func<object> activator);
    }

    public class DefaultDependencyResolver : IDependencyResolver
    {
        private readonly ConcurrentDictionary<Type, Func<object>> factories = new ConcurrentDictionary<Type, Func<object>>();

        public DefaultDependencyResolver()
        {
            var activator = new DefaultHubActivator();
            Register(typeof(IHubActivator), () => activator);
        }

        public object GetService(Type serviceType)
        {
            Func<object> f;
            return factories.TryGetValue(serviceType, out f) ? f() : null;
        }

        public void Register(Type serviceType, Func<object> activator)
        {
            factories[serviceType] = activator;
        }
    }

    public class HubConfiguration
    {
        public HubConfiguration()
        {
            Resolver = GlobalHost.DependencyResolver;
        }

        public bool EnableJSONP { get; set; }
        public bool EnableDetailedErrors { get; set; }
        public IDependencyResolver Resolver { get; set; }
    }

    public static class GlobalHost
    {
        public static IDependencyResolver DependencyResolver { get; set; } = new DefaultDependencyResolver();
        public static ConnectionManager ConnectionManager { get; } = new ConnectionManager();
    }

    public interface IRequest
    {
        Uri Url { get; }
        IPrincipal User { get; }
        NameValueCollection QueryString { get; }
        NameValueCollection Form { get; }
    }

    public class HubCallerContext
    {
        public HubCallerContext(IRequest request, string connectionId)
        {
            Request = request;
            ConnectionId = connectionId;
        }

        public IRequest Request { get; private set; }
        public string ConnectionId { get; private set; }
        public IPrincipal User { get { return Request?.User; } }
    }

    public interface IHubContext
    {
        IHubConnectionContext<dynamic> Clients { get; }
    }

    /// <summary>One call on a hub's clients: the hub, the method and its arguments.</summary>
    public class ClientInvocation
    {
        public string Hub { get; set; }
        public string Method { get; set; }
        public object[] Args { get; set; }
    }

    public class ConnectionManager
    {
        private readonly ConcurrentDictionary<string, ConcurrentQueue<ClientInvocation>> connections = new ConcurrentDictionary<string, ConcurrentQueue<ClientInvocation>>();

        public IHubContext GetHubContext<T>() where T : IHub
        {
            return GetHubContext(typeof(T).Name);
        }

        public IHubContext GetHubContext(string hubName)
        {
            return new HubContext(new ClientsContext<object>(this, hubName, null));
        }

        internal IEnumerable<string> ConnectionIds
        {
            get { return connections.Keys; }
        }

        internal void Add(string connectionId)
        {
            connections.TryAdd(connectionId, new ConcurrentQueue<ClientInvocation>());
        }

        internal void Remove(string connectionId)
        {
            ConcurrentQueue<ClientInvocation> q;
            connections.TryRemove(connectionId, out q);
        }

        internal bool Has(string connectionId)
        {
            return connectionId != null && connections.ContainsKey(connectionId);
        }

        internal List<ClientInvocation> Drain(string connectionId)
        {
            var result = new List<ClientInvocation>();
            ConcurrentQueue<ClientInvocation> q;
            ClientInvocation m;
            if (connections.TryGetValue(connectionId, out q))
                while (q.TryDequeue(out m))
                    result.Add(m);
            return result;
        }

        internal void Send(ClientInvocation invocation, IEnumerable<string> recipients)
        {
            foreach (var id in recipients)
            {
                ConcurrentQueue<ClientInvocation> q;
                if (connections.TryGetValue(id, out q))
                    q.Enqueue(invocation);
            }
        }

        private sealed class HubContext : IHubContext
        {
            public HubContext(IHubConnectionContext<dynamic> clients)
            {
                Clients = clients;
            }

            public IHubConnectionContext<dynamic> Clients { get; private set; }
        }
    }

    public abstract class Hub : IHub
    {
        public IHubCallerConnectionContext<dynamic> Clients { get; set; }
        public HubCallerContext Context { get; set; }

        public virtual Task OnConnected()
        {
            return Task.FromResult(0);
        }

        public virtual Task OnDisconnected(bool stopCalled)
        {
            return Task.FromResult(0);
        }

        public virtual Task OnReconnected()
        {
            return Task.FromResult(0);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public abstract class Hub<T> : Hub where T : class
    {
        public new IHubCallerConnectionContext<T> Clients { get; set; }
    }
}

namespace Microsoft.AspNet.SignalR.Hubs
{
    public interface IHub : IDisposable
    {
        HubCallerContext Context { get; set; }
    }

    public class HubDescriptor
    {
        public string Name { get; set; }
        public Type HubType { get; set; }
    }

    public interface IHubActivator
    {
        IHub Create(HubDescriptor descriptor);
    }

    public class DefaultHubActivator : IHubActivator
    {
        public IHub Create(HubDescriptor descriptor)
        {
            return (IHub)Activator.CreateInstance(descriptor.HubType);
        }
    }

    public interface IHubConnectionContext<T>
    {
        T All { get; }
        T Client(string connectionId);
    }

    public interface IHubCallerConnectionContext<T> : IHubConnectionContext<T>
    {
        T Caller { get; }
        T Others { get; }
    }

    /// <summary>The clients of one hub, as a caller (Caller, Others) or from outside (no caller).</summary>
    internal sealed class ClientsContext<T> : IHubCallerConnectionContext<T> where T : class
    {
        private readonly ConnectionManager manager;
        private readonly string hub;
        private readonly string caller;

        public ClientsContext(ConnectionManager manager, string hub, string caller)
        {
            this.manager = manager;
            this.hub = hub;
            this.caller = caller;
        }

        public T All { get { return Proxy(() => manager.ConnectionIds); } }
        public T Caller { get { return Proxy(() => new[] { caller }); } }
        public T Others { get { return Proxy(() => manager.ConnectionIds.Where(id => id != caller)); } }

        public T Client(string connectionId)
        {
            return Proxy(() => new[] { connectionId });
        }

        private T Proxy(Func<IEnumerable<string>> recipients)
        {
            Action<string, object[]> send = (method, args) =>
                manager.Send(new ClientInvocation { Hub = hub, Method = method, Args = args }, recipients().ToList());
            if (typeof(T) == typeof(object))
                return (T)(object)new DynamicClient(send);
            return (T)new TypedClient(typeof(T), send).GetTransparentProxy();
        }

        private sealed class DynamicClient : DynamicObject
        {
            private readonly Action<string, object[]> send;

            public DynamicClient(Action<string, object[]> send)
            {
                this.send = send;
            }

            public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
            {
                send(binder.Name, args);
                result = Task.FromResult(0);
                return true;
            }
        }

        private sealed class TypedClient : RealProxy
        {
            private readonly Action<string, object[]> send;

            public TypedClient(Type type, Action<string, object[]> send) : base(type)
            {
                this.send = send;
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                send(call.MethodName, call.Args);
                var returnType = ((MethodInfo)call.MethodBase).ReturnType;
                object ret = typeof(Task).IsAssignableFrom(returnType) ? Task.FromResult(0) : null;
                return new ReturnMessage(ret, null, 0, call.LogicalCallContext, call);
            }
        }
    }

    internal sealed class SystemWebRequest : IRequest
    {
        private readonly HttpContextBase context;

        public SystemWebRequest(HttpContextBase context)
        {
            this.context = context;
        }

        public Uri Url { get { return context.Request.Url; } }
        public IPrincipal User { get { return context.User; } }
        public NameValueCollection QueryString { get { return context.Request.QueryString; } }
        public NameValueCollection Form { get { return context.Request.Form; } }
    }

    public class HubDispatcher
    {
        private readonly HubConfiguration configuration;

        public HubDispatcher(HubConfiguration configuration)
        {
            this.configuration = configuration;
        }

        private static ConnectionManager Manager
        {
            get { return GlobalHost.ConnectionManager; }
        }

        /// <summary>Answers one request to the path the dispatcher is mapped to.</summary>
        public async Task ProcessRequest(HttpContextBase context)
        {
            string op = ((string)context.Items["owin.RemainingPath"] ?? "").Trim('/');
            var request = new SystemWebRequest(context);
            string connectionId = context.Request.QueryString["connectionToken"] ?? context.Request.QueryString["connectionId"];
            object answer;

            if (op == "negotiate")
            {
                connectionId = Guid.NewGuid().ToString();
                // The token is the bare connection id. SignalR instead hands out a protected token
                // that also carries the user's identity.
                answer = new { ConnectionId = connectionId, ConnectionToken = connectionId, ProtocolVersion = "1.5" };
            }
            else if (op == "connect" || op == "reconnect")
            {
                Manager.Add(connectionId);
                await (op == "connect" ? OnConnected(request, connectionId) : OnReconnected(request, connectionId));
                answer = new { };
            }
            else if (op == "send" && Manager.Has(connectionId))
            {
                await OnReceived(request, connectionId, context.Request.Form["data"]);
                // The reply holds only the call id I. The hub method's return value is not sent
                // back as R, and an exception from the hub escapes the request instead of coming
                // back as E, unlike in SignalR.
                answer = new { I = JObject.Parse(context.Request.Form["data"])["I"] };
            }
            else if (op == "poll" && Manager.Has(connectionId))
            {
                // The queue is drained at once, even when it is empty. SignalR's long polling
                // holds the request open until a message arrives or a timeout passes.
                answer = new { M = Manager.Drain(connectionId).Select(m => new { H = m.Hub, M = m.Method, A = m.Args }) };
            }
            else if (op == "abort" && Manager.Has(connectionId))
            {
                Manager.Remove(connectionId);
                await OnDisconnected(request, connectionId, true);
                answer = new { };
            }
            else
            {
                context.Response.StatusCode = 400;
                return;
            }
            context.Response.ContentType = "application/json";
            context.Response.Write(JsonConvert.SerializeObject(answer));
        }

        /// <summary>
        /// The three base hooks finish at once and create no hub, so no Hub.OnConnected,
        /// OnReconnected or OnDisconnected is called. SignalR's HubDispatcher runs these on each
        /// hub.
        /// </summary>
        protected virtual Task OnConnected(IRequest request, string connectionId)
        {
            return Task.FromResult(0);
        }

        protected virtual Task OnReconnected(IRequest request, string connectionId)
        {
            return Task.FromResult(0);
        }

        protected virtual Task OnDisconnected(IRequest request, string connectionId, bool stopCalled)
        {
            return Task.FromResult(0);
        }

        /// <summary>Runs the hub method named in data on a hub created by the configured activator.</summary>
        protected virtual Task OnReceived(IRequest request, string connectionId, string data)
        {
            var call = JObject.Parse(data);
            string hubName = (string)call["H"];
            string methodName = (string)call["M"];
            var hubType = HubTypes().FirstOrDefault(t => t.Name.Equals(hubName, StringComparison.OrdinalIgnoreCase));
            if (hubType == null)
                throw new InvalidOperationException("No hub " + hubName);
            // Only an [Authorize] on the hub class or one of its bases is honoured, and one on the
            // method is ignored. SignalR checks both.
            var authorize = hubType.GetCustomAttribute<AuthorizeAttribute>(true);
            if (authorize != null && !authorize.UserAuthorized(request.User))
                throw new UnauthorizedAccessException("Not authorized to call hub " + hubName);
            var method = hubType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name.Equals(methodName, StringComparison.OrdinalIgnoreCase) && m.DeclaringType != typeof(Hub) && m.DeclaringType != typeof(object));
            if (method == null)
                throw new InvalidOperationException("No method " + methodName + " on hub " + hubName);

            var activator = (IHubActivator)configuration.Resolver.GetService(typeof(IHubActivator));
            var hub = activator.Create(new HubDescriptor { Name = hubType.Name, HubType = hubType });
            hub.Context = new HubCallerContext(request, connectionId);
            SetClients(hub, hubType, connectionId);
            var args = (JArray)call["A"] ?? new JArray();
            var parameters = method.GetParameters();
            // The method is chosen by name alone. Missing arguments become null and extra ones are
            // dropped, whereas SignalR rejects a call whose argument count matches no method of
            // that name.
            var values = parameters.Select((p, i) => i < args.Count ? args[i].ToObject(p.ParameterType) : null).ToArray();
            // The hub is not disposed after the call, unlike in SignalR, which disposes each hub
            // it creates once the invocation ends.
            return method.Invoke(hub, values) as Task ?? Task.FromResult(0);
        }

        private static void SetClients(IHub hub, Type hubType, string connectionId)
        {
            ((Hub)hub).Clients = new ClientsContext<object>(Manager, hubType.Name, connectionId);
            for (var t = hubType; t != null; t = t.BaseType)
            {
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Hub<>))
                {
                    var clientType = t.GetGenericArguments()[0];
                    var clients = Activator.CreateInstance(typeof(ClientsContext<>).MakeGenericType(clientType), Manager, hubType.Name, connectionId);
                    t.GetProperty("Clients", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly).SetValue(hub, clients);
                }
            }
        }

        private static IEnumerable<Type> HubTypes()
        {
            return System.Web.Compilation.BuildManager.GetReferencedAssemblies().Cast<Assembly>()
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                .Where(t => typeof(Hub).IsAssignableFrom(t) && !t.IsAbstract);
        }
    }
}

namespace Owin
{
    public static class OwinExtensions
    {
        /// <summary>Serves SignalR on this branch with the dispatcher type resolved from the configuration.</summary>
        public static IAppBuilder RunSignalR<TConnection>(this IAppBuilder builder, Microsoft.AspNet.SignalR.HubConfiguration configuration)
            where TConnection : HubDispatcher
        {
            builder.Run(context =>
            {
                var dispatcher = (HubDispatcher)configuration.Resolver.GetService(typeof(TConnection));
                return dispatcher.ProcessRequest(context);
            });
            return builder;
        }
    }
}
