// Stand-in for AspnetWebApi2Helpers.Serialization, which no registry serves: Web API formatters
// that write an object referenced more than once only once, and later references to it as a
// reference ($id/$ref in JSON, z:Id/z:Ref in XML).
using System;
using System.Linq;
using System.Net.Http.Formatting;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace AspnetWebApi2Helpers.Serialization
{
    public static class MediaTypeFormatterCollectionExtensions
    {
        public static void JsonPreserveReferences(this MediaTypeFormatterCollection formatters)
        {
            formatters.JsonFormatter.SerializerSettings.PreserveReferencesHandling = PreserveReferencesHandling.Objects;
        }

        public static void XmlPreserveReferences(this MediaTypeFormatterCollection formatters)
        {
            var old = formatters.XmlFormatter;
            if (old == null)
                return;
            var replacement = new PreserveReferencesXmlMediaTypeFormatter();
            formatters.Insert(formatters.IndexOf(old), replacement);
            formatters.Remove(old);
        }
    }

    public class PreserveReferencesXmlMediaTypeFormatter : XmlMediaTypeFormatter
    {
        public override DataContractSerializer CreateDataContractSerializer(Type type)
        {
            return new DataContractSerializer(type, new DataContractSerializerSettings { PreserveObjectReferences = true });
        }
    }
}
