/*
 * SignalR hub that clients call when the recording service fails. It reads recorder 1 from
 * RecorderManagerService and takes one of three paths: it leaves the recorder alone while it
 * records, disables it after too many recycles, or recycles it and forces the manager to
 * reinitialize. Clients hear the outcome through hub calls: recorderRecycling and recorderRecycled
 * go to everyone, and recordingServiceError goes to every client except the caller.
 */
using Common.Logging;
using Microsoft.AspNet.SignalR;
using CalneVo.Interview.Data.WebApi.Models;
using CalneVo.Interview.Data.WebApi.Models.Extensions;
using CalneVo.Interview.Data.WebApi.WindowsServices;
using System;
using System.Web.Configuration;

namespace CalneVo.Interview.Data.WebApi.Hubs
{
    [Microsoft.AspNet.SignalR.Authorize]
    public class InterviewerHub : Hub<IInterviewerHub>
    {
        /// <summary>
        /// Retry ceiling, read once per process by the static constructor. With the default of 3,
        /// attempts #1 to #3 are made, and a recorder whose RecycleCount is 3 or more is disabled.
        /// </summary>
        private static int MaxRecycleRetries = 3;

        private RecorderManagerService recorderManagerService;
        private ILog logger;

        static InterviewerHub()
        {
            // A missing or non-integer setting leaves the default of 3 in place.
            if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["RecordingServiceRecycleMaxRetries"]) &&
                int.TryParse(WebConfigurationManager.AppSettings["RecordingServiceRecycleMaxRetries"], out var maxRetries))
            {
                MaxRecycleRetries = maxRetries;
            }
        }

        public InterviewerHub(RecorderManagerService recorderManagerService, ILog logger)
        {
            this.recorderManagerService = recorderManagerService;
            this.logger = logger;
        }

        public async void RecordingServiceError()
        {
            logger?.Error("Recording service error");
            try
            {
                int recorderId = 1;

                var recorder = await recorderManagerService.GetRecorder(recorderId);
                if (recorder != null)
                {
                    // A recycle would end a live recording, so the error is dropped here and no
                    // client is notified.
                    if (recorder.RecorderStatus == RecorderStatus.Recording)
                    {
                        logger.Info("Recorder service is currently recording; will defer restart");
                        return;
                    }

                    if (recorder.RecycleCount >= MaxRecycleRetries)
                    {
                        logger?.Info("Exceeded retry attempts.  Disabling recording functionality");
                        recorder.RecorderStatus = RecorderStatus.Disabled;

                        Clients.Others.recordingServiceError();
                    }
                    else
                    {
                        logger?.Info($"Attempting to recycle recorder service (Attempt #{recorder.RecycleCount + 1})");
                        // Clients are told before the recycle starts; RecycleRecorderJob sends the
                        // same call with true instead of false.
                        Clients.All.recorderRecycling(recorderId, false);

                        if (recorder.RecycleRecorder())
                        {
                            // The manager has to rebuild its recorder state after the restart,
                            // before clients are told the recorder is back.
                            await recorderManagerService.EnsureInitializedAsync(true);    // force reinit

                            logger?.Info("Recorder service recycled.  Notifying clients.");
                            Clients.All.recorderRecycled(recorderId);
                        }
                        else
                        {
                            logger?.Error("Recorder service failed to recycle.");
                            Clients.Others.recordingServiceError();
                        }
                    }
                }
            }
            catch (Exception err)
            {
                logger.Error($"Exception while recycling recorder service", err);
                Clients.Others.recordingServiceError();
            }
        }
    }
}
