/*
 * Tests card import. Recordings are written into a card folder as metadata JSON under
 * recordings/.metadata plus numbered .dat chunks, located by the finder and imported by jobs run
 * on a RecordingImporter queue. RunOnImporter turns a job's completed, failed or cancelled event
 * into a task result the tests can await. Each test gets its own card and repository folders,
 * removed in Dispose, and the last test checks process timeouts and cancellation.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalneVo.AsynchJobQueue;
using CalneVo.Interview.Import;
using CalneVo.Interview.ProcUtils;
using Xunit;

namespace Media.Tests
{
    /// <summary>
    /// Import of WASP recordings from a card folder, as the client (008) runs it: find them,
    /// queue a job on RecordingImporter, get a .mkv and a .vob; and the checks on the way.
    /// </summary>
    public class ImportTests : IDisposable
    {
        /// <summary>
        /// A new pair of folders for each test, since xUnit makes a new instance per test.
        /// </summary>
        readonly string card = TestMedia.NewDir();
        readonly string repository = TestMedia.NewDir();

        public void Dispose()
        {
            Directory.Delete(card, true);
            Directory.Delete(repository, true);
        }

        string Recordings => Path.Combine(card, "recordings");

        /// <summary>
        /// A recording on the card: its metadata and its chunks, the bytes of the source split in
        /// two as the recorder writes them.
        /// </summary>
        void AddRecording(string name, string json, params byte[][] chunks)
        {
            // The layout for each recording is recordings/.metadata/<name>.json plus
            // recordings/<name>_1.dat, <name>_2.dat and so on, numbered from 1.
            Directory.CreateDirectory(Path.Combine(Recordings, ".metadata"));
            File.WriteAllText(Path.Combine(Recordings, ".metadata", name + ".json"), json);
            for (int i = 0; i < chunks.Length; i++)
                File.WriteAllBytes(Path.Combine(Recordings, $"{name}_{i + 1}.dat"), chunks[i]);
        }

        /// <summary>
        /// Doubled braces give literal braces; Metadata("rec1", 6000) names rec1.mkv with a 6000 ms
        /// duration.
        /// </summary>
        static string Metadata(string name, int durationMS) =>
            $"{{\"videofile\":\"{name}.mkv\",\"deviceId\":\"WASP:01\",\"deviceName\":\"WASP\",\"created\":\"2026-01-05T10:00:00\",\"duration\":{durationMS}}}";

        static byte[][] SourceInTwoChunks()
        {
            var bytes = File.ReadAllBytes(TestMedia.Mkv);
            // A 1001-byte file splits into chunks of 500 and 501 bytes, which joined give the file
            // back.
            int half = bytes.Length / 2;
            return new[] { bytes.Take(half).ToArray(), bytes.Skip(half).ToArray() };
        }

        /// <summary>
        /// Single fails the test if the name is missing or found twice.
        /// </summary>
        IImportedRecordingInfo Find(string name) =>
            WASPRecordingFinder.GetRecordingsOnMedia(card).Single(r => r.Name == name);

        static Task<string> RunOnImporter(RecordingImporter importer, WASPRecordingImportJob job)
        {
            // The first event to fire sets the result; TrySetResult ignores any later ones.
            var done = new TaskCompletionSource<string>();
            job.JobCompleted += (s, e) => done.TrySetResult("completed");
            job.JobFailed += (s, e) => done.TrySetResult("failed: " + e.Exception.Message);
            job.JobCancelled += (s, e) => done.TrySetResult("cancelled");
            // Adding to Jobs hands the job to the queue that is already running.
            importer.Jobs.Add(job);
            return done.Task;
        }

        [Fact]
        public void Finder_ListsCardRecordings_WithTheirStatus()
        {
            AddRecording("good", Metadata("good", 6000), SourceInTwoChunks());
            // This recording has no chunks at all. badjson has data but unreadable metadata.
            // noduration has data and metadata but a zero duration, which must count as corrupt
            // data.
            AddRecording("nochunks", Metadata("nochunks", 4000));
            AddRecording("badjson", "{ not json", new byte[] { 1, 2, 3 });
            AddRecording("noduration", Metadata("noduration", 0), new byte[] { 1, 2, 3 });

            Assert.Equal(ImportedFileStatusEnum.OK, Find("good").Status);
            Assert.Equal(2, Find("good").DataFiles.Count);
            // 6000 ms in the metadata gives six seconds.
            Assert.Equal(TimeSpan.FromSeconds(6), Find("good").Duration);
            Assert.Equal(ImportedFileStatusEnum.ErrorNoDataFiles, Find("nochunks").Status);
            Assert.Equal(ImportedFileStatusEnum.ErrorCorruptMetatdata, Find("badjson").Status);
            Assert.Equal(ImportedFileStatusEnum.ErrorCorruptData, Find("noduration").Status);
        }

        [Fact]
        public async Task ImportJob_OnTheImporterQueue_JoinsRecontainersAndTranscodes()
        {
            AddRecording("rec1", Metadata("rec1", 6000), SourceInTwoChunks());
            var importer = new RecordingImporter(repository);
            // Not awaited, so the queue works in the background; CompleteAdding in the finally
            // block lets it end.
            importer.StartQueue();
            try
            {
                var job = new WASPRecordingImportJob(Find("rec1"), repository);
                Assert.True(job.VerifySpaceRequired());

                Assert.Equal("completed", await RunOnImporter(importer, job));

                // Both ranges sit around the 6000 ms in the metadata, with a wider one for the
                // transcode.
                Assert.InRange(TestMedia.DurationMS(job.RecontaineredFile), 5800, 6200);
                Assert.InRange(TestMedia.DurationMS(job.TranscodedFile), 5500, 6500);
                Assert.True(File.Exists(job.TargetBaseName + ".json"));
            }
            finally
            {
                importer.Jobs.CompleteAdding();
            }
        }

        [Fact]
        public async Task ImportJob_WithCorruptChunks_FailsAndLeavesNothingBehind()
        {
            // Two chunks of 4096 zero bytes each, which hold no valid media.
            AddRecording("broken", Metadata("broken", 4000), new byte[4096], new byte[4096]);
            var importer = new RecordingImporter(repository);
            importer.StartQueue();
            try
            {
                var job = new WASPRecordingImportJob(Find("broken"), repository);

                Assert.StartsWith("failed", await RunOnImporter(importer, job));
                // Only the top level of the repository folder is checked, and it must be empty.
                Assert.Empty(Directory.GetFiles(repository));
            }
            finally
            {
                importer.Jobs.CompleteAdding();
            }
        }

        [Fact]
        public void ImportJob_VerifySpaceRequired_IsFalseWhenTheDriveLacksRoom()
        {
            // A sparse chunk a little over half the free space: an import needs twice its size.
            long free = new DriveInfo(Path.GetPathRoot(repository)).AvailableFreeSpace;
            AddRecording("huge", Metadata("huge", 4000), new byte[1]);
            // SetLength grows the one-byte chunk without writing data. With 100 GiB free, the
            // chunk becomes 50 GiB + 1 MiB, and twice that is 2 MiB more than the drive has.
            using (var fs = new FileStream(Path.Combine(Recordings, "huge_1.dat"), FileMode.Open))
                fs.SetLength(free / 2 + 1024 * 1024);

            Assert.False(new WASPRecordingImportJob(Find("huge"), repository).VerifySpaceRequired());
        }

        [Fact]
        public async Task ProcUtils_StopsAProcessPastItsTimeout_OrWhenCancelled()
        {
            var started = DateTime.UtcNow;
            // RunCommandWithTimeout must throw TimeoutException for a 30-second sleep given a
            // timeout of 1.
            await Assert.ThrowsAsync<TimeoutException>(() => ProcUtils.RunCommandWithTimeout("sleep", "30", CancellationToken.None, null, 1));
            // The token cancels itself after 500 ms, while the sleep is still running.
            using (var cts = new CancellationTokenSource(500))
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ProcUtils.RunCommand("sleep", "30", cts.Token, null));
            // Both sleeps must have been stopped early: the two together finish within 10 s,
            // against 60 s if they ran to the end.
            Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(10));
        }
    }
}
