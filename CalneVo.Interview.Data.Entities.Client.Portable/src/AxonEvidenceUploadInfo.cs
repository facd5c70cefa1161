#region


#endregion

namespace CalneVo.Interview.Data.Entities.Client.Portable.Models
{
    /// <summary>
    ///     Axon.com upload info
    /// </summary>
    public class AxonEvidenceUploadInfo : UploadInfo
    {
        /// <summary>
        ///     OAuth 2.0 compatible identifier
        /// </summary>
        public string userId { get; set; }
    }
}
