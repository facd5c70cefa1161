/*
 * Quartz job that restarts the recorder service for recorder 1 on demand. It skips while a
 * recording is running, warns clients, recycles the service, and then unloads the ASP.NET app
 * domain so the web application restarts. Errors are logged, not rethrown.
 */
using Common.Logging;
using Microsoft.AspNet.SignalR;
using Quartz;
using CalneVo.Interview.Data.WebApi.Hubs;
using CalneVo.Interview.Data.WebApi.Models;
using CalneVo.Interview.Data.WebApi.Models.Extensions;
using CalneVo.Interview.Data.WebApi.WindowsServices;
using System;
using System.Threading.Tasks;
using System.Web;

namespace CalneVo.Interview.Data.WebApi.QuartzJobs
{
    public class RecycleRecorderJob : IJob
    {
        private Microsoft.AspNet.SignalR.IHubContext Hub { get { return hub.Value; } }
        RecorderManagerService recorderManagerService;
        private ILog logger = LogManager.GetLogger<RecycleRecorderJob>();

        private Lazy<IHubContext> hub = new Lazy<IHubContext>(
            () => GlobalHost.ConnectionManager.GetHubContext<InterviewerHub>()
        );

        public RecycleRecorderJob(RecorderManagerService recorderManagerService_)
        {
            recorderManagerService = recorderManagerService_;
        }

        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                logger.Info("Attempting to recycle recorder service");
                int recorderId = 1;

                // Determine if recording
                var recorder = await recorderManagerService.GetRecorder(recorderId);
                if (recorder != null)
                {
                    // A recycle mid-recording would cut the recording short, so this run ends
                    // without notifying clients.
                    if (recorder.RecorderStatus == RecorderStatus.Recording)
                    {
                        logger.Info("Recorder service is currently recording; will defer recycle");
                        return;
                    }


                    // Let client know to stop communicating with server
                    Hub.Clients.All.recorderRecycling(recorderId, true);

                    // Logs the service name, process id and path stored on the recorder before the
                    // recycle attempt.
                    logger.Debug($"RecycleRecorderJob AppServiceName = {recorder.AppServiceName}");
                    logger.Debug($"RecycleRecorderJob AppProcessID = {recorder.AppProcessID}");
                    logger.Debug($"RecycleRecorderJob AppPath = {recorder.AppPath}");

                    if (recorder.RecycleRecorder())
                    {
                        // A successful manual recycle starts the hub's retry count over, so later
                        // service errors again get up to MaxRecycleRetries attempts.
                        recorder.RecycleCount = 0;      // reset recycle count for manual recycle
                    }
                    else
                    {
                        // On failure the count is left as it is, and the app domain is still
                        // unloaded below.
                        logger.Error("Error while recycling recorder service");
                    }

                    // recycle the app pool to revoke any connections from privious recorder service
                    HttpRuntime.UnloadAppDomain();
                }
            }
            catch (Exception err)
            {
                // An exception raised before the unload skips it, so the app domain stays loaded
                // for that run.
                logger.Error($"Exception while recycling recorder service", err);
            }
        }
    }
}
