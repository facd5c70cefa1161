/*
 * Carries a user and password; with no JsonPropertyName attributes, default serialization uses the
 * lowercase property names as keys.
 */
using System.Text.Json.Serialization;

namespace PelleTra.Requests
{
    internal class AuthRequest
    {
        public AuthRequest(string user, string password)
        {
            this.password = password;
            this.user = user;
        }

        public string user { get; set; }
        public string password { get; set; }
    }
}
