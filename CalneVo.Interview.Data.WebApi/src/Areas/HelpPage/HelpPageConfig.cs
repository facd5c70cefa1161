using System.Web.Http;
using System.Web.Http.Description;
using System.Net.Http.Headers;

namespace CalneVo.Interview.Data.WebApi.Areas.HelpPage
{
    /// <summary>
    /// Use this class to customize the Help Page.
    /// For example you can set a custom <see cref="System.Web.Http.Description.IDocumentationProvider"/> to supply the documentation
    /// or you can provide the samples for the requests/responses. For more information refer to the Help Page documentation at  (http://go.microsoft.com/fwlink/?LinkID=282005).
    /// </summary>
    public static class HelpPageConfig
    {
        public static void Register(HttpConfiguration config)
        {
            // Needs a current HttpContext to map the path, so this must run during an ASP.NET
            // request or application start. The XML file must exist under App_Data.
            config.SetDocumentationProvider(new XmlDocumentationProvider(System.Web.HttpContext.Current.Server.MapPath("~/App_Data/XmlDocument.xml")));
            config.SetSampleForMediaType(
                new TextSample("Binary JSON content. See http://bsonspec.org for details."),
                new MediaTypeHeaderValue("application/bson"));
        }
    }
}
