#region


#endregion

namespace CalneVo.Interview.Data.Entities.Client.Portable.Models {
    /// <summary>
    ///     Upload service result model class
    /// </summary>
    public class UploadResult {
        /// <summary>
        ///     Status
        /// </summary>
        public UploadResultEnum status { get; set; }

        /// <summary>
        ///     Status message
        /// </summary>
        public string statusMsg { get; set; }
    }
}
