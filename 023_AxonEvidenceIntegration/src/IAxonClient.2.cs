using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace AxonEvidenceIntegration
{
    /// <summary>
    /// Calls to the evidence service. The expected order is LoginAsync, then CreateEvidenceAsync,
    /// then AttachFileAsync, UploadFileBlockAsync and CompleteFileAsync for each file, and finally
    /// CompleteEvidenceAsync or CancelEvidenceAsync.
    /// </summary>
    public interface IAxonClient
    {
        string BaseAddress { get; set; }
        string ClientID { get; set; }
        string ClientSecret { get; set; }
        bool IsLoggedIn { get; }
        string PartnerID { get; set; }
        Task<string> AttachFileAsync(EvidenceSession session, string filename, long filesize, string fileType, List<AxonMarker> markers);
        Task CancelEvidenceAsync(EvidenceSession session);
        Task<string> CompleteEvidenceAsync(EvidenceSession session, EvidenceInfo evidenceInfo);
        Task<string> CompleteFileAsync(EvidenceSession session, string fileId, string fileName, long fileSize, string mimeType);
        Task<EvidenceSession> CreateEvidenceAsync(EvidenceInfo evidenceInfo);
        Task<int> GetEvidenceAsync();
        Task<IList<AxonUser>> GetUsersAsync();
        Task LoginAsync();
        /// <summary>
        /// Returns whether the block was accepted. Each block is identified by fileId and
        /// blockIndex.
        /// </summary>
        Task<bool> UploadFileBlockAsync(EvidenceSession session, string fileId, int blockIndex, byte[] data);
    }
}
