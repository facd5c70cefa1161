/*
 * Every MVC action shows the Error view for unhandled exceptions when custom errors are on.
 */
using System.Web.Mvc;

namespace CalneVo.Interview.Data.WebApi
{
    public class FilterConfig
    {
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            filters.Add(new HandleErrorAttribute());
        }
    }
}
