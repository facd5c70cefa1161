using System;
using System.Configuration;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Optimization;
using System.Web.Routing;
using Quartz;
using CalneVo.Interview.Data.WebApi;


namespace CalneVo.Interview.Data.WebApi
{
    public class WebApiApplication : HttpApplication
    {
        protected void Application_Start()
        {
            var logger = Common.Logging.LogManager.GetLogger(WebApiConfig.LOG_GENERAL);
            logger.Info("Application_Start");
            logger.Debug("RegisterAllAreas");
            AreaRegistration.RegisterAllAreas();

            logger.Debug("Configure");
            GlobalConfiguration.Configure(WebApiConfig.Register);

            /* COMMENT ON Response Streaming and Buffering:
             * In transport-streaming scenarios where you send large content, and not to be put in-memory or on disk (only passes through), 
             * you will need to replace the buffer policy, because WebHost does this by default (it enables buffering).
             * Here is the solution for "streamed" responses (which enables buffering) using WebHost. 
             * You have to replace the web host buffer policy selector with a new observer of the WebHostBufferPolicySelector and then force No Buffer:
             */
            logger.Debug("Replace Buffer Policy");
            // Replaces the selector for the whole application, so every response passes through
            // NoBufferPolicy.
            GlobalConfiguration.Configuration.Services.Replace(typeof(System.Web.Http.Hosting.IHostBufferPolicySelector), new NoBufferPolicy());
            
            //Other settings besides WebApi that are in App_Start but are not referenced in Application code must be referenced here 
            logger.Debug("RegisterGlobalFilters");
            FilterConfig.RegisterGlobalFilters(GlobalFilters.Filters);

            logger.Debug("RegisterRoutes");
            RouteConfig.RegisterRoutes(RouteTable.Routes);

            logger.Debug("RegisterBundles");
            BundleConfig.RegisterBundles(BundleTable.Bundles);

            SimpleInjectorWebApiInitializer.Initialize();

            logger.Info("Application_Start done");
        }

        protected void Application_End()
        {
            var logger = Common.Logging.LogManager.GetLogger(WebApiConfig.LOG_GENERAL);
            logger.Debug("Application_End");

            // let Quartz finish normally, but don't block if it doesn't
            var runtime = (HttpRuntime)typeof(HttpRuntime).InvokeMember("_theRuntime",
                BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.GetField, null, null, null);

            if (runtime != null)
            {
                var shutDownMessage = (string)runtime.GetType().InvokeMember("_shutDownMessage",
                    BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetField, null, runtime, null);
                logger.Info(shutDownMessage);
            }

            var quartz = (IScheduler)GlobalConfiguration.Configuration.DependencyResolver.GetService(typeof(IScheduler));
            if (quartz != null)
            {
                // Shutdown() without an argument does not wait for running jobs, so
                // Application_End is not held up.
                quartz.Shutdown();
            }

            Common.Logging.LogManager.GetLogger(WebApiConfig.LOG_GENERAL).Debug("Application_End done");
            // Runs last, after the final log line of this method.
            CalneVo.Interview.Logging.InterviewerEventSource.Log.Shutdown();
        }

        public void Application_BeginRequest(Object sender, EventArgs e)
        {
            // A batch POST with no authenticated user and no Authorization header gets 401.
            // CompleteRequest skips the rest of the pipeline, but this method keeps running, so
            // the OPTIONS check below still applies. These requests get no CORS headers.
            if(Request.HttpMethod == "POST" && (Request.RawUrl.EndsWith("/api/v1/batch") && !Request.IsAuthenticated && Request.Headers["Authorization"] == null))
            {
                var log = Common.Logging.LogManager.GetLogger(WebApiConfig.LOG_TRAFFIC);
                // Strips everything up to "api/v1/", so the log shows e.g. "batch".
                log.InfoFormat("REQ: {0}: {1} as anonymous", Request.HttpMethod, Regex.Replace(Request.RawUrl, "^.*\\/api\\/v1\\/", ""));
                HttpContext.Current.Response.StatusCode = 401;
              
                (sender as HttpApplication).CompleteRequest();
                var message = string.Format("RESP 401: POST: batch");
                log.Info(message);
            }
            else if (Request.Headers["Origin"] != null)
            {
                Uri originUri;
                if (Uri.TryCreate(Request.Headers["Origin"], UriKind.Absolute, out originUri))
                {
                    var originBuilder = new UriBuilder() { Scheme = originUri.Scheme, Host = Request.Url.DnsSafeHost, Port = originUri.Port };
                    Context.Response.AddHeader("Access-Control-Allow-Origin", originBuilder.Uri.ToString().TrimEnd('/'));
                    // The allowed origin differs per request, so caches must key on Origin.
                    Context.Response.AddHeader("Vary", "Origin");
                }
            }

          

            if (Request.HttpMethod == "OPTIONS")
            {                
                // 86400 seconds is 1 day, how long a browser may cache the preflight result.
                HttpContext.Current.Response.AddHeader("Access-Control-Max-Age", "86400"); // 1 day
            }
        }
    }
}
