using Amazon.S3;
using Common.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PelleTra
{
	/// <summary>
	/// Moves a local file to cloud storage using credentials from
	/// IObtelioClient.GetUploadCredentialsAsync.
	/// </summary>
	public interface IObtelioUploader
	{
		ILog Logger { get; set; }

		/// <summary>
		/// Progress is reported as int values, and the result tells whether the upload succeeded.
		/// </summary>
		Task<bool> UploadAsync(string sourceFilePath, UploadInfo uploadInfo, IProgress<int> progress, CancellationToken cancellationToken);
	}
}
