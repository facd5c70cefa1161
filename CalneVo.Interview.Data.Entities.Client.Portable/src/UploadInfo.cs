#region


#endregion

namespace CalneVo.Interview.Data.Entities.Client.Portable.Models {
    /// <summary>
    ///     Service upload info
    /// </summary>
    public class UploadInfo {
        /// <summary>
        ///     Result object
        /// </summary>
        public UploadResult result { get; set; }

        /// <summary>
        ///     Upload service type
        /// </summary>
        public UploadServiceEnum uploadService { get; set; }

        /// <summary>
        ///     Upload format
        /// </summary>
        public UploadFormatEnum uploadFormat { get; set; }

        /// <summary>
        ///     Target filename, excluding file extension
        /// </summary>
        public string targetFilename { get; set; }
    }
}
