/*
 * Puts the audit event source behind an injectable interface and routes its events into a SQL
 * database. The constructor attaches a database sink to a listener and enables the System,
 * Security and Action keywords on InterviewerEventSource.Log. Each logging method then resolves an
 * IIdentity to its Name where needed and forwards to the matching event method, reordering
 * arguments where the event expects the recording ID first. Dispose releases the listener, which
 * ends delivery to the database. The event source itself is static and outlives any
 * SecurityLogger.
 */
using System;
using Microsoft.Diagnostics.Tracing;
using System.Security.Principal;
using Microsoft.Practices.EnterpriseLibrary.SemanticLogging;

namespace CalneVo.Interview.Logging
{
	#region Interface
	/// <summary>
	/// Extends IDisposable so that owners can release whatever listener an implementation holds.
	/// </summary>
	public interface ISecurityLogger : IDisposable
	{
		/// <summary>
		/// Login and Logout take only strings here. The IIdentity overloads on SecurityLogger are
		/// reachable only through the concrete type.
		/// </summary>
		void Login(string user);

		void Logout(string user);

		void RecordingStarted(IIdentity user, string machineName, string source, string filename, int recordingId);

		void RecordingStarted(string userName, string machineName, string source, string filename, int recordingId);

		void RecordingStopped(IIdentity user, string machineName, string source, string filename, int recordingId);

		void RecordingStopped(string userName, string machineName, string source, string filename, int recordingId);

		void RecordingDeleted(IIdentity user, int recordingId);

		void RecordingDeleted(string userName, int recordingId);

		void RecordingPurged(int recordingId);

		void RecordingEdited(IIdentity user, int recordingId);

		void RecordingEdited(string userName, int recordingId);

		void RecordingExported(IIdentity user, int recordingId, string destination);

		void RecordingExported(string userName, int recordingId, string destination);

		void RecordingBurned(IIdentity user, int recordingId, string discType, string discContents);

		void RecordingBurned(string userName, int recordingId, string discType, string discContents);

		void RecordingPlayed(IIdentity user, int recordingId);

		void RecordingPlayed(string userName, int recordingId);

		void RecordingDownloaded(IIdentity user, int recordingId, string destination);

		void RecordingUploaded(IIdentity user, int recordingId, string service, string userAccount, string targetFilename);

		void RecordingUploaded(string user, int recordingId, string service, string userAccount, string targetFilename);

		void RecordingUploadCancelled(IIdentity user, int recordingId);

		void RecordingUploadCancelled(string user, int recordingId);

		void RecordingUploadFailed(IIdentity user, int recordingId);

		void RecordingUploadFailed(string user, int recordingId);

		/// <summary>
		/// These import and ownership methods list the user before the recording ID, which is the
		/// reverse of the matching event methods, so the implementation reorders the arguments.
		/// </summary>
		void RecordingImported(string userName, int recordingId);

		void TakeOwnership(string userName, int recordingId);

		void AssignOwnership(string userName, int recordingId, string assignerUserName);
	}
	#endregion Interface

	#region Implementation

	public sealed class SecurityLogger : ISecurityLogger
	{
		/// <summary>
		/// Set by the first Dispose call so that later calls do nothing.
		/// </summary>
		private bool disposed;

		/// <summary>
		/// Receives InterviewerEventSource events and pushes them to the SQL sink configured in the
		/// constructor.
		/// </summary>
		private ObservableEventListener listener = new ObservableEventListener();
		private ObservableEventListener slabListener = new ObservableEventListener();

		/// <summary>
		/// connectionString is passed unchanged to the SQL sink. Entries go to the "Traces" table
		/// under the instance name "Interviewer", with bufferingCount 1000 and maxBufferSize 30000.
		/// </summary>
		public SecurityLogger(string connectionString)
		{
			// Log entries to the configured database
			listener.LogToSqlDatabase("Interviewer", connectionString, "Traces", TimeSpan.Zero, bufferingCount: 1000,
				maxBufferSize: 30000);

			// Informational and more severe events pass. The keyword mask is 1|2|4 = 7, which
			// leaves out Administration (8). Only events that match both the level and a mask bit
			// reach the database.
			listener.EnableEvents(InterviewerEventSource.Log, EventLevel.Informational,
				InterviewerEventSource.Keywords.System | InterviewerEventSource.Keywords.Security | InterviewerEventSource.Keywords.Action);
		}

		public void Login(IIdentity user)
		{
			// A null identity throws NullReferenceException on Name before any event is raised.
			// The same holds for every IIdentity overload below.
			Login(user.Name);
		}

		public void Login(String userName)
		{
			// Each string overload makes a direct call on the shared event source. Whether the
			// event reaches the database depends only on what the listener has enabled.
			InterviewerEventSource.Log.Login(userName);
		}

		public void Logout(IIdentity user)
		{
			Logout(user.Name);
		}

		public void Logout(String user)
		{
			InterviewerEventSource.Log.Logout(user);
		}

		public void RecordingStarted(IIdentity user, string machineName, string source, string filename, int recordingId)
		{
			RecordingStarted(user.Name, machineName, source, filename, recordingId);
		}

