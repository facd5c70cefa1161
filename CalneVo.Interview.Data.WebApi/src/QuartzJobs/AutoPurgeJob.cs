/*
 * Quartz job that purges expired recordings. It loads those older than AutoPurgeDaysToExpired,
 * purges each one through a RecordingController, then sends PurgeCompleted to every hub client.
 * The async work is run and waited on synchronously, so Execute returns a task that has already
 * finished.
 */
using Common.Logging;
using Microsoft.AspNet.SignalR;
using Quartz;
using SimpleInjector.Lifestyles;
using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using CalneVo.Interview.Data.Service.Persistence.UnitsOfWork;
using CalneVo.Interview.Data.WebApi.Controllers;
using CalneVo.Interview.Data.WebApi.Hubs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CalneVo.Interview.Data.WebApi.QuartzJobs
{
    public class AutoPurgeJob : IJob
    {
        /// <summary>
        /// JobFactory fills this from job data before Execute runs.
        /// </summary>
        public int AutoPurgeDaysToExpired { get; set; }

        /// <summary>
        /// Shared by all instances: a run that sees the flag set returns at once, and the static
        /// lock makes overlapping runs take turns.
        /// </summary>
        private static bool purging = false;
        private static object objectLock = new object();

        private SimpleInjector.Container container;
        private ILog log;

        public AutoPurgeJob(SimpleInjector.Container container)
        {
            this.container = container;
            log = LogManager.GetLogger(this.GetType());
        }

        private Microsoft.AspNet.SignalR.IHubContext Hub { get { return hub.Value; } }
        private Lazy<IHubContext> hub = new Lazy<IHubContext>(
            () => GlobalHost.ConnectionManager.GetHubContext<InterviewerHub>()
        );

        public Task Execute(IJobExecutionContext context)
        {
            if (purging)
            {
                return Task.CompletedTask;
            }

            log.DebugFormat("AutoPurgeJob started");
            lock (objectLock)
            {
                purging = true;
                try
                {
                    IEnumerable<Recording> recordings;

                    // The lookup gets its own scope, and each purge below gets another, so every
                    // scoped unit of work and controller is disposed after its step.
                    using (AsyncScopedLifestyle.BeginScope(container))
                    {
                        var uow = container.GetInstance<IInterviewerUnitOfWork>();
                        recordings = Task.Run(async () => await uow.RecordingRepository.GetExpiredRecordings(AutoPurgeDaysToExpired)).Result;
                        log.InfoFormat("Purging {0} recordings", recordings.Count());
                    }

                    recordings.ToList().ForEach(r =>
                    {
                        using (AsyncScopedLifestyle.BeginScope(container))
                        {
                            log.InfoFormat("Purging recording: {0}", r.RecordingID);
                            var rc = container.GetInstance<RecordingController>();
                            // A failed purge surfaces from Result as an exception that ends the
                            // loop; finally still clears the flag, but PurgeCompleted is not sent.
                            var result = Task.Run(async () => await rc.PurgeRecording(r.RecordingID)).Result;
                        }
                    });
                }
                finally
                {
                    purging = false;
                }
            }

            Hub.Clients.All.PurgeCompleted();

            log.DebugFormat("AutoPurgeJob ended");
            return Task.CompletedTask;
        }
    }
}
