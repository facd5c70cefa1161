/*
 * Extension methods that turn the CloudScape steps into calls on the interviewer web service
 * client: request a one-time code by email, validate that code, then upload a recording with the
 * info returned. Each checks its arguments first and throws ArgumentNullException before any
 * request is made.
 */
using System;
using System.Threading.Tasks;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using CalneVo.Interview.Services;
using CalneVo.Interview.ViewModel;

namespace CalneVo.Interview.Integrations.LanlaFen
{
    internal static class LanlaFenWebClientExtensions
    {
        public static async Task<LanlaFenUploadInfo> RequestLanlaFenOtp(this IInterviewerWebServiceClient client, string emailAddress)
        {
            // An empty address is rejected with ArgumentNullException too, not only null.
            if (String.IsNullOrEmpty(emailAddress)) throw new ArgumentNullException("emailAddress");

            return await client.GetAsync<LanlaFenUploadInfo>("Integrations/LanlaFen/request_otp?emailAddress=" + Uri.EscapeDataString(emailAddress));
        }

        public static async Task<LanlaFenUploadInfo> LoginLanlaFenUserAsync(this IInterviewerWebServiceClient client, string otpCode, string emailAddress)
        {
            // Only null is rejected here, so an empty code is still sent.
            if (otpCode == null) throw new ArgumentNullException("otpCode");

            if (String.IsNullOrEmpty(emailAddress)) throw new ArgumentNullException("emailAddress");

            return await client.GetAsync<LanlaFenUploadInfo>("Integrations/LanlaFen/validate_otp?emailAddress=" + Uri.EscapeDataString(emailAddress) + "&otp=" + Uri.EscapeDataString(otpCode));
        }

        public static async Task<UploadResult> UploadRecordingToLanlaFenAsync(this IInterviewerWebServiceClient apiClient, RecordingViewModel selectedRecording, string clientid, LanlaFenUploadInfo uploadInfo)
        {
            if (selectedRecording.OperationCanceller == null) throw new ArgumentNullException("SelectedRecording.OperationCanceller");

            if (selectedRecording.RecordingData == null) throw new ArgumentNullException("SelectedRecording.RecordingData");

            if (uploadInfo == null) throw new ArgumentNullException("uploadInfo");

            // The clientid query is added only when non-blank: recording 42 with clientid abc
            // gives upload_recording/42?clientid=abc, and a blank clientid gives
            // upload_recording/42.
            string clientidparam = String.IsNullOrWhiteSpace(clientid) ? "" : "?clientid=" + clientid;
            // The token comes from the recording's OperationCanceller, so cancelling that source
            // is what can stop this upload.
            return await apiClient.UploadRecordingAsync(selectedRecording.RecordingData, String.Format("Integrations/LanlaFen/upload_recording/{0}{1}", selectedRecording.RecordingID,clientidparam), uploadInfo, selectedRecording.OperationCanceller.Token);

        }

    }
}
