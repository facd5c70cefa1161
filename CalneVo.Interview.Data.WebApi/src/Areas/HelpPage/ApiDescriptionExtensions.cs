using System;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Http.Description;

namespace CalneVo.Interview.Data.WebApi.Areas.HelpPage
{
    // This sample provides extension methods for the ApiDescription class that generate friendly IDs for HTML content
    // that can be made part of the URL (e.g. the anchor identifiers). The friendly ID looks like:
    // HttpMethod-RelativePath?QueryParameterNames. For example, for the "Get a product by ID" sample, the friendly ID
    // would be GET-Products-id. The goal here is to produce short strings that are URL friendly.
    // 
    // Note that we recommend that you do not dynamically generate content (e.g. javascript fragments, images, or other
    // binary data) directly from this sample; instead you should pre-generate that content and save the content to disk.
    // If you do generate content dynamically then you should make sure to HTML encode any fields that might end up in
    // the content (such as descriptions) to prevent content/javascript injection attacks. For more information, please
    // visit http://www.asp.net/web-api.

    public static class ApiDescriptionExtensions
    {
        /// <summary>
        /// Turns an API description into an identifier for use as a URL anchor. For example, GET
        /// with "api/rec/{id}?x.y=1" gives "GET-api-rec-id_x-y".
        /// </summary>
        public static string GetFriendlyId(this ApiDescription description)
        {
            string[] split = description.RelativePath.Split('?');
            string path = split[0];
            string query = null;
            if (split.Length > 1)
            {
                System.Collections.Specialized.NameValueCollection queryNameValuePairs = HttpUtility.ParseQueryString(split[1]);
                string[] queryKeys = queryNameValuePairs.AllKeys;
                // Only the query parameter names are kept, joined with underscores. Their values
                // are dropped.
                query = String.Join("_", queryKeys);
            }

            System.Text.StringBuilder friendlyPathBuilder = new System.Text.StringBuilder(path);
            friendlyPathBuilder.Replace('/', '-');
            friendlyPathBuilder.Replace("{", String.Empty);
            friendlyPathBuilder.Replace("}", String.Empty);
            // Dots are replaced in the query names only. Dots in the path stay as they are.
            string friendlyQueryName = query != null ? "_" + query.Replace('.', '-') : String.Empty;
            return String.Format("{0}-{1}{2}", description.HttpMethod.Method, friendlyPathBuilder, friendlyQueryName);
        }
    }
}
