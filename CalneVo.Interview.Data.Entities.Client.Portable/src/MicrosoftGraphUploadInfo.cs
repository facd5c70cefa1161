namespace CalneVo.Interview.Data.Entities.Client.Portable.Models {
    /// <summary>
    ///     Microsoft Graph upload info
    /// </summary>
    public class MicrosoftGraphUploadInfo : UploadInfo {
        /// <summary>
        ///     OneDrive On Behalf Of access token for current user
        /// </summary>
        public string oboToken { get; set; }
    }
}
