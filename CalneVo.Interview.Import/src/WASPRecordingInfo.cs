/*
 * Exposes one recording found by WASPRecordingFinder, which sets its name, metadata path, chunk
 * list and status; every descriptive property reads straight through to the loaded
 * WASPFileMetadata. It also estimates the disk space an import needs and deletes the recording's
 * files from the media.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ErrorLog;

namespace CalneVo.Interview.Import
{
    public class WASPRecordingInfo : IImportedRecordingInfo
    {
        public WASPRecordingInfo()
        { }

        public string Name { get; internal set; }

        /// <summary>
        /// Every read-through property dereferences it, so it must be set first; the finder always
        /// assigns it, with a placeholder when parsing fails.
        /// </summary>
        internal WASPFileMetadata Metadata { get; set; }

        public string MetadataFilePath { get; set; }

        public List<string> DataFiles { get; set; }

        public ImportedFileStatusEnum Status { get; set; }

        #region IRecording Members

        public string VideoFile
        {
            get { return Metadata.videofile; }
        }

        public string AuthenticationCode
        {
            get { return Metadata.authenticationCode; }
        }

        public TimeSpan Duration
        {
            get { return Metadata.duration; }
        }

        public string DeviceName
        {
            get { return Metadata.deviceName; }
        }

        public string DeviceId
        {
            get { return Metadata.deviceId; }
        }

        public DateTime Created
        {
            get { return Metadata.created; }
        }

        public string CaseNumber
        {
            get { return Metadata.casenum; }
        }

        public string Subject
        {
            get { return Metadata.subject; }
        }

        public string Interviewer
        {
            get { return Metadata.interviewer; }
        }

        public string Notes
        {
            get { return Metadata.notes; }
        }
        #endregion

        /// <summary>
        /// Sums the chunk sizes and the metadata file size, then doubles the total: 3,000,000 bytes
        /// of chunks plus a 1,000-byte metadata file gives 6,002,000. Throws if DataFiles is null,
        /// as it is after a metadata parse failure.
        /// </summary>
        public long CalculateDiskSpace()
        {
            long result = 0;
            foreach (string strFile in DataFiles)
            {
                FileInfo fi = new FileInfo(strFile);
                result += fi.Length;
            }

            FileInfo metaFileInfo = new FileInfo(MetadataFilePath);
            result += metaFileInfo.Length;
            result *= 2; // 2 for importing, 1 for transcoding
            return result;
        }

        /// <summary>
        /// The metadata file is deleted before the chunks, so a failure midway leaves chunks that
        /// the finder no longer lists; the log line still works because Created comes from the
        /// metadata held in memory.
        /// </summary>
        public void DeleteFilesFromMedia()
        {
            File.Delete(MetadataFilePath);
            DataFiles.ForEach((fn) => { File.Delete(fn); });
            ErrorLogger.GetLogger().WriteInfoMessage("Deleted recording from media: {0} recorded on device {1} on {2}",
                Name, Metadata.deviceName, Created);
        }
    }
}
