/*
 * Stores recordings through the fixture's unit of work and checks each step from a fresh unit, so
 * reads come from the database and not from an object already tracked. CreateRecording builds a
 * recording with two media files and a bookmark, owned by the seeded anonymous user. Each test
 * uses its own subject so that tests sharing the database do not collide. Changes travel as
 * trackable entities: the test sets TrackingState and ModifiedProperties by hand and passes the
 * graph to Update before SaveChangesAsync. Reads, soft deletion, row-version conflicts and sharing
 * links are then checked against the stored rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using CalneVo.Interview.Data.Service.Persistence.Exceptions;
using TrackableEntities;
using TrackableEntities.Common;
using Xunit;

namespace Data.Tests
{
    /// <summary>Recordings as the server stores them: create, read back, update, soft-delete, concurrent update.</summary>
    [Collection("Database")]
    public class RecordingStoreTests
    {
        /// <summary>Starts a recording as the recorders controller does: owner, media files, then a bookmark.</summary>
        private static async Task<Recording> CreateRecording(string subject)
        {
            // Picks the anonymous user as owner and recorder, because the seed holds exactly one;
            // with none or several, Single throws.
            using (var uow = DatabaseFixture.NewUnitOfWork())
            {
                var owner = (await uow.UserRepository.GetUsers()).Single(u => u.AnonymousUser);
                var recording = new Recording
                {
                    DateRecorded = DateTime.Now.AddHours(-1),
                    Duration = TimeSpan.FromMinutes(5).Ticks,
                    VideoFile = "/recordings/" + subject + ".mp4",
                    Subject = subject,
                    RecordingStatus = RecordingStatus.Completed,
                    OwnerID = owner.Id,
                    RecordedByID = owner.Id,
                };
                // Both media files are marked Added so Insert writes them with the recording in
                // one save; the first stores the video path as Uri renders it, the second a VOD
                // playlist address.
                recording.MediaFiles.Add(new MediaFile { MediaFileType = MediaFileType.Recording, CreatedByID = owner.Id, CreatedOn = recording.DateRecorded, FileURI = new Uri(recording.VideoFile).ToString(), TrackingState = TrackingState.Added });
                recording.MediaFiles.Add(new MediaFile { MediaFileType = MediaFileType.VodFile, CreatedByID = owner.Id, CreatedOn = recording.DateRecorded, FileURI = "http://localhost/vod/" + subject + ".m3u8", TrackingState = TrackingState.Added });
                uow.RecordingRepository.Insert(recording);
                await uow.SaveChangesAsync();

                // As the controller answers: the graph with its references, marked unchanged.
                await uow.RecordingRepository.LoadRelatedEntitiesAsync(recording);
                // The references loaded here fill Owner, and AcceptChanges marks the whole graph
                // Unchanged, which the first test checks on the media files.
                recording.AcceptChanges();

                // The bookmark goes in a second save because it needs the RecordingID the first
                // save assigned.
                uow.BookmarkRepository.Insert(new Bookmark { RecordingID = recording.RecordingID, CreatedByID = owner.Id, CreatedOn = DateTime.Now, MediaTime = 42, Description = "start" });
                await uow.SaveChangesAsync();
                return recording;
            }
        }

        /// <summary>
        /// Lists one property so the update writes just that column; a property changed in memory
        /// but not listed stays as stored.
        /// </summary>
        private static void SetModified(Recording recording, string property)
        {
            recording.TrackingState = TrackingState.Modified;
            recording.ModifiedProperties = new List<string> { property };
        }

        [Fact]
        public async Task CreatedRecordingIsReadBackWithItsMediaFilesAndBookmarks()
        {
            var created = await CreateRecording("create");
            var id = created.RecordingID;
            Assert.True(created.Owner.AnonymousUser);
            // Owner was filled by LoadRelatedEntitiesAsync inside CreateRecording, so the caller
            // gets the graph the controller would answer with.
            Assert.All(created.MediaFiles, m => Assert.Equal(TrackingState.Unchanged, m.TrackingState));

            using (var uow = DatabaseFixture.NewUnitOfWork())
            {
                var recording = await uow.RecordingRepository.GetRecording(id);
                Assert.Equal("create", recording.Subject);
                Assert.NotNull(recording.RowVersion);
                var mediaFiles = await uow.MediaFileRepository.GetMediaFilesForRecordingAsync(id);
                // Compared as sorted integers, so the order in which the repository returns the
                // files does not matter.
                Assert.Equal(new[] { (int)MediaFileType.Recording, (int)MediaFileType.VodFile }, mediaFiles.Select(m => (int)m.MediaFileType).OrderBy(t => t));
                var bookmark = Assert.Single(await uow.BookmarkRepository.GetRecordingBookmarks(id));
                Assert.Equal(42, bookmark.MediaTime);
                Assert.Equal("start", (await uow.BookmarkRepository.GetBookmarkWithParent(bookmark.BookmarkID)).Description);
            }
        }

        [Fact]
        public async Task UpdateWritesOnlyTheModifiedPropertiesAndRenewsTheRowVersion()
        {
            var id = (await CreateRecording("update")).RecordingID;
            byte[] before;
            using (var uow = DatabaseFixture.NewUnitOfWork())
            {
                var recording = await uow.RecordingRepository.GetRecording(id);
                before = recording.RowVersion;
                recording.Subject = "updated";
                // Notes changes on the object only; it is not in ModifiedProperties, so it must
                // read back null.
                recording.Notes = "not listed, so not written";
                SetModified(recording, nameof(Recording.Subject));
                uow.RecordingRepository.Update(recording);
                await uow.SaveChangesAsync();
            }

            using (var uow = DatabaseFixture.NewUnitOfWork())
            {
                var recording = await uow.RecordingRepository.GetRecording(id);
                Assert.Equal("updated", recording.Subject);
                Assert.Null(recording.Notes);
                Assert.NotEqual(before, recording.RowVersion);
            }
        }

        [Fact]
        public async Task SoftDeletedRecordingIsHiddenAndQueuedForPurge()
        {
            var id = (await CreateRecording("delete")).RecordingID;
            using (var uow = DatabaseFixture.NewUnitOfWork())
            {
                // With 0 the expired list already holds the new recording, so the later checks
                // show what the DeletePending status changes.
                Assert.Contains(await uow.RecordingRepository.GetExpiredRecordings(0), r => r.RecordingID == id);
                var recording = await uow.RecordingRepository.GetRecording(id);
                recording.RecordingStatus = RecordingStatus.DeletePending;
                SetModified(recording, nameof(Recording.RecordingStatus));
                uow.RecordingRepository.Update(recording);
                await uow.SaveChangesAsync();
            }

            using (var uow = DatabaseFixture.NewUnitOfWork())
            {
                // The status hides the recording from the single and full reads, while the purge
                // list still returns it.
                Assert.Null(await uow.RecordingRepository.GetRecording(id));
                Assert.DoesNotContain(uow.RecordingRepository.GetAllRecordings(), r => r.RecordingID == id);
                var queued = Assert.Single(uow.RecordingRepository.GetRecordingsMarkedForDeletion(0), r => r.RecordingID == id);
                // Two media files: the Recording and VodFile entries CreateRecording added, loaded
                // with the queued recording.
                Assert.Equal(2, queued.MediaFiles.Count);
            }
        }

        [Fact]
        public async Task StaleUpdateRaisesUpdateConcurrencyException()
        {
            var id = (await CreateRecording("stale")).RecordingID;
            using (var first = DatabaseFixture.NewUnitOfWork())
            using (var second = DatabaseFixture.NewUnitOfWork())
            {
                // Both units read the same row version; the first save renews it, so the second
                // unit's update carries a stale version and its save throws.
                var mine = await first.RecordingRepository.GetRecording(id);
                var theirs = await second.RecordingRepository.GetRecording(id);

                mine.Notes = "first";
                SetModified(mine, nameof(Recording.Notes));
                first.RecordingRepository.Update(mine);
                await first.SaveChangesAsync();

                theirs.Notes = "second";
                SetModified(theirs, nameof(Recording.Notes));
                second.RecordingRepository.Update(theirs);
                await Assert.ThrowsAsync<UpdateConcurrencyException>(() => second.SaveChangesAsync());
            }
        }

        [Fact]
        public async Task SharingLinksAndUnlinksPermittedUsersOnly()
        {
            var id = (await CreateRecording("share")).RecordingID;
            using (var uow = DatabaseFixture.NewUnitOfWork())
            {
                var carol = new User { UserName = "carol", SID = "S-1-5-21-9" };
                // Carol is saved first so she has an Id before she is linked.
                uow.UserRepository.Insert(carol);
                await uow.SaveChangesAsync();

                var recording = (await uow.RecordingRepository.GetAllRecordingsWithPermittedUsersAsync()).Single(r => r.RecordingID == id);
                // Added on the permitted-users collection creates only the link row, as the later
                // read of users finds a single carol.
                carol.TrackingState = TrackingState.Added;
                recording.PermittedUsers.Add(carol);
                uow.RecordingRepository.Update(recording);
                await uow.SaveChangesAsync();
                Assert.True(uow.RecordingRepository.GetIsShared(id));
            }

            using (var uow = DatabaseFixture.NewUnitOfWork())
            {
                // Read with both ends of the link loaded; the Deleted user unlinks, and stays a user.
                var recording = (await uow.RecordingRepository.GetAllRecordingsWithPermittedUsersAsync()).Single(r => r.RecordingID == id);
                Assert.Equal("carol", Assert.Single(recording.PermittedUsers).UserName);
                recording.PermittedUsers[0].TrackingState = TrackingState.Deleted;
                uow.RecordingRepository.Update(recording);
                await uow.SaveChangesAsync();
                Assert.False(uow.RecordingRepository.GetIsShared(id));
                Assert.Single(await uow.UserRepository.GetUsers(), u => u.UserName == "carol");
            }
        }
    }
}
