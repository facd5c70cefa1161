/*
 * Keeps help-page settings on the HttpConfiguration. The documentation provider replaces Web API's
 * own service, and samples live in one dictionary stored in config.Properties under a fixed key,
 * keyed by media type.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Web.Http;
using System.Web.Http.Description;

namespace CalneVo.Interview.Data.WebApi.Areas.HelpPage
{
    public static class HelpPageConfigurationExtensions
    {
        private const string SamplesKey = "HelpPage.Samples";

        public static void SetDocumentationProvider(this HttpConfiguration config, IDocumentationProvider documentationProvider)
        {
            config.Services.Replace(typeof(IDocumentationProvider), documentationProvider);
        }

        /// <summary>Sets the sample shown for every API that takes or gives that media type.</summary>
        public static void SetSampleForMediaType(this HttpConfiguration config, object sample, MediaTypeHeaderValue mediaType)
        {
            // Keyed by the bare media type, such as "application/json", so parameters like charset
            // are dropped; a second call for the same type replaces the first sample.
            GetSamples(config)[mediaType.MediaType] = sample;
        }

        public static ConcurrentDictionary<string, object> GetSamples(this HttpConfiguration config)
        {
            // GetOrAdd creates the dictionary on the first call, so every caller, including the
            // help controller, sees the same instance.
            return (ConcurrentDictionary<string, object>)config.Properties.GetOrAdd(SamplesKey, k => new ConcurrentDictionary<string, object>());
        }
    }
}
