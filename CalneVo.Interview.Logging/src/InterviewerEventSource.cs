/*
 * Defines the application's audit events as a trace event source. Each method with an Event
 * attribute writes one event whose ID, message template, keyword and level come from that
 * attribute. The NonEvent overloads turn an IIdentity into its Name and forward to the string
 * overload. Callers reach it through the shared static Log instance, which SecurityLogger wraps,
 * and a listener receives only the events whose keyword bits and level it has enabled. The
 * EventIds and Keywords constants tie the attributes to the WriteEvent calls, so the ID a method
 * passes to WriteEvent must equal the ID in that method's attribute.
 */
using System;
using Microsoft.Diagnostics.Tracing;
using System.Security.Principal;

namespace CalneVo.Interview.Logging
{
	public class InterviewerEventSource : EventSource
	{
		/// <summary>
		/// This is the shared instance. SecurityLogger writes every event through it and enables
		/// its listener on this same object, so events raised on any other instance would not reach
		/// that listener.
		/// </summary>
		public static InterviewerEventSource Log = new InterviewerEventSource();

		#region Argument Mapping

		/// <summary>
		/// Event IDs are grouped by range: 1000s for server lifecycle, 2000s for sessions and 3000s
		/// for recording actions. Each ID is used by exactly one Event attribute and its matching
		/// WriteEvent call.
		/// </summary>
		public class EventIds { public const int SystemStartup = 1000,
												SystemShutdown = 1001,
													AutoPurgeStarted = 1002,
														AutoPurgeCompleted = 1003,
												Login = 2001,
												Logout = 2002,
												RecordingStarted = 3001,
												RecordingStopped = 3002,
												RecordingDeleted = 3003,
													RecordingEdited = 3004,
													RecordingExported = 3005,
													RecordingBurned = 3006,
													RecordingPlayed = 3007,
													TakeOwnership = 3008,
													AssignOwnership = 3009,
													RecordingImported = 3010,
													RecordingPurged = 3011,
													RecordingDownloaded = 3012,
														RecordingUploaded = 3013,
														RecordingUploadCancelled = 3014,
														RecordingUploadFailed = 3015;
		}

		public class Keywords
		{
			/// <summary>
			/// Each keyword is a single bit (1, 2, 4, 8), so a listener can OR them into a mask.
			/// SecurityLogger enables 1|2|4 = 7, so an event tagged only Administration (8) would
			/// not pass that mask.
			/// </summary>
			public const EventKeywords System = (EventKeywords)1L,
										Security = (EventKeywords)2L,
										Action = (EventKeywords)4L,
										Administration = (EventKeywords)8L;
		}
		#endregion Argument Mapping

		/// <summary>Server.Started</summary>
		[Event(EventIds.SystemStartup, Message = "Server started", Keywords = Keywords.System,
			Version = 1, Level = EventLevel.Informational)]
		public void Startup()
		{
			// This WriteEvent takes no arguments, so the payload is empty and only the ID and the
			// attribute metadata are recorded.
			WriteEvent(EventIds.SystemStartup);
		}

		/// <summary>Server.Stopped</summary>
		[Event(EventIds.SystemShutdown, Message = "Server shutting down", Keywords = Keywords.System,
			Version = 1, Level = EventLevel.Informational)]
		public void Shutdown()
		{
			WriteEvent(EventIds.SystemShutdown);
		}

		/// <summary>Server.Auto-purge started</summary>
		[Event(EventIds.AutoPurgeStarted, Message = "Auto-purge started", Keywords = Keywords.System,
			Version = 1, Level = EventLevel.Informational)]
		public void AutoPurgeStarted()
		{
			WriteEvent(EventIds.AutoPurgeStarted);
		}

		/// <summary>Server.Auto-purge completed</summary>
		[Event(EventIds.AutoPurgeCompleted, Message = "Auto-purge completed", Keywords = Keywords.System,
			Version = 1, Level = EventLevel.Informational)]
		public void AutoPurgeCompleted()
		{
			WriteEvent(EventIds.AutoPurgeCompleted);
		}

		/// <summary>Login: {userName}</summary>
		[NonEvent]
		public void Login(IIdentity user)
		{
			// Takes the identity's Name. A null user throws NullReferenceException here before
			// anything is written.
			Login(user.Name);
		}

		/// <summary>Login: {userName}</summary>
		[Event(EventIds.Login, Message = "{0} logged in", Keywords = Keywords.Security,
			Version = 1, Level = EventLevel.Informational)]
		public void Login(String userName)
		{
			// The userName string is the whole payload and fills {0} in the message template.
			WriteEvent(EventIds.Login, userName);
		}

		/// <summary>Logout: {userName}</summary>
		[NonEvent]
		public void Logout(IIdentity user)
		{
			Logout(user.Name);
		}

