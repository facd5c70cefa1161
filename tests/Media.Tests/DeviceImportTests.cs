/*
 * Imports one recording from a device folder holding two MP4 chunks, their JSON metadata and a
 * truncated JSON file. It checks that the device is listed, and that the finder reports the
 * recording's status, duration and case number and marks the truncated file as still uploading. It
 * then runs the import job and expects a transcoded file with a JSON sidecar, with only the
 * truncated file left on the device.
 */
using System;
using System.IO;
using System.Linq;
using CalneVo.AsynchJobQueue;
using CalneVo.Interview.Import;
using CalneVo.Interview.Import.Lorvatra;
using Xunit;

namespace Media.Tests
{
    /// <summary>
    /// Import from a portable device (002) as the client (008) runs it, on the MediaDevices
    /// stand-in: a device is a folder under the one app.config names.
    /// </summary>
    public class DeviceImportTests
    {
        const string store = @"Internal shared storage\CalneVo";

        [Fact]
        public void DeviceRecording_IsListedAndImported_AndRemovedFromTheDevice()
        {
            // A random eight-character suffix gives each run its own device folder.
            var deviceName = RecordingFinder.FieldInterviewerDeviceName + " " + Guid.NewGuid().ToString("N").Substring(0, 8);
            // "media-devices" is resolved against the current directory.
            var deviceDir = Path.Combine(Path.GetFullPath("media-devices"), deviceName);
            var storeDir = Path.Combine(deviceDir, "Internal shared storage", "CalneVo");
            Directory.CreateDirectory(storeDir);
            File.Copy(TestMedia.Mp4, Path.Combine(storeDir, "rec_1.mp4"));
            File.Copy(TestMedia.Mp4, Path.Combine(storeDir, "rec_2.mp4"));
            // The chunk list gives each chunk 1000 ms, so the finder's duration is 1000 + 1000 ms
            // = 2 s.
            File.WriteAllText(Path.Combine(storeDir, "rec.json"),
                "{\"authenticationCode\":\"A1\",\"deviceName\":\"Field Interviewer HD\",\"macAddr\":\"aa:bb:cc:dd:ee:ff\",\"_dateRecordedEpoch\":1767607200000," +
                "\"_videoChunkDurationList\":{\"rec_1.mp4\":1000,\"rec_2.mp4\":1000},\"caseNumber\":\"C-1\",\"subject\":\"S\",\"interviewer\":\"I\",\"notes\":\"N\"}");
            // Cut off mid-object; the finder must list it as UploadingNotFinished, and the import
            // must leave it on the device.
            File.WriteAllText(Path.Combine(storeDir, "partial.json"), "{ \"authenticationCode\": ");
            var repository = TestMedia.NewDir();
            try
            {
                Assert.Contains(deviceName, RecordingFinder.GetDeviceNames());
                var recordings = RecordingFinder.GetRecordingsOnDevice(deviceName);
                var rec = recordings.Single(r => r.Name == "rec");
                Assert.Equal(ImportedFileStatusEnum.New, rec.Status);
                Assert.Equal(TimeSpan.FromSeconds(2), rec.Duration);
                Assert.Equal("C-1", rec.CaseNumber);
                Assert.Equal(ImportedFileStatusEnum.UploadingNotFinished, recordings.Single(r => r.Name == "partial").Status);

                var job = new RecordingImportJob(rec, repository, false, true);
                string outcome = null;
                // The outcome is read right after StartJob, so the events must fire before
                // StartJob returns.
                job.JobCompleted += (s, e) => outcome = "completed";
                job.JobFailed += (s, e) => outcome = "failed: " + e.Exception.Message;
                Assert.True(job.VerifySpaceRequired());
                job.StartJob();

                Assert.Equal("completed", outcome);
                // The chunk list gives 2000 ms, and the range allows 200 ms either way after
                // transcoding.
                Assert.InRange(TestMedia.DurationMS(job.TranscodedFile), 1800, 2200);
                Assert.True(File.Exists(Path.ChangeExtension(job.TranscodedFile, ".json")));
                // The chunks and rec.json must be gone from the device.
                Assert.Equal(new[] { "partial.json" }, Directory.GetFiles(storeDir).Select(Path.GetFileName));
            }
            finally
            {
                Directory.Delete(deviceDir, true);
                Directory.Delete(repository, true);
            }
        }
    }
}
