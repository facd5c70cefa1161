/*
 * Plain data holder for a user's login name, identifier, first name and last name.
 */
namespace CalneVo.Interview.Data.WebApi.Models
{
    public class AxonUser
    {
        public string UserName { get; set; }
        public string Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }
}
