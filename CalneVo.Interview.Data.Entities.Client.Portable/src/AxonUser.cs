/*
 * Holds a user's identity and name parts; FullName joins them as last name, comma, space, first
 * name.
 */
namespace CalneVo.Interview.Data.Entities.Client.Portable.Models {
    public class AxonUser {
        public string UserName { get; set; } //UserName = username@domain
        public string Id { get; set; }  
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string FullName { get { return LastName + ", " + FirstName; } }
    }
}
