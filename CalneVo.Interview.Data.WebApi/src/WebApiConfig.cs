/*
 * Builds the Web API pipeline: JSON and XML formatters that preserve object references, two
 * message handlers, an unhandled-exception logger, attribute routes, a batch endpoint and a
 * conventional route. Application_Start passes Register to GlobalConfiguration.Configure.
 */
using System.Web.Http;
using System.Web.Http.ExceptionHandling;
using System.Web.Http.Batch;

using AspnetWebApi2Helpers.Serialization;
using CalneVo.Interview.Data.WebApi.ErrorHandling;
using CalneVo.Interview.Data.WebApi.MessageHandlers;



namespace CalneVo.Interview.Data.WebApi
{
    public static class WebApiConfig
    {
        /// <summary>
        /// Logger names passed to LogManager.GetLogger across the application; Traffic is used for
        /// request logging in Application_BeginRequest.
        /// </summary>
        public const string LOG_GENERAL = "General";
        public const string LOG_TRAFFIC = "Traffic";

        public static void Register(HttpConfiguration config)
        {
            // Web API configuration and services
            // By default, preserve object references, aka, do not duplicate object that are referenced multiple times
            config.Formatters.JsonPreserveReferences();
            config.Formatters.XmlPreserveReferences();

            // Message handlers run in the order they are added, so MessageHandler sees each
            // request before CorsMessageHandler does.
            config.MessageHandlers.Add(new MessageHandler());
            config.MessageHandlers.Add(new CorsMessageHandler());
            
            // add the exception logger
            config.Services.Add(typeof(IExceptionLogger), new UnhandledExceptionLogger());

            // Web API routes
            config.MapHttpAttributeRoutes();

            // Mapped before DefaultApi, because api/v1/batch would otherwise also match
            // api/v1/{controller} with batch as the controller.
            config.Routes.MapHttpBatchRoute("DefaultApiBatch", "api/v1/batch",
                        new MarkingBatchHandler(GlobalConfiguration.DefaultServer)); 

            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/v1/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );
        }
    }
}
