using System.Web.Mvc;
using System.Web.Routing;

namespace CalneVo.Interview.Data.WebApi
{
    /// <summary>MVC pages (Home, Help); the Web API routes are registered before these.</summary>
    public class RouteConfig
    {
        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");

            routes.MapRoute(
                name: "Default",
                url: "{controller}/{action}/{id}",
                defaults: new { controller = "Home", action = "Index", id = UrlParameter.Optional });
        }
    }
}
