/*
 * Tests recording detail edits, sharing and ownership changes, bookmarks and exports through the
 * signed-in web client against the shared server. Each test makes a fresh recording with
 * server.Record, then reads, changes and writes back entities; updates go as the single modified
 * entity from a change-tracking collection or, for an export, marked Modified by hand. Refusals
 * are checked by the HTTP status that Jobs.StatusOf pulls from the thrown error: 403 for what the
 * user may not see or do, 400 for a body at odds with its route or a change to a field that may
 * not be edited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using TrackableEntities;
using TrackableEntities.Client;
using Xunit;

namespace ServerJobs.Tests
{
    [Collection("Server")]
    public class EditingJobsTests
    {
        readonly ServerFixture server;
        public EditingJobsTests(ServerFixture server) { this.server = server; }

        [Fact]
        public void EditRecordingDetails()
        {
            var client = server.SignIn(ServerFixture.Interviewer);
            var id = server.Record(client).RecordingID;
            var rec = client.GetRecording(id);
            var tracker = new ChangeTrackingCollection<Recording>(new[] { rec });
            rec.CaseNumber = "CASE-17";
            rec.Subject = "Subject A";
            rec.Notes = "first notes";
            // The saved recording returned by the update is checked first, then a fresh read
            // confirms that all three details were stored.
            var saved = client.UpdateRecording(tracker.GetChanges().Single());
            Assert.Equal("CASE-17", saved.CaseNumber);
            var read = client.GetRecording(id);
            Assert.Equal(new[] { "CASE-17", "Subject A", "first notes" }, new[] { read.CaseNumber, read.Subject, read.Notes });
            // An edit made from the copy read before the first one is stale: refused, the first stays.
            var staleTracker = new ChangeTrackingCollection<Recording>(new[] { rec });
            rec.Notes = "second notes";
            // Only a thrown HTTP error is required here, whatever its status; the proof that
            // nothing was saved is the unchanged notes read next.
            Jobs.StatusOf(() => client.UpdateRecording(staleTracker.GetChanges().Single()));
            Assert.Equal("first notes", client.GetRecording(id).Notes);
            // Only the details may be changed.
            var other = client.GetRecording(id);
            var otherTracker = new ChangeTrackingCollection<Recording>(new[] { other });
            other.Room = "Room 9";
            Assert.Equal(HttpStatusCode.BadRequest, Jobs.StatusOf(() => client.UpdateRecording(otherTracker.GetChanges().Single())));
        }

        [Fact]
        public void ListShareTakeAndAssignOwnership()
        {
            var owner = server.SignIn(ServerFixture.Interviewer);
            var other = server.SignIn(ServerFixture.Other);
            var admin = server.SignIn(ServerFixture.Admin);
            var otherUser = other.GetCurrentUserFromServer().Result;
            var ownerUser = owner.GetCurrentUserFromServer().Result;
            var adminUser = admin.GetCurrentUserFromServer().Result;
            // Two recordings are made so one can be shared while the other shows what an unshared
            // recording looks like to each user.
            var shared = server.Record(owner).RecordingID;
            var kept = server.Record(owner).RecordingID;

            // A new recording is hidden from another interviewer but listed for the administrator.
            Assert.DoesNotContain(other.GetRecordings(), r => r.RecordingID == shared || r.RecordingID == kept);
            Assert.Contains(admin.GetRecordings(), r => r.RecordingID == kept);
            Assert.Equal(HttpStatusCode.Forbidden, Jobs.StatusOf(() => other.GetRecording(kept)));

            // Share with the other interviewer: it now sees the recording, shared.
            var rec = owner.GetRecording(shared);
            var tracker = new ChangeTrackingCollection<Recording>(new[] { rec });
            // The new permitted user is marked Added and tracking is turned on, so the change set
            // sent to ShareRecording carries that user.
            rec.PermittedUsers = new ChangeTrackingCollection<User>(new[] { new User { Id = otherUser.Id, UserName = otherUser.UserName, TrackingState = TrackingState.Added } }, false);
            rec.PermittedUsers.Tracking = true;
            var sharedRec = owner.ShareRecording(tracker.GetChanges().Single());
            Assert.True(sharedRec.IsShared);
            var seen = other.GetRecordings().Where(r => r.RecordingID == shared || r.RecordingID == kept).ToList();
            // The other interviewer's list, narrowed to these two recordings, must hold exactly
            // the shared one.
            Assert.Equal(new[] { shared }, seen.Select(r => r.RecordingID));
            Assert.Contains(owner.GetPermittedUsersLookup(sharedRec), u => u.ID == otherUser.Id);

            // An interviewer takes only an anonymous recording; the administrator takes this one and
            // hands it to the other interviewer, who may not hand it on.
            Assert.Equal(HttpStatusCode.Forbidden, Jobs.StatusOf(() => other.TakeOwnershipRecording(shared)));
            // Each ownership call returns the recording, so OwnerID shows the new owner at once:
            // first the administrator, then the other interviewer.
            Assert.Equal(adminUser.Id, admin.TakeOwnershipRecording(shared).OwnerID);
            Assert.Equal(otherUser.Id, admin.AssignOwnershipRecording(shared, otherUser.Id).OwnerID);
            Assert.Equal(otherUser.Id, other.GetRecording(shared).OwnerID);
            // Once ownership moves, the original owner no longer sees the recording, as it was
            // shared to the other user, not to the owner.
            Assert.DoesNotContain(owner.GetRecordings(), r => r.RecordingID == shared);
            Assert.Equal(HttpStatusCode.Forbidden, Jobs.StatusOf(() => other.AssignOwnershipRecording(shared, ownerUser.Id)));
            // The users lookup, unlike the permitted-users lookup above, is the list of users, so
            // it must hold the other interviewer too.
            Assert.Contains(owner.GetUsersLookup(), u => u.ID == otherUser.Id);
        }

        [Fact]
        public void Bookmarks()
        {
            var client = server.SignIn(ServerFixture.Interviewer);
            var rec = server.Record(client);
            var first = client.CreateBookmark(new Bookmark { RecordingID = rec.RecordingID, MediaTime = 10000000, Description = "start" });
            var second = client.CreateBookmark(new Bookmark { RecordingID = rec.RecordingID, MediaTime = 20000000, Description = "answer" });
            // Descriptions are sorted before comparing, so the order in which the server lists the
            // bookmarks does not matter.
            Assert.Equal(new[] { "answer", "start" }, client.GetBookmarks(rec).Select(b => b.Description).OrderBy(d => d));
            // The bookmark is taken from the list rather than from CreateBookmark's result, so the
            // tracked copy is what the server returns on reading.
            var listed = client.GetBookmarks(rec).Single(b => b.BookmarkID == second.BookmarkID);
            var tracker = new ChangeTrackingCollection<Bookmark>(new[] { listed });
            listed.Description = "the answer";
            var updated = client.UpdateBookmark(tracker.GetChanges().Single());
            Assert.Equal("the answer", updated.Description);
            // Deleting the first bookmark must leave only the renamed second one.
            client.DeleteBookmark(first);
            var left = client.GetBookmarks(rec).ToList();
            Assert.Equal(new[] { "the answer" }, left.Select(b => b.Description));
            // No bookmark on a recording that is not there (refused as one the user may not see).
            Assert.Equal(HttpStatusCode.Forbidden, Jobs.StatusOf(() => client.CreateBookmark(new Bookmark { RecordingID = 999999, MediaTime = 1, Description = "x" })));
            // A bookmark naming another recording than its route's is a bad request.
            Assert.Equal(HttpStatusCode.BadRequest, Jobs.StatusOf(() => client.Post(new Bookmark { RecordingID = 999999, MediaTime = 1, Description = "x" }, $"Recording/{rec.RecordingID}/Bookmarks")));
        }

        [Fact]
        public void Exports()
        {
            var client = server.SignIn(ServerFixture.Interviewer);
            var rec = server.Record(client);
            // The export is created in progress with one DVD item, as an export job would start
            // it.
            var export = client.CreateExportAsync(new Export
            {
                RecordingID = rec.RecordingID, ExportMediaType = ExportMediaType.DVD_Video, Status = ExportStatus.InProgress,
                ExportItems = new ChangeTrackingCollection<ExportItem> { new ExportItem { ExportFileType = ExportFileType.DVD, Target = "E:\\" } },
            }).Result;
            Assert.True(export.ExportID > 0);
            var read = client.GetAsync<Export>($"Recording/{rec.RecordingID}/Exports/{export.ExportID}").Result;
            Assert.Equal(ExportStatus.InProgress, read.Status);
            // Finished: the created export's status, as the export job sets it.
            export.Status = ExportStatus.Succeeded;
            export.TrackingState = TrackingState.Modified;
            export.ModifiedProperties = new List<string> { "Status" };
            var done = client.UpdateExportAsync(export).Result;
            Assert.Equal(ExportStatus.Succeeded, done.Status);
            // A finished export must set one of the recording's two dates; the test accepts
            // either.
            Assert.NotNull(client.GetRecording(rec.RecordingID).LastBurnedDate ?? client.GetRecording(rec.RecordingID).LastExportedDate);
            client.DeleteExportAsync(rec, export.ExportID).Wait();
            // After the delete the export's route answers 404.
            Assert.Equal(HttpStatusCode.NotFound, Jobs.StatusOf(() => client.GetAsync<Export>($"Recording/{rec.RecordingID}/Exports/{export.ExportID}").Wait()));
            // An export whose RecordingID differs from the route's recording is refused with 400,
            // as bookmarks are.
            Assert.Equal(HttpStatusCode.BadRequest, Jobs.StatusOf(() => client.Post(new Export { RecordingID = 999999 }, $"Recording/{rec.RecordingID}/Exports")));
        }
    }
}
