using TrackableEntities.Client;

namespace CalneVo.Interview.Data.Entities.Client.Portable.Models {
    /// <summary>
    /// Login History Model with User Info
    /// </summary>
    public class Login : EntityBase {
        /// <summary>
        /// UserID
        /// </summary>
        public int UserID { get; set; }

        /// <summary>
        /// A User
        /// </summary>
        public User User { get; set; }
    }
}
