namespace CalneVo.Interview.Data.Entities.Service.Net45.Models
{
    // The values travel as numbers between server and client, so each enum keeps the names and
    // numbers of its twin in the client entities (CommonEnums.cs); values only the server uses
    // come after them.

    public enum RecordingStatus
    {
        InProgress,
        Completed,
        DeletePending,
        Deleted
    }

    public enum RecordingType
    {
        Local,
        Imported,
        MediafiileUpload,
        Edited
    }

    public enum ExportMediaType
    {
        DVD_Video,
        DVD_Data,
        File,
        AudioVideo
    }

    public enum ExportStatus
    {
        Succeeded,
        Failed,
        Cancelled,
        InProgress
    }

    public enum ExportFileType
    {
        DVRMS,
        MOV,
        MKV,
        HTML,
        CSV,
        WAV,
        WMA,
        DVD,
        OriginalFile,
        CompatibleFile,
        SmallerFile,
        VodVideo,
        VodAudio,
        LargeConversion,
        LargeMP4,
        QCD
    }

    public enum MediaFileType
    {
        Recording,
        ImportedFile,
        VodFile,
        OriginalVideo,
        VideoCapsuleApproved,
        VideoClip
    }

    public enum IntegrationMode
    {
        Disabled,
        Enabled,
        Demo
    }
}
