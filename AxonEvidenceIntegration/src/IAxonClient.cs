using AxonEvidenceIntegration.Requests;
using AxonEvidenceIntegration.Responses;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AxonEvidenceIntegration
{
    public class AxonUser
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }

        /// <summary>
        /// Formatted as "Last, First" for listing users sorted by surname.
        /// </summary>
        public string FullName { get => $"{LastName}, {FirstName}"; }

        public string UserName { get; set; }
        public string Id { get; set; }
    }

    /// <summary>
    /// Calls to the evidence service. The expected order is LoginAsync, then CreateEvidenceAsync,
    /// then AttachFileAsync, UploadFileBlockAsync and CompleteFileAsync for each file, and finally
    /// CompleteEvidenceAsync or CancelEvidenceAsync.
    /// </summary>
    public interface IAxonClient
    {
        string ClientSecret { get; set; }
        string BaseAddress { get; set; }
        string ClientID { get; set; }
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

    public class EvidenceInfo
    {
        public EvidenceInfo()
        {
        }

        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public string OwnerId { get; set; } = "";
        public string SourceFilePath { get; set; } = "";
        public System.DateTime RecordedOn { get; set; }
        public string MimeType { get; set; }
        public List<AxonMarker> Markers { get; set; } = new List<AxonMarker>();
        public string Notes { get; set; } = "";
        public string ExternalId { get; set; } = "";
    }

    /// <summary>
    /// Groups the server ids for one upload. Each instance gets a fresh GUID ingestion key when it
    /// is created.
    /// </summary>
    public class EvidenceSession
    {
        /// <summary>
        /// Tell Evidence.com not to begin processing this evidence until we CompleteEvidence().  
        /// </summary>
        public string IngestionKey { get; private set; }
        public string EvidenceId { get; set; }
        public string FileId { get; set; }

        public EvidenceSession()
        {
            this.IngestionKey = System.Guid.NewGuid().ToString();
        }
    }
}
