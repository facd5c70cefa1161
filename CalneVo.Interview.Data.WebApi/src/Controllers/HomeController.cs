/*
 * Returns the default view for the site's home page, with the page title set in ViewBag for the
 * view to use.
 */
using System.Web.Mvc;

namespace CalneVo.Interview.Data.WebApi.Controllers
{
    public class HomeController : Controller
    {
        public ActionResult Index()
        {
            ViewBag.Title = "Home Page";

            return View();
        }
    }
}
