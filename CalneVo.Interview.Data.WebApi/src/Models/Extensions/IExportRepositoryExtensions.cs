/*
 * Builds and stores one export job for a recording. The Export is queued, audio-video, and stamped
 * with local time, the creating user and the recording id. It holds a single ExportItem whose file
 * type follows the upload format. Its target is the upload service and the file name joined by a
 * slash, so service "svc" and file "a.mp4" give "svc/a.mp4". The entity is inserted through the
 * repository and then returned.
 */
using System;
using System.Collections.Generic;
using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using CalneVo.Interview.Data.Service.Persistence.Repositories;

namespace CalneVo.Interview.Data.WebApi.Models.Extensions
{
    public static class IExportRepositoryExtensions
    {
        internal static Export InsertExportEntry(this IExportRepository repo, int recid, int userId, UploadInfo uploadInfo, string targetFilename)
        {
            var export = new Export()
            {
                CreatedOn = DateTime.Now,
                CreatedByID = userId,
                RecordingID = recid,
                ExportMediaType = ExportMediaType.AudioVideo,
                Status = ExportStatus.Queued // always queued
            };

            // Any format not listed keeps the Mp4Proxy default, which is the same type that
            // Original maps to.
            ExportFileType fileType = ExportFileType.Mp4Proxy;
            switch (uploadInfo.uploadFormat)
            {
                case UploadFormatEnum.StandardMp4: fileType = ExportFileType.Mp4Standard; break;
                case UploadFormatEnum.Original: fileType = ExportFileType.Mp4Proxy; break;
                case UploadFormatEnum.SmallTS: fileType = ExportFileType.SmoothStreaming; break;
                case UploadFormatEnum.AudioOnlyTS: fileType = ExportFileType.SmoothStreamingAudio; break;
                default: break;
            }

            export.ExportItems = new List<ExportItem>()
            {
                new ExportItem()
                {
                    ExportFileType = fileType,
                    Target = $"{uploadInfo.uploadService}/{targetFilename}"
                }
            };
            repo.Insert(export);
            return export;
        }
    }
}
