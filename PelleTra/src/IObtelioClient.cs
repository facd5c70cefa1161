using Common.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PelleTra
{
	/// <summary>
	/// Contract for the interview-recording service. It covers partner authentication, user sign-in
	/// with one-time codes, user listing, interview creation and upload credentials.
	/// </summary>
	public interface IObtelioClient
	{
		string ApiAccount { get; }
		string ApiPassword { get; }
		string ApiPath { get; }
		string BaseAddress { get; }
		bool IsAuthenticated { get; }
		bool IsLoggedIn { get; }
		/// <summary>
		/// Settable so that tokens obtained earlier can be supplied again. PartnerToken belongs to
		/// the client account and UserToken to a signed-in user.
		/// </summary>
		string PartnerToken { get; set; }
		string UserToken { get; set; }

		/// <summary>
		/// Add interview
		/// </summary>
		/// <param name="email">Forensic Interviewer email address</param>
		/// <param name="interviewerId">Forensic Interviewer unique identifier</param>
		/// <param name="interviewDateTime">Interview date and time</param>
		/// <param name="clientFirstName">Client [interview subject] first name. If not provided, we provide 'Unknown'</param>
		/// <param name="clientLastName">Client [interview subject] last name. If not provided, we provide 'Unknown'</param>
		/// <param name="caseNumber">CAC case number. Optional.</param>
		/// <returns>An <see cref="Guid"/> representing the inerview.</returns>
		Task<Guid> AddInterviewAsync(string email, Guid interviewerId, DateTime interviewDateTime,
			string clientFirstName, string clientLastName, String caseNumber);

		/// <summary>
		/// Add interview
		/// </summary>
		/// <param name="email">Forensic Interviewer email address</param>
		/// <param name="interviewerId">Forensic Interviewer unique identifier</param>
		/// <param name="interviewInfo"> Obtelio interview information </param>
		/// <returns>An <see cref="Guid"/> representing the inerview.</returns>
		/// https://support.obtelio.com/portal/en/kb/articles/add-interview
		Task<Guid> AddInterviewAsync(string email, Guid interviewerId, ObtelioInterviewInfo interviewInfo);

		/// <summary>
		/// retrieve AWS S3 account information for uploading a file via the ChorusLynk secure upload system.
		/// </summary>
		/// <param name="email">Client device user's email address</param>
		/// <param name="interviewId"></param>
		/// <param name="filename"></param>
		/// <returns><see cref="UploadInfo"/></returns>
		//https://support.obtelio.com/portal/en/kb/articles/get-upload-credentials-api
		Task<UploadInfo> GetUploadCredentialsAsync(string email, Guid interviewId, string filename);
		/// <summary>
		/// Authenticates with ApiAccount and ApiPassword and returns a token.
		/// </summary>
		Task<string> AuthenticateClientAsync();
		/// <summary>
		/// Sends a one-time code to the user. That code is then passed as mfaCode to
		/// GetUserTokenAsync.
		/// </summary>
		Task RequestMFACode(string userEmail);

		/// <summary>
		/// Takes the UploadInfo returned by GetUploadCredentialsAsync for the same filename and
		/// interview.
		/// </summary>
		Task CancelUploadAsync(string filename, Guid interviewId, UploadInfo uploadInfo);

		Task<string> GetUserTokenAsync(string email, string mfaCode);
		Task<List<ObtelioUser>> GetUsersAsync();

		ILog Logger { get; set; }
	}
}
