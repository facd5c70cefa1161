/*
 * Ends an active recording on a recorder by stopping the device, waiting for the video file to
 * report a duration, marking the recording Completed and returning the recorder to Idle. It then
 * saves through the unit of work and pushes updates to every SignalR client. ForceStopRecording
 * finds the recording by the recorder's RecordingId and calls PutStopRecording with force set, so
 * no caller identity is needed. Other callers must pass both identities themselves. The hub
 * context is resolved only on first use and then reused for the helper's lifetime.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.Http.ModelBinding;
using System.Web.SessionState;
using Microsoft.AspNet.SignalR;
using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using CalneVo.Interview.Data.Service.Persistence.Exceptions;
using CalneVo.Interview.Data.Service.Persistence.UnitsOfWork;
using CalneVo.Interview.Data.WebApi.Attributes.Authorization;
using CalneVo.Interview.Data.WebApi.Hubs;
using CalneVo.Interview.Data.WebApi.Models;
using CalneVo.Interview.Data.WebApi.Models.Extensions;
using CalneVo.Interview.Data.WebApi.WindowsServices;
using CalneVo.Interview.Logging;
using CalneVo.Interview.Security;
using CalneVo.Interview.Security.Interface;
using CalneVo.Interview.VideoExport;
using TrackableEntities;
using Recorder = CalneVo.Interview.Data.WebApi.Models.Recorder;
using CalneVo.Interview.MediaInfo;

namespace CalneVo.Interview.Data.WebApi.Controllers
{
    public class RecordersControllerHelper : BaseController
    {
        private RecorderManagerService recorderMgr;
        private IInterviewerUnitOfWork unitOfWork;
        private ISecurityLogger logger;
        /// <summary>
        /// Resolved only when Hub is first read, which happens after a successful save, so building
        /// the helper does not touch GlobalHost.
        /// </summary>
        private Lazy<IHubContext> hub = new Lazy<IHubContext>(
            () => GlobalHost.ConnectionManager.GetHubContext<InterviewerHub>()
        );

        public RecordersControllerHelper(RecorderManagerService recorderMgr, IInterviewerUnitOfWork unitOfWork, IAuthenticationService authSvc, IAuthorizationService authzSvc, ISecurityLogger logger, Common.Logging.ILog _diagnosticLogger) : base(unitOfWork, authSvc, authzSvc, _diagnosticLogger) {
            this.recorderMgr = recorderMgr;
            this.unitOfWork = unitOfWork;
            this.logger = logger;
        }

        /// <summary>
        /// Returns NotFound when no recording exists for recorder.RecordingId; otherwise returns
        /// the result of a forced stop, which logs SYSTEM as the initiator.
        /// </summary>
        internal async System.Threading.Tasks.Task<HttpStatusCode> ForceStopRecording(Recorder recorder) {
            if (recorder == null) {
                throw new ArgumentNullException("recorder cannot be null");
            }

            Recording origrec = await unitOfWork.RecordingRepository.GetRecording(recorder.RecordingId);

            if (origrec != null) {
                return await PutStopRecording(recorder, origrec, null, null, true);
            }
            else {
                return HttpStatusCode.NotFound;
            }
        }

        /// <summary>
        /// Stops the recorder, stores the recording's duration, sets the recording to Completed,
        /// resets the recorder to Idle and saves. Unless force is true, both userIdentity and
        /// anonymousUser must be non-null. newOwnerId of -1 means no change of owner.
        /// </summary>
        internal async System.Threading.Tasks.Task<HttpStatusCode> PutStopRecording(Recorder recorder, Recording origrec, InterviewerIdentity userIdentity, User anonymousUser, bool force = false, int newOwnerId = -1) {
            if (recorder == null) {
                throw new ArgumentNullException("recorder cannot be null");
            }
            if (origrec == null) {
                throw new ArgumentNullException("origrec cannot be null");
            }
            if (!force && anonymousUser == null) {
                throw new ArgumentNullException("anonymousUser cannot be null if force is false");
            }
            if (!force && userIdentity == null) {
                throw new ArgumentNullException("userIdentity cannot be null if force is false");
            }

            // Duration is measured before any status change, and this await can take about ten
            // seconds while SetDuration polls the video file.
            await StopRecordingAsync(origrec, recorder);
            if (recorder.IsPrivate) {
                recorder.IsPrivate = false;
            }

            // The recording is marked Modified and each changed property is named in
            // ModifiedProperties, as OwnerID and Duration are elsewhere, so the trackable-entity
            // update knows what to save.
            origrec.TrackingState = TrackingState.Modified;
            origrec.ModifiedProperties.Add(nameof(Recording.RecordingStatus));
            origrec.RecordingStatus = RecordingStatus.Completed;

            recorder.RecorderStatus = RecorderStatus.Idle;
            // -1 means the recorder no longer points at a recording, together with the cleared
            // start and auto-stop times.
            recorder.RecordingId = -1;
            recorder.RecordingStartTime = null;
            recorder.AutoStopTime = null;
            recorder.AutoStopWarningTime = null;

            // The branches cover every case. A forced stop gives SYSTEM, and a non-anonymous
            // recording gives the caller. An anonymous recording with a system-account caller
            // gives the anonymous user's name. Any other caller is named and may also reassign
            // ownership.
            string initiatorName = "UNKNOWN";
            if (force) {
                initiatorName = "SYSTEM";
            } else if (!origrec.IsAnonymous) {
                initiatorName = userIdentity.User.UserName;
            } else if (userIdentity.User.SystemAccount) {
                initiatorName = anonymousUser.UserName;
            } else {
                initiatorName = userIdentity.User.UserName;
                // Example: newOwnerId 7 is applied only if the caller holds AdministrateSystem or
                // is user 7; the default -1 skips the change.
                if (newOwnerId > -1 && (userIdentity.HasPermission("AdministrateSystem") || newOwnerId == userIdentity.User.Id)) {
                    origrec.OwnerID = newOwnerId;
                    origrec.ModifiedProperties.Add(nameof(Recording.OwnerID));
                }
            }

            // Logged before the save, so the stop is logged even if the save then returns Conflict
            // or throws.
            this.logger.RecordingStopped(initiatorName, "", "", origrec.VideoFile, origrec.RecordingID);

            unitOfWork.RecordingRepository.Update(origrec);
            try {
                await unitOfWork.SaveChangesAsync();
            } catch (UpdateConcurrencyException) {
                // A concurrency failure for a recording that no longer exists returns Conflict; if
                // it still exists the exception propagates.
                if (unitOfWork.RecordingRepository.Find(origrec.RecordingID) == null) {
                    return HttpStatusCode.Conflict;
                } else {
                    throw;
                }
            }

            // Both broadcasts go out only after the save succeeds.
            Hub.Clients.All.recorderUpdate(isRecording: false);
            Hub.Clients.All.recordingUpdate(origrec.RecordingID);
            return HttpStatusCode.OK;
        }

        private async System.Threading.Tasks.Task StopRecordingAsync(Recording recording, Recorder recorder) {
            await recorder.StopRecordingAsync();
            // set duration
            await SetDuration(recording, 10);
        }

        /// <summary>
        /// Polls up to maxTries times, sleeping one second when the file is missing or reports
        /// zero. MediaDetector exceptions are swallowed and still use up a try. Example: with
        /// maxTries 10 and a file that never appears, about ten seconds pass and Duration is stored
        /// as 0.
        /// </summary>
        private async System.Threading.Tasks.Task SetDuration(Recording rec, int maxTries = 1) {
            long duration = 0;
            while (maxTries > 0 && duration == 0) {
                if (System.IO.File.Exists(rec.VideoFile)) {
                    try {
                        MediaDetector mgr = new MediaDetector(rec.VideoFile);
                        if (mgr != null) {
                            duration = await mgr.GetDuration();
                            if (duration == 0) {
                                System.Threading.Thread.Sleep(1000);
                            }
                        }
                    } catch 
                        {}
                    
                } else {
                    System.Threading.Thread.Sleep(1000);
                }
                maxTries--;
            }
            // Duration is written and flagged as modified even when every try failed, in which
            // case it is 0.
            rec.Duration = duration;
            rec.ModifiedProperties.Add(nameof(Recording.Duration));
        }

        private IHubContext Hub {
            get {
                return this.hub.Value;
            }
        }
    }
}
