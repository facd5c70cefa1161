/*
 * Drives a Recorder's capture state through extension methods. StartRecordingAsync refuses unless
 * the recorder is Idle. It then marks the recorder RecordingStarting, starts the capture device,
 * and copies the file name, start time and auto-stop times onto the recorder and the recording.
 * StopRecordingAsync stops the device and resets the recorder to Idle with no recording. The
 * static constructor reads two millisecond wait times from app settings.
 */
using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using Common.Logging;
using System;
using System.Threading.Tasks;
using System.Web.Configuration;

namespace CalneVo.Interview.Data.WebApi.Models.Extensions
{
    public static class RecorderExtensions
    {
        /// <summary>
        /// Default waits in milliseconds, replaced by the static constructor when the matching app
        /// setting parses as an int.
        /// </summary>
        private static int msWaitBeforeStop = 6000;
        private static int msWaitBeforeRestart = 4000;

        static RecorderExtensions()
        {
            // A missing, empty or non-numeric setting keeps the default; any int, including zero
            // or a negative value, replaces it.
            if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["RecordingServiceRecycleWaitBeforeStopMs"]) &&
                int.TryParse(WebConfigurationManager.AppSettings["RecordingServiceRecycleWaitBeforeStopMs"], out int timeout))
            {
                msWaitBeforeStop = timeout;
            }
            if (!string.IsNullOrEmpty(WebConfigurationManager.AppSettings["RecordingServiceRecycleWaitBeforeRestartMs"]) &&
                int.TryParse(WebConfigurationManager.AppSettings["RecordingServiceRecycleWaitBeforeRestartMs"], out timeout))
            {
                msWaitBeforeRestart = timeout;
            }
        }

        public static async Task<bool> StartRecordingAsync(this Recorder recorder, Recording recording, string videoFileBase, int autoStopAfterDurationMinutes, int autoStopWarningPeriodMinutes)
        {
            // Any status other than Idle, including RecordingStarting, makes the call return false
            // without changing anything.
            if (recorder.RecorderStatus != RecorderStatus.Idle)
            {
                LogManager.GetLogger("General").Warn("Recording already started");
                return false;
            }

            var dateRecorded = DateTime.Now;
            
            // The file is named after videoFileBase; room and both client URIs are left empty.
            var videoFile = videoFileBase + ".dvr-ms";
            var room = "";
            var vodClientUri = "";
            var liveClientUri = "";

            // The status changes before the device call, so if Start throws, the recorder stays in
            // RecordingStarting rather than going back to Idle.
            recorder.RecorderStatus = RecorderStatus.RecordingStarting;

            // Task.Delay(0) is already complete, so the rest of the method runs synchronously on
            // the caller's thread.
            await Task.Delay(0);
            RecorderDevice.CaptureDevice.Start(recorder.Id, videoFile);

            recorder.VideoFile = videoFile;
            recorder.VodHlsClientUri = vodClientUri; 
            recorder.LiveHlsClientUri = liveClientUri; 
            recording.VideoFile = videoFile;
            recording.OriginalRecording = videoFile;
            recording.DateRecorded = dateRecorded;
            recording.Room = room;
            recorder.RecordingId = recording.RecordingID;

            recorder.RecordingStartTime = recording.DateRecorded;
            // With a start of 10:00, 60 minutes and a 5-minute warning, AutoStopTime is 11:00 and
            // AutoStopWarningTime is 10:55.
            recorder.AutoStopTime = recording.DateRecorded.AddMinutes(autoStopAfterDurationMinutes);
            recorder.AutoStopWarningTime = recording.DateRecorded.AddMinutes(autoStopAfterDurationMinutes - autoStopWarningPeriodMinutes);
            
            return true;
        }

        public static async Task StopRecordingAsync(this Recorder recorder)
        {
            await Task.Delay(0);
            RecorderDevice.CaptureDevice.Stop(recorder.Id);

            recorder.RecorderStatus = RecorderStatus.Idle;

            // -1 marks that there is no current recording; the start and auto-stop times go back
            // to null.
            recorder.RecordingId = -1;
            recorder.RecordingStartTime = null;
            recorder.AutoStopTime = null;
            recorder.AutoStopWarningTime = null;
        }

        internal static async Task SetMicrophonesMuted(this Recorder recorder, bool p)
        {
            await Task.Delay(0);
        }

        internal static bool RecycleRecorder(this Recorder recorder)
        {
            var logger = LogManager.GetLogger("General");

            logger.Debug("RecycleRecorder AppServiceName = " + recorder.AppServiceName);
            logger.Debug("RecycleRecorder AppProcessID = " + recorder.AppProcessID.ToString());
            logger.Debug("RecycleRecorder AppPath = " + recorder.AppPath);

            return true;
        }

        internal static async Task<bool> RecycleGraphAsync(this Recorder recorder)
        {
            return await Task.FromResult(true);
        }
    }
}
