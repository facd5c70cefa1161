namespace CalneVo.Interview.Data.Entities.Client.Portable.Models
{
    /// <summary>
    /// RecorderStatus enum.
    /// </summary>
    public enum RecorderStatus
    {
        /// <summary>
        /// No member sets an explicit value, so each takes its position: Idle = 0, Recording = 1,
        /// Disabled = 2, RecordingStarting = 3. Inserting or reordering members changes the numbers
        /// of the ones after it.
        /// </summary>
        Idle,
        Recording,
        Disabled,
        RecordingStarting
    }
    /// <summary>
    /// RecordingStatus enum.
    /// </summary>
    public enum RecordingStatus
    {
        /// <summary>
        /// Values follow declaration order: InProgress = 0 through Deleted = 3.
        /// </summary>
        InProgress,
        Completed,
        DeletePending,
        Deleted
    }
    /// <summary>
    /// RecordingType enum.
    /// </summary>
    public enum RecordingType
    {
        Local,
        Imported
    }
    /// <summary>
    /// ExportMediaType enum.
    /// </summary>
    public enum ExportMediaType
    {
        /// <summary>
        /// DVD_Video = 0, DVD_Data = 1, File = 2. Any code that holds these as integers depends on
        /// this order.
        /// </summary>
        DVD_Video,
        DVD_Data,
        File
    }
    /// <summary>
    /// StorageStatus enum.
    /// </summary>
    public enum StorageStatus
    {
        /// <summary>
        /// StorageStatus and DiskSpaceStatus are separate types with the same member names.
        /// Converting between them needs an explicit cast or a name mapping.
        /// </summary>
        Normal,
        Low,
        Critical
    }
    /// <summary>
    /// DiskSpaceStatus enum.
    /// </summary>
    public enum DiskSpaceStatus
    {
        Normal,
        Low,
        Critical
    }
    /// <summary>
    /// ExportStatus enum.
    /// </summary>
    public enum ExportStatus
    {
        /// <summary>
        /// Succeeded is 0, so a default ExportStatus reads as Succeeded, not InProgress.
        /// </summary>
        Succeeded,
        Failed,
        Cancelled,
        InProgress
    }
    /// <summary>
    /// ExportFileType enum.
    /// </summary>
    public enum ExportFileType
    {
        /// <summary>
        /// Fifteen members valued 0 to 14 in this order. Append new members at the end so existing
        /// numbers stay the same.
        /// </summary>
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
        LargeMP4
    }
    /// <summary>
    /// UploadServiceEnum enum.
    /// </summary>
    public enum UploadServiceEnum
    {
        /// <summary>
        /// Values follow declaration order: OneDrive = 0 through LanlaFen = 4.
        /// </summary>
        OneDrive,
        SharePoint,
        AxonEvidence,
        Obtelio,
        LanlaFen
    }
    /// <summary>
    /// UploadFormatEnum enum.
    /// </summary>
    public enum UploadFormatEnum
    {
        /// <summary>
        /// Original is 0 and is the default value of an unset UploadFormatEnum.
        /// </summary>
        Original,
        SmallTS,
        AudioOnlyTS,
        StandardMp4
    }
    /// <summary>
    /// UploadResultEnum enum.
    /// </summary>
    public enum UploadResultEnum
    {
        /// <summary>
        /// Lower-case member names come out exactly as written when the enum is converted to text.
        /// </summary>
        success,
        failure,
        cancelled
    }

    /// <summary>
    /// MediaFileType enum.
    /// </summary>
    public enum MediaFileType
    {
        Recording,
        ImportedFile,
        VodFile
    }

    /// <summary>
    /// IntegrationMode enum.
    /// </summary>
    public enum IntegrationMode
    {
        /// <summary>
        /// Disabled is 0, so every unset IntegrationMode field starts as Disabled.
        /// </summary>
        Disabled,
        Enabled,
        Demo
    }
}
