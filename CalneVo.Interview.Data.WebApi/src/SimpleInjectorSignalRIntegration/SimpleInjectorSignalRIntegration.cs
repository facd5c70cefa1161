/*
 * Adapters between SignalR and SimpleInjector. The activator builds each hub from the container by
 * its hub type. The dispatcher wraps the four connection events it overrides in an async scope, so
 * scoped services resolved while one event is handled live only as long as that event.
 */
using System;
using SimpleInjector;
using SimpleInjector.Lifestyles;

using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using System.Threading.Tasks;

namespace CalneVo.Interview.Data.WebApi.SimpleInjectorSignalRIntegration
{
    public class SimpleInjectorHubActivator : IHubActivator
    {
        private readonly Container _container;

        public SimpleInjectorHubActivator(Container container)
        {
            _container = container;
        }

        public IHub Create(HubDescriptor descriptor)
        {
            // Resolves whatever the container has registered for the hub type; the cast needs that
            // registration to implement IHub.
            return (IHub)_container.GetInstance(descriptor.HubType);
        }
    }

    public class SimpleInjectorHubDispatcher : HubDispatcher
    {
        private readonly Container _container;

        public SimpleInjectorHubDispatcher(Container container, HubConfiguration configuration)
            : base(configuration)
        {
            _container = container;
        }

        protected override Task OnConnected(IRequest request, string connectionId)
        {
            return Invoke(() => base.OnConnected(request, connectionId));
        }

        protected override Task OnReceived(IRequest request, string connectionId, string data)
        {
            return Invoke(() => base.OnReceived(request, connectionId, data));
        }

        protected override Task OnDisconnected(IRequest request, string connectionId, bool stopCalled)
        {
            return Invoke(() => base.OnDisconnected(request, connectionId, stopCalled));
        }

        protected override Task OnReconnected(IRequest request, string connectionId)
        {
            return Invoke(() => base.OnReconnected(request, connectionId));
        }

        /// <summary>
        /// The scope is disposed only after the awaited handler completes, so scoped instances
        /// survive across its awaits; AsyncScopedLifestyle follows the async flow rather than the
        /// thread.
        /// </summary>
        private async Task Invoke(Func<Task> method)
        {
            using (AsyncScopedLifestyle.BeginScope(_container))
            {
                await method();
            }
        }
    }
}
