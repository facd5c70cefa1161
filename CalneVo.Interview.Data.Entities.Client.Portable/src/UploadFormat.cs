#region


#endregion

namespace CalneVo.Interview.Data.Entities.Client.Portable.Models {
    /// <summary>
    ///     Upload file format
    /// </summary>
    public class UploadFormat {
        /// <summary>
        ///     File format
        /// </summary>
        public UploadFormatEnum Format { get; set; }

        /// <summary>
        ///     Format description
        /// </summary>
        public string Description { get; set; }
    }
}
