/*
 * Wraps the file name of the upload to cancel; Serialize yields a JSON object whose only key is
 * "filename".
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelleTra.Requests
{
	internal class CancelUploadCredentialsRequest
	{
		[JsonPropertyName("filename")]
		public string Filename
		{
			get; set;
		}

		public CancelUploadCredentialsRequest(string filename)
		{
			Filename = filename;
		}

		public string Serialize()
		{
			return JsonSerializer.Serialize(this, (JsonSerializerOptions)null);
		}
	}
}
