/*
 * Scans a removable drive for recordings stored as recordings/.metadata/<name>.json, with chunk
 * files recordings/<name>_*.dat beside them, and builds one WASPRecordingInfo per metadata file. A
 * recording starts as OK and is downgraded when it has no chunks, a duration under one second, or
 * metadata that fails to parse; downgraded recordings are still returned. Only JSON errors are
 * absorbed per recording, and an IO error ends the whole scan.
 */
using System.Collections.Generic;
using System.IO;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;

namespace CalneVo.Interview.Import
{
    public class WASPRecordingFinder
    {
        const string recordingsDir = "recordings";
        const string metadataDir = ".metadata";
        const string ChunkExtension = ".dat";
        
        /// <summary>
        /// A null or empty root returns an empty collection; a root without recordings/.metadata
        /// makes the enumeration throw DirectoryNotFoundException, so check with IsWASPMediaCard
        /// first.
        /// </summary>
        public static ReadOnlyCollection<IImportedRecordingInfo> GetRecordingsOnMedia(string rootDirectory)
        {
            var results = new List<IImportedRecordingInfo>();
            if (!string.IsNullOrEmpty(rootDirectory))
            {
                string path = Path.Combine(rootDirectory, recordingsDir);
                string metadataPath = Path.Combine(path, metadataDir);
                IEnumerable<string> dir = Directory.EnumerateFiles(metadataPath, "*.json");

                foreach (var metadataFileName in dir)
                {
                    var recording = GetWASPRecordingInfo(metadataFileName, path);
                    results.Add(recording);
                }
            }
            return new ReadOnlyCollection<IImportedRecordingInfo>(results);
        }

        /// <summary>
        /// A drive qualifies when the recordings/.metadata folder exists under its root; what the
        /// folder contains is not checked.
        /// </summary>
        public static bool IsWASPMediaCard(DriveInfo di)
        {
            return Directory.Exists(Path.Combine(Path.Combine(di.RootDirectory.FullName, recordingsDir), metadataDir));
        }

        private static string GetFullRecordingPath(string rootDir, string recordingFile)
        {
            return Path.Combine(Path.Combine(rootDir, recordingsDir), recordingFile);
        }

        /// <summary>
        /// dataFilePath is the recordings folder that holds the chunks; the metadata file's name
        /// without its extension becomes the recording name and the chunk prefix.
        /// </summary>
        private static WASPRecordingInfo GetWASPRecordingInfo(string metadataFilePath, string dataFilePath)
        {
            WASPRecordingInfo recording = new WASPRecordingInfo();

            recording.Name = Path.GetFileNameWithoutExtension(metadataFilePath);
            recording.MetadataFilePath = metadataFilePath;
            recording.Status = ImportedFileStatusEnum.OK;  // unless something happens to make us downgrade it
            try
            {
                recording.Metadata = WASPFileMetadata.LoadFromJSON(recording.MetadataFilePath);
                if (recording.Metadata == null)
                {
                    throw new JsonException();
                    // the next catch will fill in missing metadata
                }

                recording.Metadata.created = recording.Metadata.created;

                string pattern = string.Format("{0}_*{1}", recording.Name, ChunkExtension);
                // Name "rec" gives the pattern "rec_*.dat". Chunks are sorted as full path
                // strings, so numbering must be zero-padded: "rec_10.dat" sorts before
                // "rec_2.dat".
                recording.DataFiles = Directory.EnumerateFiles(dataFilePath, pattern).OrderBy(fn => fn).ToList();

                if (recording.DataFiles.Count == 0)
                {
                    recording.Status = ImportedFileStatusEnum.ErrorNoDataFiles;
                }
                else if ((int)recording.Metadata.duration.TotalSeconds <= 0)
                {
                    // Seconds are truncated to int, so a 0.9 s duration counts as 0 and marks the
                    // data corrupt.
                    recording.Status = ImportedFileStatusEnum.ErrorCorruptData;
                }
            }
            catch (Newtonsoft.Json.JsonException)
            {
                // Created falls back to the metadata file's last write time and VideoFile to the
                // recording name; DataFiles is never assigned on this path and stays null.
                recording.Metadata = new WASPFileMetadata()
                {
                    // Just some obvious values that we want to find in the UI
                    created = new FileInfo(metadataFilePath).LastWriteTime,
                    videofile = recording.Name
                };
                recording.Status = ImportedFileStatusEnum.ErrorCorruptMetatdata;
            }

            return recording;
        }
    }
}
