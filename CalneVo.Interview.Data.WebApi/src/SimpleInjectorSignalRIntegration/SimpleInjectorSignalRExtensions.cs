/*
 * Extension methods that connect a SimpleInjector container to SignalR by registering a
 * container-aware hub dispatcher and hub activator in a HubConfiguration's resolver; the
 * one-argument overload uses a new default configuration.
 */
using SimpleInjector;
using Microsoft.AspNet.SignalR;

namespace CalneVo.Interview.Data.WebApi.SimpleInjectorSignalRIntegration
{
    public static class SimpleInjectorSignalRExtensions
    {
        public static void EnableSignalR(this Container container)
        {
            EnableSignalR(container, new HubConfiguration());
        }

        public static void EnableSignalR(this Container container, HubConfiguration config)
        {
            SimpleInjectorHubActivator hubActivator = new SimpleInjectorHubActivator(container);

            // Each resolve creates a new dispatcher, and every dispatcher shares the same
            // container and config.
            config.Resolver.Register(typeof(SimpleInjectorHubDispatcher), () => new SimpleInjectorHubDispatcher(container, config));
            config.Resolver.Register(typeof(Microsoft.AspNet.SignalR.Hubs.IHubActivator), () => hubActivator);
        }
    }
}
