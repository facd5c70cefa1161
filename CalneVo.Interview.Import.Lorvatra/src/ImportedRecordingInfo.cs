/*
 * Describes one recording found on a portable device and can remove that recording from the
 * device. Most public properties read straight through to the Metadata object that
 * RecordingFinder.CreateRecordingInfo assigns. Deletion finds the device again by serial number,
 * connects, removes the chunk files and then the metadata file, and disconnects.
 */
using ErrorLog;
using Interview.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalneVo.Interview.Import.Lorvatra
{
    public class ImportedRecordingInfo : IImportedRecordingInfo
    {
        public string Name { get; internal set; }
        public List<string> DataFiles { get; internal set; }
        public string MetadataFilePath { get; internal set; }
        public ImportedFileStatusEnum Status { get; internal set; }

        /// <summary>
        /// Each getter reads Metadata at call time, so if loading failed these return the
        /// placeholder built in CreateRecordingInfo rather than data from the device.
        /// </summary>
        public string VideoFile { get { return Metadata.videofile; } }
        public string AuthenticationCode { get { return Metadata.authenticationCode; } }
        public TimeSpan Duration { get { return Metadata.duration; } }
        public string DeviceName { get { return Metadata.deviceName; } }
        public string DeviceSerialNumber { get { return Metadata.deviceSerialNumber; } }
        public DateTime Created { get { return Metadata.createdUtc; } }
        public string DeviceId { get { return Metadata.deviceId; } }
        public string CaseNumber { get { return Metadata.caseNumber; } }
        public string Subject { get { return Metadata.subject; } }
        public string Interviewer { get { return Metadata.interviewer; } }
        public string Notes { get { return Metadata.notes; } }

        internal FileMetadata Metadata { get; set; }

        public long CalculateDiskSpace() { return Metadata.size; }

        public void DeleteFilesFromMedia()
        {
            // Pass a logger to the implementation in order to log the deletions 
            // without making the implementation dependent upon the existence of a logger....
            var logger = ErrorLogger.GetLogger();

            // The lookup connects each candidate device briefly to read its serial. When no device
            // matches, nothing is deleted and nothing is logged.
            var device = RecordingFinder.GetDeviceBySerialNumber(DeviceSerialNumber);
            if (device != null)
            {
                try
                {
                    // Connect sits inside the try, so Disconnect still runs if Connect throws.
                    device.Connect();
                    DeleteFilesFromMedia(device, logger);
                }
                finally
                {
                    device.Disconnect();
                }
            }
        }

        /// <summary>
        /// Expects a device that is already connected and accepts a null logger. DataFiles and
        /// MetadataFilePath are assigned only after the metadata loads, so both must be set. The
        /// .json file is deleted last, so an interrupted deletion leaves a file that
        /// GetRecordingsOnDevice still finds.
        /// </summary>
        internal void DeleteFilesFromMedia(MediaDevices.MediaDevice device, ErrorLogger logger)
        {
            if (logger != null)
            {
                logger.WriteDebugMessage("Deleting recording {0} from device", this.Name);
            }
            this.DataFiles.ForEach(delegate(string df)
            {
                if (logger != null)
                {
                    logger.WriteDebugMessage("   Deleting {0}", df);
                }
                device.DeleteFile(df);
            });

            if (logger != null)
            {
                logger.WriteDebugMessage("   Deleting {0}", this.MetadataFilePath);
            }
            device.DeleteFile(this.MetadataFilePath);
        }
    }
}
