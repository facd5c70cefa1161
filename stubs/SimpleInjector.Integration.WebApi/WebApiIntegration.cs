// Stand-in for SimpleInjector.Integration.WebApi 4.x, which no registry serves (only 3.2.2, made for
// Simple Injector 3). Web API controllers are registered as transient components that Web API
// disposes, and each request's dependency scope is an async scope of the container, so services
// registered with AsyncScopedLifestyle live for one request.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dependencies;
using SimpleInjector.Diagnostics;
using SimpleInjector.Lifestyles;

namespace SimpleInjector
{
    public static class SimpleInjectorWebApiExtensions
    {
        /// <summary>Registers every controller type Web API finds in the application's assemblies.</summary>
        public static void RegisterWebApiControllers(this Container container, HttpConfiguration configuration)
        {
            var resolver = configuration.Services.GetHttpControllerTypeResolver();
            foreach (var type in resolver.GetControllerTypes(configuration.Services.GetAssembliesResolver()))
            {
                var registration = Lifestyle.Transient.CreateRegistration(type, container);
                registration.SuppressDiagnosticWarning(DiagnosticType.DisposableTransientComponent, "Web API disposes controllers");
                container.AddRegistration(type, registration);
            }
        }
    }
}

namespace SimpleInjector.Integration.WebApi
{
    public sealed class SimpleInjectorWebApiDependencyResolver : IDependencyResolver
    {
        private readonly Container container;
        private readonly Scope scope;

        public SimpleInjectorWebApiDependencyResolver(Container container) : this(container, null)
        {
        }

        private SimpleInjectorWebApiDependencyResolver(Container container, Scope scope)
        {
            this.container = container;
            this.scope = scope;
        }

        public IDependencyScope BeginScope()
        {
            return new SimpleInjectorWebApiDependencyResolver(container, AsyncScopedLifestyle.BeginScope(container));
        }

        public object GetService(Type serviceType)
        {
            // Types that are not registered (Web API asks for many of its own) are left to Web API.
            var producer = container.GetRegistration(serviceType, false);
            return producer == null ? null : producer.GetInstance();
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            var collection = typeof(IEnumerable<>).MakeGenericType(serviceType);
            return container.GetRegistration(collection, false) == null
                ? Enumerable.Empty<object>()
                : (IEnumerable<object>)container.GetInstance(collection);
        }

        public void Dispose()
        {
            scope?.Dispose();
        }
    }
}
