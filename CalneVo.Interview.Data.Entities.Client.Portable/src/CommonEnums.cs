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
        RecordingStarting,
        // Other names the client uses for the values above; each keeps the value it stands for, so
        // the number on the wire means the same on the client and the server.
        Off = Disabled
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
        Deleted,
        /// <summary>The recording's files are not found (client only).</summary>
        Missing = 4,
        // Other names the client uses for the values above; each keeps the value it stands for, so
        // the number on the wire means the same on the client and the server.
        Recording = InProgress,
        Incomplete = InProgress,
        Complete = Completed
    }
    /// <summary>
    /// RecordingType enum.
    /// </summary>
    public enum RecordingType
    {
        Local,
        Imported,
        // 2 and 3 are the server's MediafiileUpload and Edited.
        AVI = 4,
        MKV = 5,
        // Other names the client uses for the values above; each keeps the value it stands for, so
        // the number on the wire means the same on the client and the server.
        Native = Local,
        Webcam = Local,
        WASP = Imported,
        Unrecognized = Imported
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
        File,
        // Other names the client uses for the values above; each keeps the value it stands for, so
        // the number on the wire means the same on the client and the server.
        Video = DVD_Video,
        Data = DVD_Data,
        None = File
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
        Critical,
        /// <summary>No disk space report has come yet (client only).</summary>
        Unknown = 3,
        // Other names the client uses for the values above; each keeps the value it stands for, so
        // the number on the wire means the same on the client and the server.
        OK = Normal,
        Warning = Low,
        LessThanSafeMinimum = Critical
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
        InProgress,
        // Other names the client uses for the values above; each keeps the value it stands for, so
        // the number on the wire means the same on the client and the server.
        Success = Succeeded,
        Completed = Succeeded,
        Fail = Failed
    }
    /// <summary>
    /// ExportFileType enum.
    /// </summary>
    public enum ExportFileType
    {
        /// <summary>
        /// The first fifteen members are valued 0 to 14 in this order. Append new members at the end
        /// so existing numbers stay the same.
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
        LargeMP4,
        // 15 is the server's QCD.
        OriginalAVI = 16,
        OriginalMPG = 17,
        OriginalMOV = 18,
        MOVLargeUpload = 19,
        AVI = 20,
        MP3 = 21,
        Mp4 = 22,
        Mpg = 23,
        SimpleMp4 = 24,
        TranscodedMP4 = 25,
        TranscodedMpg = 26,
        MP4Archive = 27,
        ArchiveMpg = 28,
        ArchiveAudio = 29,
        Mp4AudioOnly = 30,
        // Other names the client uses for the values above; each keeps the value it stands for, so
        // the number on the wire means the same on the client and the server.
        Mov = MOV,
        HTMLReport = HTML,
        HTMLRecordingReport = HTML,
        CSVBookmarkReport = CSV,
        WAVFile = WAV,
        WMAFile = WMA,
        AuthoredDVDRecording = DVD,
        OriginalRecording = OriginalFile,
        StandardMediaRecording = CompatibleFile,
        MOVCompatible = CompatibleFile,
        SmallerRecording = SmallerFile,
        MOVLargeRecording = LargeConversion,
        MOVLargeConvert = LargeConversion,
        MP4LargeRecording = LargeMP4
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
        LanlaFen,
        // Other names the client uses for the values above; each keeps the value it stands for, so
        // the number on the wire means the same on the client and the server.
        obtelio = Obtelio,
        CalneVoLanlaFen = LanlaFen,
        // The Microsoft Graph upload dialog offers these two; the server takes OneDrive and SharePoint.
        AzureStorageBlob = OneDrive,
        AmazonS3 = SharePoint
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
        StandardMp4,
        // Other names the client uses for the values above; each keeps the value it stands for, so
        // the number on the wire means the same on the client and the server.
        NativeFormatWithReviewersNotes = Original,
        Mp4 = StandardMp4,
        MP3 = AudioOnlyTS,
        Wav = AudioOnlyTS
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
        cancelled,
        // Other names the client uses for the values above; each keeps the value it stands for, so
        // the number on the wire means the same on the client and the server.
        Success = success,
        ok = success,
        UploadSuccess = success,
        Error = failure,
        CompleteFailure = failure,
        UploadFailed = failure,
        cancel = cancelled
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
        Demo,
        // Other names the client uses for the values above; each keeps the value it stands for, so
        // the number on the wire means the same on the client and the server.
        None = Disabled,
        Local = Demo
    }
}
