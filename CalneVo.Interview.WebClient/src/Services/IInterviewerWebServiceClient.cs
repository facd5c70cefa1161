/*
 * Declares the client contract for the Interview Web Service REST API. It pairs generic HTTP
 * calls, keyed by a request string, with typed operations for recordings, recorders, users,
 * bookmarks, traces, exports, imports and integrations. Many operations appear in both a blocking
 * form and a Task-returning form. Connection settings such as credentials and pre-authentication
 * are changed through methods on the same client that exposes its HttpClient and BaseAddress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;

namespace CalneVo.Interview.Services
{
    /// <summary>
    /// Communication routines for the Interview Web Service (REST API)
    /// </summary>
    public interface IInterviewerWebServiceClient
    {
        Uri BaseAddress { get; }

        Task<Export> CreateExportAsync(Export e);

        Recording StartRecording(bool PrivateRecording);

        Task<Recording> StartRecordingAsync(bool PrivateRecording);

        /// <summary>
        /// When the caller omits newOwnerId, it defaults to -1, and the same default applies to
        /// StopRecordingAsync.
        /// </summary>
        Recording StopRecording(int newOwnerId = -1);

        Task<Recording> StopRecordingAsync(int newOwnerId = -1);

        Task DeleteAsync(string request);

        void DeleteRecording(int recordingID);

        Task DeleteRecordingAsync(int recordingID);

        /// <summary>
        /// The generic GET lets the caller pick the result type. GetStringAsync and GetStreamAsync
        /// cover response bodies that are not mapped to a model.
        /// </summary>
        TResult Get<TResult>(string request);

        Task<TResult> GetAsync<TResult>(string request);

        Task<String> GetStringAsync(string request);

        Task<User> GetCurrentUserFromServer();

        Recorder GetRecorder();

        Task<Recorder> GetRecorderAsync();

        IEnumerable<Recording> GetRecordings();

        Recording GetRecording(int recid);

        Task<Recording> GetRecordingAsync(int recid);

        Task<UIConfiguration> GetUIConfigurationAsync();

        IEnumerable<LookupItem> GetUsersLookup();

        /// <summary>
        /// Unlike GetUsersLookup, this variant narrows the lookup by a list of recording ids.
        /// </summary>
        IEnumerable<LookupItem> GetUsersLookupPermitted(List<int> recordingIDs);

        HttpClient HttpClient { get; }

        /// <summary>
        /// Post, PostAsync and Put all return the same type T that they send.
        /// </summary>
        T Post<T>(T t, string request);

        Task<T> PostAsync<T>(T t, string request);

        T Put<T>(T t, string request);

        #region Recorder interface

        Recorder PutRecorder(Recorder recorder);

        #endregion

        /// <summary>
        /// These setters return nothing, so their effect can only be seen in later requests.
        /// </summary>
        void SetCredentials(NetworkCredential credentials);

        void SetPreAuthenticate(bool value);

        #region Recording interface

        Recording UpdateRecording(Recording recording);

        #endregion

        #region User interface

        User UpdateUser(User user);

        Task<Login> LoginAsync(User user);

        Task LogoutAsync(int userId);

        #endregion

        #region Trace interface

        Task<IEnumerable<Trace>> GetTracesAsync();

        Task<IEnumerable<Trace>> GetTracesForRecordingAsync(int recordingId);

        #endregion

        #region Playback interface

        Task<MediaFile> GetPlaybackFileAsync(Recording recording);

        #endregion

        #region Import interface

        Task<Recording> ImportRecordingAsync(Recording recording);

        #endregion

        #region Bookmark interface

        IEnumerable<Bookmark> GetBookmarks(Recording recording);

        Bookmark CreateBookmark(Bookmark Bookmark);

        Bookmark UpdateBookmark(Bookmark Bookmark);

        void DeleteBookmark(Bookmark Bookmark);

        #endregion

        #region Ownership

        /// <summary>
        /// Taking ownership needs only the recording id, while AssignOwnershipRecording below also
        /// takes the id of the new owner.
        /// </summary>
        Recording TakeOwnershipRecording(int recordingID);

        Recording AssignOwnershipRecording(int recordingID, int newOwnerId);

        Recording ShareRecording(Recording recording);

        IEnumerable<LookupItem> GetPermittedUsersLookup(Recording recording);

        #endregion

        #region stream

        Task<Stream> GetStreamAsync(string request);

        #endregion

        #region Export

        /// <summary>
        /// Unlike DeleteRecordingAsync, this returns a bool and needs the recording as well as the
        /// export id.
        /// </summary>
        Task<bool> DeleteExportAsync(Recording recording, int exportId);

        Task<Export> UpdateExportAsync(Export export);

        /// <summary>
        /// This is the only member that accepts a CancellationToken, which lets the caller cancel a
        /// long upload.
        /// </summary>
        Task<UploadResult> UploadRecordingAsync(Recording recording, string endpoint,
                                                UploadInfo uploadInfo, CancellationToken cancellationToken);

        #endregion

        #region Integration info

        Task<List<IntegrationInfo>> GetIntegrationsAsync();

        #endregion
    }
}
