/*
 * Registers the HelpPage MVC area with one route under Help/ that defaults to the Help
 * controller's Index action, then applies the Web API help page configuration.
 */
using System.Web.Http;
using System.Web.Mvc;

namespace CalneVo.Interview.Data.WebApi.Areas.HelpPage
{
    public class HelpPageAreaRegistration : AreaRegistration 
    {
        public override string AreaName 
        {
            get 
            {
                return "HelpPage";
            }
        }

        public override void RegisterArea(AreaRegistrationContext context) 
        {
            // The apiId segment is optional, so both Help/ and Help/Index reach the index page.
            context.MapRoute(
                "HelpPage_Default",
                "Help/{action}/{apiId}",
                new { controller = "Help", action = "Index", apiId = UrlParameter.Optional });

            HelpPageConfig.Register(GlobalConfiguration.Configuration);
        }
    }
}
