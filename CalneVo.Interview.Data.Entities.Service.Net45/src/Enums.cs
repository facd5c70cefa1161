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
        Deleted,
        // Names the Web API uses for the values above.
        Complete = Completed,
        Started = InProgress,
        // A recording still in progress when the server starts again.
        InProgressUnexpectedShutdown = InProgress
    }

    public enum RecordingType
    {
        Local,
        Imported,
        MediafiileUpload,
        Edited,
        // Names the Web API and 018 use: the recorder's recordings, a posted (imported) video, a user's
        // rendering; Standard (an IIS Media Services archive) is made by nothing here.
        Video = Local,
        LiveStream = Local,
        Original = Local,
        VideoMessage = Imported,
        UserRendered = Edited,
        Standard = 100
    }

    public enum ExportMediaType
    {
        DVD_Video,
        DVD_Data,
        File,
        AudioVideo,
        // Names the Web API uses: upload bookkeeping is AudioVideo; ClearPlayer is written by nothing here.
        DVDVideo = DVD_Video,
        Video = DVD_Video,
        RawFile = File,
        Zip = File,
        FTPUser = AudioVideo,
        ClearPlayer = 100
    }

    public enum ExportStatus
    {
        Succeeded,
        Failed,
        Cancelled,
        InProgress,
        // Names the Web API uses; a queued upload is in progress.
        Success = Succeeded,
        Complete = Succeeded,
        Completed = Succeeded,
        Failure = Failed,
        Other = Failed,
        Queued = InProgress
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
        QCD,
        // Names the Web API uses for the values above (upload formats and export logging).
        Video = MOV,
        WMAAudio = WMA,
        MPEG4Video = LargeMP4,
        Mp4Proxy = OriginalFile,
        Mp4Standard = LargeMP4,
        SmoothStreaming = VodVideo,
        SmoothStreamingAudio = VodAudio,
        // Export kinds the Web API counts as video exports, made by nothing here.
        MaskedVideo = 100,
        DistributionWMV = 101,
        RedactedWitnessVideo = 102,
        RedactedWitnessZip = 103,
        ClearPlayer = 104,
        SMARTPlayer = 105,
        ArchivePlayer = 106,
        AggregateReel = 107
    }

    public enum MediaFileType
    {
        Recording,
        ImportedFile,
        VodFile,
        OriginalVideo,
        VideoCapsuleApproved,
        VideoClip,
        // Names the Web API uses: the recorded video file, and the stream the streaming server serves.
        VideoHigh = Recording,
        VideoFile = Recording,
        VXeyeVideoFile = Recording,
        VXeyeAudioVideoMP4 = Recording,
        VideoStream = VodFile,
        ServerVideo = VodFile,
        SmoothStreaming = VodFile,
        // The archive manifest of a Standard recording, made by nothing here.
        ArchiveMediaFile = 100
    }

    public enum IntegrationMode
    {
        Disabled,
        Enabled,
        Demo,
        // Names the Web API's integration controllers use for the values above.
        None = Disabled,
        Off = Disabled,
        Basic = Enabled,
        Connected = Enabled,
        Real = Enabled,
        Production = Enabled,
        Integrated = Enabled,
        OfflineDemo = Demo
    }
}
