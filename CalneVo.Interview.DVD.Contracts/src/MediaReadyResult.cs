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

        UnexpectedCapacity,

        // The names the client (008) uses, on the values they stand for. Its disc-status switch
        // shows no message for BlankSingleLayerDVD, NotReady and Ready, the three states that are
        // not failures; its data-disc handler shows NotReady as "checking media".
        BlankMedia = Ready,
        BlankSingleLayerDVD = InitialCheck,
        NotReady = Checking,
        MediaNotDetected = NotDetected,
        NoMediaDetected = NotDetected,
        MediaNotDVD = NotSingleLayerDVD,
        MediaNotInCurrentProfile = NotInCurrentProfile,
        MediaNotBlank = NotBlank,
        NonblankMedia = NotBlank,
        MediaUnexpectedCapacity = UnexpectedCapacity
    }
}