		public void RecordingStarted(String userName, string machineName, string source, string filename, int recordingId)
		{
			InterviewerEventSource.Log.RecordingStarted(userName, machineName, source, filename, recordingId);
		}

		public void RecordingStopped(IIdentity user, string machineName, string source, string filename, int recordingId)
		{
			RecordingStopped(user.Name, machineName, source, filename, recordingId);
		}

		public void RecordingStopped(String userName, string machineName, string source, string filename, int recordingId)
		{
			InterviewerEventSource.Log.RecordingStopped(userName, machineName, source, filename, recordingId);
		}

		public void RecordingDeleted(IIdentity user, int recordingId)
		{
			RecordingDeleted(user.Name, recordingId);
		}

		public void RecordingDeleted(string user, int recordingId)
		{
			InterviewerEventSource.Log.RecordingDeleted(user, recordingId);
		}

		public void RecordingPurged(int recordingId)
		{
			// Takes no user argument. The event is tagged System, which is inside the enabled
			// mask.
			InterviewerEventSource.Log.RecordingPurged(recordingId);
		}

		public void RecordingEdited(IIdentity user, int recordingId)
		{
			RecordingEdited(user.Name, recordingId);
		}

		public void RecordingEdited(string user, int recordingId)
		{
			InterviewerEventSource.Log.RecordingEdited(user, recordingId);
		}

		public void RecordingExported(IIdentity user, int recordingId, string destination)
		{
			RecordingExported(user.Name, recordingId, destination);
		}

		public void RecordingExported(string user, int recordingId, string destination)
		{
			InterviewerEventSource.Log.RecordingExported(user, recordingId, destination);
		}

		public void RecordingDownloaded(IIdentity user, int recordingId, string destination)
		{
			RecordingDownloaded(user.Name, recordingId, destination);
		}

		public void RecordingDownloaded(string user, int recordingId, string destination)
		{
			InterviewerEventSource.Log.RecordingDownloaded(user, recordingId, destination);
		}

		public void RecordingUploaded(IIdentity user, int recordingId, string service, string userAccount, string targetFilename)
		{
			RecordingUploaded(user.Name, recordingId, service, userAccount, targetFilename);
		}

		public void RecordingUploaded(string user, int recordingId, string service, string userAccount, string targetFilename)
		{
			InterviewerEventSource.Log.RecordingUploaded(user, recordingId, service, userAccount, targetFilename);
		}

		public void RecordingUploadCancelled(IIdentity user, int recordingId)
		{
			RecordingUploadCancelled(user.Name, recordingId);
		}

		#region Failures
		public void RecordingUploadFailed(String user, int recordingId)
		{
			InterviewerEventSource.Log.RecordingUploadFailed(user, recordingId);
		}

		public void RecordingUploadFailed(IIdentity user, int recordingId)
		{
			RecordingUploadFailed(user.Name, recordingId);
		}
		#endregion

		public void RecordingUploadCancelled(string user, int recordingId)
		{
			InterviewerEventSource.Log.RecordingUploadCancelled(user, recordingId);
		}

		public void RecordingBurned(IIdentity user, int recordingId, string discType, string discContents)
		{
			RecordingBurned(user.Name, recordingId, discType, discContents);
		}

		public void RecordingBurned(String user, int recordingId, string discType, string discContents)
		{
			InterviewerEventSource.Log.RecordingBurned(user, recordingId, discType, discContents);
		}

		public void RecordingPlayed(IIdentity user, int recordingId)
		{
			RecordingPlayed(user.Name, recordingId);
		}

		public void RecordingPlayed(String user, int recordingId)
		{
			// The event method takes recordingId first, so the arguments are swapped here.
			InterviewerEventSource.Log.RecordingPlayed(recordingId, user);
		}

		public void RecordingImported(string userName, int recordingId)
		{
			InterviewerEventSource.Log.RecordingImported(recordingId, userName);
		}

		public void TakeOwnership(string userName, int recordingId)
		{
			InterviewerEventSource.Log.TakeOwnership(recordingId, userName);
		}

		public void AssignOwnership(string userName, int recordingId, string assignerUserName)
		{
			// userName is the new owner and assignerUserName is the one assigning. They land in
			// {1} and {2} of the event message.
			InterviewerEventSource.Log.AssignOwnership(recordingId, userName, assignerUserName);
		}

		#region IDisposable

		public void Dispose()
		{
			// Dispose(true) releases the listener. A second Dispose finds disposed already set and
			// returns.
			this.Dispose(disposing: true);
			GC.SuppressFinalize(true);
		}

		/// <summary>
		/// When disposing is true, the listener is disposed and cleared, which detaches it from the
		/// event source. disposed is set either way, so the body runs only once. The logging
		/// methods don't check this flag, so calls made after disposal still raise events on the
		/// static source, but this listener no longer receives them.
		/// </summary>
		public void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					listener.Dispose();
					listener = null;
				}

				disposed = true;
			}
		}
		#endregion IDisposable
	}
	#endregion Implementation
}
