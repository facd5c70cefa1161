/*
 * Trace records are read through the shared data context and filtered by values inside each
 * record's JSON payload. Both filter methods apply a substring prefilter before ToList, then parse
 * each loaded payload with Json.NET to compare the exact field. That work runs inside Task.Run,
 * off the caller's thread.
 */
using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using CalneVo.Interview.Data.Service.Persistence.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TrackableEntities.Patterns;
using Newtonsoft.Json.Linq;
using CalneVo.Interview.Data.Service.EF.Contexts;

namespace CalneVo.Interview.Data.Service.EF.Repositories
{
    public partial class TraceRepository : ITraceRepository
    {
        private IInterviewerDataContext context;

        public TraceRepository(IInterviewerDataContext context)
        {
            this.context = context;
        }

        public Task<IEnumerable<Trace>> GetTraces()
        {
            // AsEnumerable defers the query, so rows are read only when the caller enumerates the
            // result.
            return Task.FromResult(context.Traces.AsEnumerable());
        }

        public async Task<IEnumerable<Trace>> GetTracesForUser(string userName)
        {
            // JSON text writes a backslash as two, so a user name like a\b appears as a\\b in the
            // raw payload; the prefilter must search for that form.
            var escapedUserName = userName.Replace("\\", "\\\\");
            var traces = await Task.Run(() =>
            {
                return
                      (from t
                       in context.Traces.Where(t => t.Payload.Contains(escapedUserName)).ToList().Select(t => t)
                          .Where(t =>
                       {
                           var jsonObj = JObject.Parse(t.Payload);

                           // Comparing the parsed value drops prefilter hits such as longer names
                           // that merely contain this one.
                           return userName == jsonObj["userName"].ToString();
                       })
                       select (t)).Select(t =>
                       {
                           return t;
                       });
            });

            return traces;
        }

        public async Task<IEnumerable<Trace>> GetTracesForRecording(int recordingId)
        {
            var traces = await Task.Run(() =>
            {
                return
                  (from t
                   in context.Traces.Where(t => t.Payload.Contains("recordingId")).ToList().Select(t => t)
                   .Where(t =>
                   {
                       var jsonObj = JObject.Parse(t.Payload);

                       // The prefilter only checks that the text recordingId appears; this cast
                       // and comparison keep payloads whose recordingId equals the requested
                       // number.
                       return recordingId == (int)jsonObj["recordingId"];
                   })
                   select (t)).Select(t =>
                   {
                       return t;
                   });
            });

            return traces;
        }
    }
}
