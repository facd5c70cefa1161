#region


#endregion

namespace CalneVo.Interview.Data.Entities.Client.Portable.Models {
    /// <summary>
    ///     Lookup item
    /// </summary>
    public class LookupItem {
        /// <summary>
        ///     ID
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        ///     Value description
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        ///     Value is assigned
        /// </summary>
        public bool? IsSelected { get; set; }

        /// <summary>
        ///     Value is assigned (initial db state)
        /// </summary>
        public bool? IsSelectedInitial { get; set; }
    }
}
