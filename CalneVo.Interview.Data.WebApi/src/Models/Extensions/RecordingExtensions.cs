/*
 * Deletes a recording's files from disk and marks recording properties as changed for change
 * tracking. DeleteRecordingFiles removes the video file first. For edited recordings it also
 * removes the original and a .json sidecar. Then, for each media file, it removes either the whole
 * streaming asset folder or the file at the media URI along with its sidecars. A file delete error
 * is logged and rethrown, which stops the remaining deletes; a directory delete error is only
 * logged.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Common.Logging;
using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using CalneVo.Interview.Data.WebApi.Utilites;
using System.Linq.Expressions;
using System.IO;

namespace CalneVo.Interview.Data.WebApi.Models.Extensions
{
    public static class RecordingExtensions
    {
        /// <summary>
        /// Runs the same deletion on a thread-pool thread; an exception rethrown by DeleteFile
        /// faults the returned task.
        /// </summary>
        public static Task DeleteRecordingFilesAsync(this Recording recording, string vodAssetBasePath)
        {
            return Task.Run(() => DeleteRecordingFiles(recording, vodAssetBasePath));
        }

        public static void DeleteRecordingFiles(this Recording recording, string vodAssetBasePath)
        {
            DeleteFile(recording.VideoFile);

            if (recording.RecordingType == RecordingType.Edited)
            {
                DeleteFile(recording.OriginalRecording);
                DeleteFile(Path.ChangeExtension(recording.VideoFile, ".json"));
            }

            recording.MediaFiles.ForEach(mf =>
            {
                if (mf.MediaFileType == MediaFileType.SmoothStreaming)
                {
                    // Every SmoothStreaming entry points at the same folder, named by the
                    // authentication code under the base path; after the first delete, the Exists
                    // check makes later ones do nothing.
                    DeleteDirectory(Path.Combine(vodAssetBasePath, recording.AuthenticationCode));
                }
                else if (mf.MediaFileType == MediaFileType.VideoCapsuleApproved)
                {
                    DeleteMediaFile(mf.FileURI);
                }
                else if (mf.MediaFileType == MediaFileType.VideoClip)
                {
                    DeleteMediaFile(mf.FileURI);
                    DeleteMediaFile(Path.ChangeExtension(mf.FileURI, ".json"));
                    DeleteMediaFile(Path.ChangeExtension(mf.FileURI, ".mkv"));
                }
            });
        }

        public static void AddModifiedProperty<T>(this Recording recording, Expression<Func<T>> expression)
        {
            // Gets the property name from the expression through PropertySupport, then records it
            // with the string overload.
            AddModifiedProperty(recording, PropertySupport.ExtractPropertyName(expression));
        }

        public static void AddModifiedProperty(this Recording recording, string propertyName)
        {
            if (recording.ModifiedProperties == null)
            {
                recording.ModifiedProperties = new List<string>();
            }
            // Marks the entity Modified and appends the name; calling twice with the same name
            // adds it twice.
            recording.TrackingState = TrackableEntities.TrackingState.Modified;
            recording.ModifiedProperties.Add(propertyName);
        }

        private static void DeleteDirectory(string dir)
        {
            if (System.IO.Directory.Exists(dir))
            {
                try
                {
                    LogManager.GetLogger("General").DebugFormat("Deleting directory: {0}", dir);
                    System.IO.Directory.Delete(dir, true);
                }
                catch (Exception ex)
                {
                    // In Common.Logging's ErrorFormat, the exception argument comes before the
                    // format arguments, so dir fills {0}.
                    LogManager.GetLogger("General").ErrorFormat("Error deleting directory: {0}", ex, dir);
                }
            }
        }

        private static void DeleteMediaFile(string fileURI)
        {
            // Only the URI's local path is used; a relative or malformed string makes the Uri
            // constructor throw.
            DeleteFile(new Uri(fileURI).LocalPath);
        }

        private static void DeleteFile(string filePath)
        {
            // Null, empty or missing paths are skipped without logging.
            if (!string.IsNullOrEmpty(filePath) && System.IO.File.Exists(filePath))
            {
                try
                {
                    System.IO.File.Delete(filePath);
                }
                catch (Exception ex)
                {
                    LogManager.GetLogger("General").ErrorFormat("Error deleting file: {0}", ex, filePath);
                    throw;
                }
            }
        }
    }
}
