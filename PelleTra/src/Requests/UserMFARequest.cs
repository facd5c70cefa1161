/*
 * Holds a single email; its lowercase name serves as the default JSON key.
 */
using System.Text.Json.Serialization;

namespace PelleTra.Requests
{
    internal class UserMFARequest
    {
		public UserMFARequest(string email)
		{
			this.email = email;
		}

		public string email { get; set; }
	}
}
