/*
 * Serves the help pages. Index lists every API description from Web API's explorer, sorted by
 * relative path and then by HTTP method name. Api shows one description, found by its friendly id,
 * together with the samples stored on the configuration.
 */
using System.Linq;
using System.Web.Http;
using System.Web.Mvc;

namespace CalneVo.Interview.Data.WebApi.Areas.HelpPage.Controllers
{
    /// <summary>Lists the Web API from the API explorer, and shows one API with its parameters.</summary>
    public class HelpController : Controller
    {
        public ActionResult Index()
        {
            ViewBag.Title = "API";
            return View(GlobalConfiguration.Configuration.Services.GetApiExplorer().ApiDescriptions
                .OrderBy(a => a.RelativePath).ThenBy(a => a.HttpMethod.Method).ToList());
        }

        public ActionResult Api(string apiId)
        {
            var config = GlobalConfiguration.Configuration;
            // Each request scans all descriptions for the id; if none matches, the response is 404
            // instead of an empty view.
            var api = config.Services.GetApiExplorer().ApiDescriptions.FirstOrDefault(a => a.GetFriendlyId() == apiId);
            if (api == null)
                return HttpNotFound();
            ViewBag.Title = api.HttpMethod.Method + " " + api.RelativePath;
            ViewBag.Samples = config.GetSamples();
            return View(api);
        }
    }
}
