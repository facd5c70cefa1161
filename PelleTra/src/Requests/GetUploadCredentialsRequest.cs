/*
 * Wraps the file name to request upload credentials for; Serialize yields a JSON object whose only
 * key is "filename".
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelleTra.Requests
{
	internal class GetUploadCredentialsRequest
	{
		[JsonPropertyName("filename")]
		public string Filename
		{
			get; set;
		}

		public GetUploadCredentialsRequest(string filename)
		{
			Filename = filename;
		}

		public string Serialize()
		{
			return JsonSerializer.Serialize(this, (JsonSerializerOptions)null);
		}
	}
}
