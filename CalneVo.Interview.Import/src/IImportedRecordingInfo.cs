/*
 * Describes one recording found on removable media: its identity and interview metadata, the chunk
 * files that hold its data, a status from the enum below, and operations to size it and to delete
 * it from the media. WASPRecordingInfo implements it and WASPRecordingImportJob consumes it.
 */
using System;
using System.Collections.Generic;

namespace CalneVo.Interview.Import
{
    public interface IImportedRecordingInfo
    {
        string Name { get; }

        // The PID
        string DeviceId { get; }

        long CalculateDiskSpace();

        void DeleteFilesFromMedia();

        List<string> DataFiles { get; }
        ImportedFileStatusEnum Status { get;  }

        string VideoFile { get; }
        string AuthenticationCode { get; }
        TimeSpan Duration { get; }
        string DeviceName { get;}
        DateTime Created { get; }
        string CaseNumber { get; }
        string Subject { get; }
        string Interviewer { get; }
        string Notes { get; }

        string MetadataFilePath { get; }
    }

    public enum ImportedFileStatusEnum
    {
        OK,
        ErrorNoDataFiles,
        ErrorCorruptMetatdata,
        ErrorCorruptData,
        // states of a recording on a portable device (002)
        New,
        SavingNotFinished,
        UploadingNotFinished,
        InvalidFormat,
        // the names the import dialog (008) checks
        Ok = OK,
        MissingDataFiles = ErrorNoDataFiles,
        MetadataConversionError = ErrorCorruptMetatdata,
        DataCorruptionError = ErrorCorruptData,
    }
}
