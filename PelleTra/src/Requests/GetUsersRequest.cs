/*
 * An empty request type: it carries no properties and offers no Serialize method.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelleTra.Requests
{
	internal class GetUsersRequest
	{
		public GetUsersRequest()
		{
		}
	}
}
