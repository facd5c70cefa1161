/*
 * Finds recordings stored on attached portable media devices. GetDeviceNames lists matching
 * devices by their description. GetRecordingsOnDevice connects to one device, treats every .json
 * file in the store folder as a recording and builds its details through CreateRecordingInfo, then
 * disconnects. GetDeviceBySerialNumber lets a recording find its device again later, for deletion.
 */
using ErrorLog;
using Interview.Data;
using MediaDevices;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;
using System.IO;

namespace CalneVo.Interview.Import.Lorvatra
{
    public class RecordingFinder
    {
        /// <summary>
        /// This is matched as a substring of the device Description, so any description that
        /// contains it qualifies.
        /// </summary>
        public const string FieldInterviewerDeviceName = "Field Interviewer HD";
        /// <summary>
        /// Device-relative folder that is searched for metadata files; chunk paths are built
        /// beneath it.
        /// </summary>
        const string storePath = @"Internal shared storage\CalneVo";

        /// <summary>
        /// Shared by CreateRecordingInfo; GetDeviceNames fetches its own local logger instead.
        /// </summary>
        static ErrorLogger logger = ErrorLogger.GetLogger();

        /// <summary>
        /// Logs every device found, then returns the descriptions that contain
        /// FieldInterviewerDeviceName. The filter runs lazily, when the caller enumerates the
        /// result.
        /// </summary>
        public static IEnumerable<string> GetDeviceNames()
        {
            var logger = ErrorLogger.GetLogger();
            var mtpDevices = MediaDevice.GetDevices();

            logger.WriteInfoMessage("Windows Portable Devices (WPD) found:");
            mtpDevices.ToList().ForEach(delegate(MediaDevices.MediaDevice d)
            {
                logger.WriteInfoMessage("FriendlyName = " + d.FriendlyName);
                logger.WriteInfoMessage("Manufacturer = " + d.Manufacturer);
                logger.WriteInfoMessage("Description = " + d.Description);
            });

            return from d in mtpDevices
                   where d.Description.Contains(FieldInterviewerDeviceName)
                   select d.Description;
        }

        public static ReadOnlyCollection<IImportedRecordingInfo> GetRecordingsOnDevice(string deviceName)
        {
            // Matches Description exactly, so pass a value such as one returned by GetDeviceNames.
            // With no match, device is null and Connect fails before the try is entered.
            MediaDevice device = MediaDevice.GetDevices()
                .Where(d => d.Description == deviceName)
                .Select(d => d)
                .FirstOrDefault();

            List<IImportedRecordingInfo> recordings = new List<IImportedRecordingInfo>();
            device.Connect();
            try
            {
                // Only the top level of storePath is listed. Each .json name yields one entry,
                // whatever its Status turns out to be.
                foreach (var metadataFilePath in device.EnumerateFiles(storePath).Where(s => s.EndsWith(".json")))
                {
                    ImportedRecordingInfo recording = CreateRecordingInfo(device, storePath, metadataFilePath);
                    recordings.Add(recording);
                }
            }
            finally
            {
                device.Disconnect();
            }

            return recordings.AsReadOnly();
        }

        public static MediaDevice GetDeviceBySerialNumber(string serialNumber)
        {
            // FirstOrDefault stops Where at the first match, so devices after it are never
            // connected. The device returned is left disconnected.
            return MediaDevice.GetDevices()
                .Where(delegate(MediaDevice d)
                {
                    string deviceSerialNumber = string.Empty;

                    if (d.Description != string.Empty)
                    {
                        d.Connect();
                        deviceSerialNumber = d.SerialNumber;
                        d.Disconnect();
                    }
                    // A device with an empty Description keeps string.Empty, so it matches only an
                    // empty serialNumber.
                    return deviceSerialNumber == serialNumber;
                })
                .FirstOrDefault();
        }

        /// <summary>
        /// Always returns an entry, and any failure shows in Status. The placeholder takes its
        /// names from the path: CalneVo\rec1.json gives Name rec1 and video file rec1.mp4, with
        /// createdUtc set to DateTime.MinValue.
        /// </summary>
        public static ImportedRecordingInfo CreateRecordingInfo(MediaDevice device, string storePath, string metadataFilePath)
        {
            ImportedRecordingInfo importInfo = new ImportedRecordingInfo()
            {
                Metadata = new FileMetadata() { createdUtc = DateTime.MinValue, videofile = Path.ChangeExtension(Path.GetFileName(metadataFilePath), ".mp4") },
                Name = Path.GetFileNameWithoutExtension(metadataFilePath),
                Status = ImportedFileStatusEnum.New
            }; 


            try
            {
                logger.WriteDebugMessage("Reading metadata file: {0}", metadataFilePath);
                FileMetadata metadata = FileMetadata.LoadFromDevice(device, metadataFilePath);
                importInfo.Metadata = metadata;
                importInfo.MetadataFilePath = metadataFilePath;
                // Size is reset to zero and then summed from the device's file length for each
                // chunk, found at storePath\key.
                metadata.size = 0;
                metadata.videoChunkDurationList.ToList().ForEach(delegate(KeyValuePair<string, int> pair)
                {
                    var f = device.GetFileInfo(String.Format(@"{0}\{1}", storePath, pair.Key));
                    metadata.size += (long)f.Length;
                });
                importInfo.DataFiles = metadata.videoChunkDurationList
                    .Select(pair => String.Format(@"{0}\{1}", storePath, pair.Key))
                    .ToList();
                // Status stays New only when there are chunks and the duration is positive. No
                // chunks gives SavingNotFinished, and a zero or negative duration gives
                // InvalidFormat.
                if (importInfo.DataFiles.Count == 0)
                {
                    importInfo.Status = ImportedFileStatusEnum.SavingNotFinished;
                }
                else if (0 >= importInfo.Duration.TotalSeconds)
                {
                    importInfo.Status = ImportedFileStatusEnum.InvalidFormat;
                }
            }
            catch (JsonException)
            {
                // A JsonException anywhere in the load maps to UploadingNotFinished.
                importInfo.Status = ImportedFileStatusEnum.UploadingNotFinished;
            }
            catch (Exception) // General "import failed" for otherwise-unhandled corrupt files.
            {
                // If the failure comes after loading, Metadata and MetadataFilePath are already
                // set but DataFiles is still null.
                importInfo.Status = ImportedFileStatusEnum.InvalidFormat;
            }
            return importInfo;
        }
    }
}
