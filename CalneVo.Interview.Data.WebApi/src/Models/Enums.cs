namespace CalneVo.Interview.Data.WebApi.Models
{
    /// <summary>
    /// State of a recorder. Available and Busy are the names the recorder manager gives the idle
    /// and the recording states; they stand for the same values.
    /// </summary>
    public enum RecorderStatus
    {
        Idle,
        Recording,
        Disabled,
        RecordingStarting,
        Available = Idle,
        Busy = Recording
    }

    public enum StorageStatus
    {
        Normal,
        Low,
        Critical
    }

    /// <summary>Free space on the recording drive against the configured thresholds.</summary>
    public enum DiskSpaceStatusEnum
    {
        Normal,
        Low,
        Critical
    }

    public enum UploadServiceEnum
    {
        OneDrive,
        SharePoint,
        AxonEvidence,
        Obtelio,
        LanlaFen
    }

    public enum UploadFormatEnum
    {
        Original,
        SmallTS,
        AudioOnlyTS,
        StandardMp4
    }

    /// <summary>Lower-case names, as they are written into upload progress messages.</summary>
    public enum UploadResultEnum
    {
        success,
        failure,
        cancelled
    }
}
