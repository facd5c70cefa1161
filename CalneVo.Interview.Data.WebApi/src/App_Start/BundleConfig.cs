/*
 * Registers one style bundle, served at ~/Content/css, that holds only Site.css.
 */
using System.Web.Optimization;

namespace CalneVo.Interview.Data.WebApi
{
    public class BundleConfig
    {
        public static void RegisterBundles(BundleCollection bundles)
        {
            bundles.Add(new StyleBundle("~/Content/css").Include("~/Content/Site.css"));
        }
    }
}