		/// <summary>Logout: {userName}</summary>
		[Event(EventIds.Logout, Message = "{0} logged out", Keywords = Keywords.Security,
			Version = 1, Level = EventLevel.Informational)]
		public void Logout(String userName)
		{
			WriteEvent(EventIds.Logout, userName);
		}

		/// <summary>Recording.Started: {userName} started recording {source}</summary>
		[NonEvent]
		public void RecordingStarted(IIdentity user, string machineName, string source, string filename, int recordingId)
		{
			RecordingStarted(user.Name, machineName, source, filename, recordingId);
		}

		/// <summary>Recording.Started: {userName} started recording {source}</summary>
		[Event(EventIds.RecordingStarted, Message = "{0} started recording {4}", Keywords = Keywords.Action,
			Version = 1, Level = EventLevel.Informational)]
		public void RecordingStarted(String userName, string machineName, string source, string filename, int recordingId)
		{
			// Payload fields follow the parameter order, so in the message {0} is userName and {4}
			// is recordingId. For example, ("user1", "PC1", "cam", "a.wmv", 7) renders "user1
			// started recording 7".
			WriteEvent(EventIds.RecordingStarted, userName, machineName, source, filename, recordingId);
		}

		/// <summary>Recording.Stopped</summary>
		[NonEvent]
		public void RecordingStopped(IIdentity user, string machineName, string source, string filename, int recordingId)
		{
			RecordingStopped(user.Name, machineName, source, filename, recordingId);
		}

		/// <summary>Recording.Stopped</summary>
		[Event(EventIds.RecordingStopped, Message = "{0} stopped recording {4}", Keywords = Keywords.Action,
			Version = 1, Level = EventLevel.Informational)]
		public void RecordingStopped(String userName, string machineName, string source, string filename, int recordingId)
		{
			WriteEvent(EventIds.RecordingStopped, userName, machineName, source, filename, recordingId);
		}

		/// <summary>Deleted {userName} deleted recording {recordingId}</summary>
		[NonEvent]
		public void RecordingDeleted(IIdentity user, int recordingId)
		{
			RecordingDeleted(user.Name, recordingId);
		}

		/// <summary>Deleted {userName} deleted recording {recordingId}</summary>
		[Event(EventIds.RecordingDeleted, Message = "{0} deleted recording {1}", Keywords = Keywords.Action,
			Version = 1, Level = EventLevel.Informational)]
		public void RecordingDeleted(String userName, int recordingId)
		{
			// The payload carries both the user and the numeric recording ID, and the message
			// prints them as {0} and {1}.
			WriteEvent(EventIds.RecordingDeleted, userName, recordingId);
		}

		/// <summary>"Server.Auto-purge deleted old recording"</summary>
		[Event(EventIds.RecordingPurged, Message = "Auto-purged recording {0}", Keywords = Keywords.System,
			Version = 1, Level = EventLevel.Informational)]
		public void RecordingPurged(int recordingId)
		{
			// This event has no user and no NonEvent overload. It is tagged System rather than
			// Action, so a listener filters it together with the auto-purge start and completion
			// events.
			WriteEvent(EventIds.RecordingPurged, recordingId);
		}

		/// <summary>"Recording.Edited"</summary>
		[NonEvent]
		public void RecordingEdited(IIdentity user, int recordingId)
		{
			RecordingEdited(user.Name, recordingId);
		}

		/// <summary>"Recording.Edited"</summary>
		[Event(EventIds.RecordingEdited, Message = "{0} edited recording {1}", Keywords = Keywords.Action,
			Version = 1, Level = EventLevel.Informational)]
		public void RecordingEdited(String userName, int recordingId)
		{
			WriteEvent(EventIds.RecordingEdited, userName, recordingId);
		}

		/// <summary>"Recording.Exported"</summary>
		[NonEvent]
		public void RecordingExported(IIdentity user, int recordingId, string destination)
		{
			RecordingExported(user.Name, recordingId, destination);
		}

		/// <summary>"Recording.Exported"</summary>
		[Event(EventIds.RecordingExported, Message = "{0} exported recording {1} to {2}", Keywords = Keywords.Action,
				Version = 1, Level = EventLevel.Informational)]
		public void RecordingExported(String userName, int recordingId, string destination)
		{
			WriteEvent(EventIds.RecordingExported, userName, recordingId, destination);
		}

		/// <summary>"Recording.Burned"</summary>
		[NonEvent]
		public void RecordingBurned(IIdentity user, int recordingId, string discType, string discContents)
		{
			RecordingBurned(user.Name, recordingId, discType, discContents);
		}

		/// <summary>"Recording.Burned"</summary>
		[Event(EventIds.RecordingBurned, Message = "{0} burned recording {1} to DVD", Keywords = Keywords.Action,
				Version = 1, Level = EventLevel.Informational)]
		public void RecordingBurned(String userName, int recordingId, string discType, string discContents)
		{
			// discType and discContents travel in the payload as {2} and {3}. The message template
			// does not reference them, so they appear only in the structured fields.
			WriteEvent(EventIds.RecordingBurned, userName, recordingId, discType, discContents);
		}

