/*
 * Builds a CSV audit report from stored trace records and returns it as a downloadable Report.csv
 * attachment. At construction, reflection over the InterviewerEventSource EventIds and Keywords
 * constants fills two dictionaries mapping numeric values to constant names. FormatAuditTrail uses
 * these to turn each trace's event id and keyword into readable text. Each row has five fixed
 * columns followed by one column per public property of EventData, filled by deserializing the
 * trace's JSON payload. The whole report is written into a memory stream that is rewound before
 * the response reads it.
 */
using Newtonsoft.Json;
using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using CalneVo.Interview.Data.Service.Persistence.UnitsOfWork;
using CalneVo.Interview.Data.WebApi.Attributes.Authorization;
using CalneVo.Interview.Logging;
using System;
using System.Collections.Generic;
using Microsoft.Diagnostics.Tracing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Results;

namespace CalneVo.Interview.Data.WebApi.Controllers
{
    [RoutePrefix("api/v1/Report")]
    public class ReportController: BaseController
    {
        private IInterviewerUnitOfWork unitOfWork;
        /// <summary>
        /// Keyed by numeric value; if two constants share a value, the one reflected last
        /// overwrites the earlier name.
        /// </summary>
        private Dictionary<int, string> eventIdLookup = new Dictionary<int, string>();
        private Dictionary<int, string> eventTypeLookup = new Dictionary<int, string>();

        private struct EventData
        {
            public string UserName { get; set; }
            public string RecordingId { get; set; }
            public string Destination { get; set; }
            public string MachineName { get; set; }
            public string Source { get; set; }
            public string Filename { get; set; }
            public string DiscType { get; set; }
            public string DiscContents { get; set; }
            public string AssignerName { get; set; }
        }

        public ReportController(IInterviewerUnitOfWork _unitOfWork, Interview.Security.Interface.IAuthenticationService _authSvc, Interview.Security.Interface.IAuthorizationService _authzSvc, Common.Logging.ILog _diagnosticLogger) : base(_unitOfWork, _authSvc, _authzSvc, _diagnosticLogger) {
            unitOfWork = _unitOfWork;

            // Initlalize event IDs
            InitEventIdLookup();

            // Initialize event keywords
            InitEventTypeLookup();
        }

        private void InitEventIdLookup()
        {
            FieldInfo[] fi = typeof(InterviewerEventSource.EventIds).GetFields(BindingFlags.Static | BindingFlags.Public);
            foreach (var ff in fi)
            {
                // Only compile-time int constants are taken; static readonly fields and fields of
                // other types are skipped.
                if ((ff.Attributes & FieldAttributes.Literal) > 0 &&
                    ff.IsLiteral && ff.FieldType == typeof(int))
                {
                    eventIdLookup[(int)ff.GetValue(null)] = ff.Name;
                }
            }
        }

        private void InitEventTypeLookup()
        {
            FieldInfo[] fi = typeof(InterviewerEventSource.Keywords).GetFields(BindingFlags.Static | BindingFlags.Public);
            foreach (var ff in fi)
            {
                if ((ff.Attributes & FieldAttributes.Literal) > 0 &&
                    ff.IsLiteral && ff.FieldType == typeof(EventKeywords))
                {
                    // The key is the keyword cast to int, so a trace's EventKeywords must equal
                    // one declared keyword exactly or the lookup in FormatAuditTrail throws.
                    eventTypeLookup[(int)(EventKeywords)ff.GetValue(null)] = ff.Name;
                }
            }
        }


        [AnyAuthorize(false)]
        [Route("Audit")]
        public async Task<IHttpActionResult> GetAuditReport()
        {
            // The memory stream must stay open, because StreamContent reads it from position 0
            // after FormatAuditTrail flushes and rewinds it.
            StreamWriter stream = new StreamWriter(new MemoryStream());
            await FormatAuditTrail(stream);

            ResponseMessageResult reponseMessage = ResponseMessage(new HttpResponseMessage(HttpStatusCode.OK));
            reponseMessage.Response.Content = new StreamContent(stream.BaseStream);
            reponseMessage.Response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
            reponseMessage.Response.Content.Headers.ContentDisposition.FileName = "Report.csv";
            // An attachment disposition with a generic binary type makes clients save the body as
            // Report.csv rather than display it.
            reponseMessage.Response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

            return reponseMessage;
        }

        private async Task FormatAuditTrail(StreamWriter stream)
        {
            stream.Write(Quote("Timestamp"));
            stream.Write(',');
            stream.Write(Quote("EventLevel"));
            stream.Write(',');
            stream.Write(Quote("EventType"));
            stream.Write(',');
            stream.Write(Quote("EventId"));
            stream.Write(',');
            stream.Write(Quote("Description"));
            stream.Write(',');

            // Header names and row values both come from EventData's public properties via the
            // same reflection call, so adding a property adds a column to the header and to every
            // row.
            Type dataType = typeof(EventData);
            string[] propertyNameStrings = dataType.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Select(p => Quote(p.Name)).ToArray();
            string propertyNameString = String.Join(",", propertyNameStrings);
            stream.Write(propertyNameString);
            stream.Write(Environment.NewLine);

            // For reading property values at runtime
            string[] propertyNames = dataType.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Select(p => p.Name).ToArray();

            (await unitOfWork.TraceRepository.GetTraces()).ToList()
                .ForEach(t => {
                    stream.Write(Quote(t.Timestamp.ToString()));
                    stream.Write(',');
                    stream.Write(Quote(((EventLevel)t.Level).ToString()));
                    stream.Write(',');
                    // The dictionary indexers throw KeyNotFoundException for a keyword or event id
                    // that has no declared constant, which aborts the whole report.
                    stream.Write(Quote(eventTypeLookup[(int)t.EventKeywords]));
                    stream.Write(',');
                    stream.Write(Quote(eventIdLookup[t.EventId]));
                    stream.Write(',');
                    stream.Write(Quote(t.FormattedMessage));
                    stream.Write(',');

                    // JSON fields whose names match EventData properties fill it; absent fields
                    // stay null and are written as empty quoted values.
                    EventData eventData = JsonConvert.DeserializeObject<EventData>(t.Payload);
                    for (int i = 0; i < propertyNames.Length; i++) {
                        var val = dataType.GetProperty(propertyNames[i]).GetValue(eventData);
                        stream.Write(Quote(val == null ? "" : val.ToString()));
                        // No comma after the last property, so each row has as many fields as the
                        // header.
                        if (i < propertyNames.Length - 1) {
                            stream.Write(',');
                        }
                    }

                    stream.Write(Environment.NewLine);
                });

            stream.Flush();
            // Flush pushes buffered text into the memory stream, and rewinding lets the response
            // read it from the start.
            stream.BaseStream.Position = 0;
        }

        /// <summary>
        /// Wraps the value in double quotes and doubles any embedded quote, so a value containing
        /// "hi" is written as ""hi"" inside the outer quotes; null becomes an empty quoted field.
        /// </summary>
        private string Quote(object o)
        {
            var s = o == null ? "" : o.ToString();
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }
    }
}
