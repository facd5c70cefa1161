using Common.Logging;
using AxonEvidenceIntegration;
using CalneVo.LoggingWebRequestHandlers;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace AxonEvidenceIntegration
{
    public class MockAxonClient : IAxonClient
    {
        public string BaseAddress { get; set; }
        public string ClientID { get; set; }
        public string ClientSecret { get; set; }
        /// <summary>
        /// This has no setter, so IsLoggedIn is always false, even after LoginAsync.
        /// </summary>
        public bool IsLoggedIn { get; }
        public string PartnerID { get; set; }
        public ILog Logger { get; set; }

        public Task<string> AttachFileAsync(EvidenceSession session, string filename, long filesize, string fileType, List<AxonMarker> markers)
        {
            return Task.FromResult("");
        }

        public Task CancelEvidenceAsync(EvidenceSession session)
        {
            return Task.CompletedTask;
        }

        public Task<string> CompleteEvidenceAsync(EvidenceSession session, EvidenceInfo evidenceInfo)
        {
            return Task.FromResult("");
        }

        public Task<string> CompleteFileAsync(EvidenceSession session, string fileId, string fileName, long fileSize, string mimeType)
        {
            return Task.FromResult("");
        }

        public Task<EvidenceSession> CreateEvidenceAsync(EvidenceInfo evidenceInfo)
        {
            // Returns a session with a new ingestion key but a null EvidenceId.
            return Task.FromResult(new EvidenceSession());
        }

        public Task<int> GetEvidenceAsync()
        {
            return Task.FromResult(0);
        }

        public Task<IList<AxonUser>> GetUsersAsync()
        {
            return Task.FromResult(mockAxonUsers);
        }

        public Task LoginAsync()
        {
            return Task.CompletedTask;
        }

        public Task<bool> UploadFileBlockAsync(EvidenceSession session, string fileId, int blockIndex, byte[] data)
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// A static shared list, so every mock instance and caller sees the same objects. The user
        /// ids are regenerated on each process start.
        /// </summary>
        private static IList<AxonUser> mockAxonUsers = new List<AxonUser> {
            new AxonUser{ FirstName="Jack", LastName="Reacher", UserName="jreacher@agency.example", Id=System.Guid.NewGuid().ToString() },
            new AxonUser{ FirstName="Harry", LastName="Bosch", UserName="hbosch@agency.example", Id=System.Guid.NewGuid().ToString() },
            new AxonUser{ FirstName="Renee", LastName="Ballard", UserName="rballard@agency.example", Id=System.Guid.NewGuid().ToString() },
            new AxonUser{ FirstName="Atlee", LastName="Pine", UserName="apine@agency.example", Id=System.Guid.NewGuid().ToString() },
            new AxonUser{ FirstName="John", LastName="Puller", UserName="jpuller@agency.example", Id=System.Guid.NewGuid().ToString() },
            new AxonUser{ FirstName="Alex", LastName="Morgan", UserName="amorgan@vendor.example", Id=System.Guid.NewGuid().ToString() },
            new AxonUser{ FirstName="Sam", LastName="Rivera", UserName="srivera@vendor.example", Id=System.Guid.NewGuid().ToString() },
            new AxonUser{ FirstName="Jordan", LastName="Lee", UserName="jlee@vendor.example", Id=System.Guid.NewGuid().ToString() }
        };
    }
}