		/// <summary>"Recording.Played"</summary>
		[Event(EventIds.RecordingPlayed, Message = "{1} played recording {0}", Keywords = Keywords.Action,
				Version = 1, Level = EventLevel.Informational)]
		public void RecordingPlayed(int recordingId, String userName)
		{
			// Here recordingId comes first, so the template uses {1} for the user and {0} for the
			// ID. SecurityLogger.RecordingPlayed swaps its arguments to match.
			WriteEvent(EventIds.RecordingPlayed, recordingId, userName);
		}

		/// <summary>"Took Ownership"</summary>
		[Event(EventIds.TakeOwnership, Message = "{1} took ownership of recording {0}", Keywords = Keywords.Action,
				Version = 1, Level = EventLevel.Informational)]
		public void TakeOwnership(int recordingId, string userName)
		{
			// Uses the same recordingId-first order as RecordingPlayed.
			WriteEvent(EventIds.TakeOwnership, recordingId, userName);
		}

		/// <summary>"Assign Ownership"</summary>
		[Event(EventIds.AssignOwnership, Message = "{2} assigned ownership of recording {0} to {1}", Keywords = Keywords.Action,
				Version = 1, Level = EventLevel.Informational)]
		public void AssignOwnership(int recordingId, string userName, string assignerName)
		{
			// With (5, "user1", "admin1"), the template renders "admin1 assigned ownership of
			// recording 5 to user1".
			WriteEvent(EventIds.AssignOwnership, recordingId, userName, assignerName);
		}


		/// <summary>"Import"</summary>
		[Event(EventIds.RecordingImported, Message = "{1} imported recording {0}", Keywords = Keywords.Action,
				Version = 1, Level = EventLevel.Informational)]
		internal void RecordingImported(int recordingId, string userName)
		{
			// Declared internal, so only code in this assembly can raise it, such as
			// SecurityLogger.RecordingImported.
			WriteEvent(EventIds.RecordingImported, recordingId, userName);
		}

		/// <summary>"Recording.Downloaded"</summary>
		[NonEvent]
		public void RecordingDownloaded(IIdentity user, int recordingId, string destination)
		{
			RecordingDownloaded(user.Name, recordingId, destination);
		}

		/// <summary>"Recording.Downloaded"</summary>
		[Event(EventIds.RecordingDownloaded, Message = "{0} Downloaded recording {1} to {2}", Keywords = Keywords.Action,
				Version = 1, Level = EventLevel.Informational)]
		public void RecordingDownloaded(String userName, int recordingId, string destination)
		{
			WriteEvent(EventIds.RecordingDownloaded, userName, recordingId, destination);
		}

		/// <summary>"Recording.Uploaded"</summary>
		[NonEvent]
		public void RecordingUploaded(IIdentity user, int recordingId, string service, string userAccount, string targetFilename)
		{
			RecordingUploaded(user.Name, recordingId, service, userAccount, targetFilename);
		}

		/// <summary>"Recording.Uploaded"</summary>
		[Event(EventIds.RecordingUploaded, Message = "{0} Uploaded recording {1} to {2}, userAccount = {3}, filename = {4}", Keywords = Keywords.Action,
				Version = 1, Level = EventLevel.Informational)]
		public void RecordingUploaded(String userName, int recordingId, string service, string userAccount, string targetFilename)
		{
			// All five payload fields appear in the message: {2} is the service, {3} the account
			// used there and {4} the target file name.
			WriteEvent(EventIds.RecordingUploaded, userName, recordingId, service, userAccount, targetFilename);
		}

		/// <summary>"RecordingUpload.Cancelled"</summary>
		[Event(EventIds.RecordingUploadCancelled, Message = "{0} Cancelled uploading recording {1}", Keywords = Keywords.Action,
				Version = 1, Level = EventLevel.Informational)]
		public void RecordingUploadCancelled(String userName, int recordingId)
		{
			// There is no NonEvent IIdentity overload for this event. SecurityLogger resolves the
			// identity's Name before it calls here.
			WriteEvent(EventIds.RecordingUploadCancelled, userName, recordingId);
		}


		/// <summary>"RecordingUpload.Failed"</summary>
		[Event(EventIds.RecordingUploadFailed, Message = "{0} Failed uploading recording {1}", Keywords = Keywords.Action,
				Version = 1, Level = EventLevel.Informational)]
		public void RecordingUploadFailed(String userName, int recordingId)
		{
			// Like the cancelled event, this takes only a string user, and SecurityLogger supplies
			// the Name.
			WriteEvent(EventIds.RecordingUploadFailed, userName, recordingId);
		}
	}
}
