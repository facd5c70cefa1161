/*
 * Quartz job that stops recorder 1 once it has been recording for longer than
 * AutoStopAfterDurationMinutes, a value JobFactory fills from job data. The stop goes through
 * RecordersControllerHelper.ForceStopRecording inside a fresh scope. Any error is logged and
 * swallowed, so the returned task completes normally.
 */
using Common.Logging;
using Microsoft.AspNet.SignalR;
using Quartz;
using SimpleInjector.Lifestyles;
using CalneVo.Interview.Data.WebApi.Controllers;
using CalneVo.Interview.Data.WebApi.Hubs;
using CalneVo.Interview.Data.WebApi.Models;
using CalneVo.Interview.Data.WebApi.WindowsServices;
using System;
using System.Threading.Tasks;

namespace CalneVo.Interview.Data.WebApi.QuartzJobs
{
    public class AutoStopJob : IJob
    {
        /// <summary>
        /// Compared with the minutes elapsed between RecordingStartTime and DateTime.Now.
        /// </summary>
        public int AutoStopAfterDurationMinutes { get; set; }

        private SimpleInjector.Container container;
        private static object objectLock = new object();
        private RecorderManagerService recorderManagerService;
        private ILog logger = LogManager.GetLogger<AutoStopJob>();

        public AutoStopJob(SimpleInjector.Container container_, RecorderManagerService recorderManagerService_)
        {
            container = container_;
            recorderManagerService = recorderManagerService_;
        }

        private Microsoft.AspNet.SignalR.IHubContext Hub { get { return hub.Value; } }
        private Lazy<IHubContext> hub = new Lazy<IHubContext>(
            () => GlobalHost.ConnectionManager.GetHubContext<InterviewerHub>()
        );

        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                int recorderId = 1;

                var recorder = await recorderManagerService.GetRecorder(recorderId);

                // Nothing happens for a missing recorder, one that is not recording, or one with
                // no start time.
                if (recorder != null && recorder.RecorderStatus == RecorderStatus.Recording)
                {
                    if (recorder.RecordingStartTime != null)
                    {
                        // The test is strictly greater: with a 120-minute limit, 120 minutes
                        // elapsed keeps recording and 121 stops it.
                        if ((DateTime.Now - recorder.RecordingStartTime.Value).TotalMinutes > AutoStopAfterDurationMinutes)
                        {
                            logger.InfoFormat("Stopping recorder {0} - duration exceeded {1}h", recorderId, AutoStopAfterDurationMinutes);

                            // The helper is resolved in its own scope, so its scoped dependencies
                            // end with this stop.
                            using (AsyncScopedLifestyle.BeginScope(container))
                            {
                                var recorderControllerHelper = container.GetInstance<RecordersControllerHelper>();

                                await recorderControllerHelper.ForceStopRecording(recorder);
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                logger.Error($"Exception while running auto stop job", err);
            }
        }
    }
}
