namespace CalneVo.Interview.DVD
{
    /// <summary>
    /// Only Ready means the disc can be written; every other value is a waiting or failure state.
    /// </summary>
    public enum MediaReadyResult
    {
        InitialCheck,

        Checking,

        Ready,

        NotDetected,

        NotSingleLayerDVD,
        
        NotInCurrentProfile,

        RecorderNotSupported,

        MediaNotSupported,

        NotBlank,

        UnexpectedCapacity
    }
}
