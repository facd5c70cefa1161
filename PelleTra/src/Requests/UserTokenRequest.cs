/*
 * Holds an email and an MFA code; with no constructor, callers set both properties.
 */
using System.Text.Json.Serialization;

namespace PelleTra.Requests
{
    internal class UserTokenRequest
    {
        public string email { get; set; }
        public string mfa { get; set; }
    }
}
