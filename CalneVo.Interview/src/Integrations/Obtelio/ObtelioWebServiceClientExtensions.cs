/*
 * Extension methods that wrap the interviewer web service client for the three Guardify steps:
 * login by email, verification-code check and recording upload. They must run in that order. The
 * info returned by login is posted back with the code, and the info returned from that check
 * travels with the upload. Query values are URI-escaped, and a null email or code is sent as an
 * empty value.
 */
using System;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using CalneVo.Interview.Services;
using System.Threading.Tasks;

namespace CalneVo.Interview.Integrations.Obtelio
{
    static class ObtelioWebServiceClientExtensions
    {
        public static async Task<ObtelioUploadInfo> LoginObtelioUserAsync(
            this IInterviewerWebServiceClient apiClient,
            string emailAddress)
        {
            return await apiClient.GetAsync<ObtelioUploadInfo>(
                $"Integrations/Obtelio/login?emailAddress={Uri.EscapeDataString(emailAddress ?? "")}");
        }

        public static async Task<ObtelioUploadInfo> ValidateObtelioMFACodeAsync(
            this IInterviewerWebServiceClient apiClient,
            ObtelioUploadInfo uploadInfo,
            string mfaCode,
            string emailAddress)
        {
            return await apiClient.PostAsync<ObtelioUploadInfo>(uploadInfo, $"Integrations/Obtelio/validate_mfa?mfaCode={Uri.EscapeDataString(mfaCode ?? "")}&emailAddress={Uri.EscapeDataString(emailAddress ?? "")}");
        }

        public static async Task<UploadResult> UploadRecordingToObtelioAsync(
                this IInterviewerWebServiceClient apiClient,
                Interview.ViewModel.RecordingViewModel selectedRecording,
                string clientid,
                ObtelioUploadInfo uploadInfo)
        {
            // A blank or whitespace id leaves out the query string. With id "abc", recording 42
            // posts to ".../upload_recording/42?clientid=abc".
            string clientArg = string.IsNullOrWhiteSpace(clientid) ? "" : $"?clientid={clientid}";
            // The token comes from the recording's OperationCanceller, which the caller replaces
            // just before this call. Cancelling that source is how an upload in progress is
            // stopped.
            return await apiClient.UploadRecordingAsync(
                                                    selectedRecording.RecordingData,
                                                    $"Integrations/Obtelio/upload_recording/{selectedRecording.RecordingID}{clientArg}",
                                                    uploadInfo,
                                                    selectedRecording.OperationCanceller.Token);
        }
    }
}
