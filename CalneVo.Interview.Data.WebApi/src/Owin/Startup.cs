/*
 * Mounts SignalR under the /signalr path and connects it to the SimpleInjector container, so hubs
 * and their dependencies are resolved from the container.
 */
using Microsoft.Owin;
using Owin;
using CalneVo.Interview.Data.WebApi;
using CalneVo.Interview.Data.WebApi.SimpleInjectorSignalRIntegration;
using System.Web;


[assembly: OwinStartup(typeof(CalneVo.Interview.Data.WebApi.Owin.Startup))]

namespace CalneVo.Interview.Data.WebApi.Owin
{
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            Common.Logging.LogManager.GetLogger(WebApiConfig.LOG_GENERAL).Debug("OwinStartup Configuration");
            app.Map("/signalr", map =>
            {
                var hubConfiguration = new Microsoft.AspNet.SignalR.HubConfiguration()
                {
                    EnableJSONP = false,
                    EnableDetailedErrors = false
                };

                // Must run before RunSignalR, because it registers the dispatcher and the hub
                // activator in this hubConfiguration's resolver, and RunSignalR takes that same
                // configuration.
                SimpleInjectorSignalRExtensions.EnableSignalR(SimpleInjectorWebApiInitializer.Container, hubConfiguration);
                Common.Logging.LogManager.GetLogger(WebApiConfig.LOG_GENERAL).Debug("calling map.RunSignalR");
                map.RunSignalR<SimpleInjectorHubDispatcher>(hubConfiguration);
            });
        }
    }
}
