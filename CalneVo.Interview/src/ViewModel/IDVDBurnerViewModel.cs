namespace CalneVo.Interview.ViewModel
{
    using System.Windows;
    using System.Windows.Input;

    /// <summary>
    /// The burn moves from Waiting to Checking, then Running and back to Idle. Cancelling can be
    /// entered from any active state.
    /// </summary>
    public enum BurnOpState 
    { 
        Idle,       // Burner isn't actively doing anything.
        Waiting,    // Waiting for a disc to be inserted into the drive.
        Checking,   // Checking the files going onto the disc are within size limits.
        Running,    // Files are being burned to the disc.
        Cancelling, // In the process of cancellation.
        Initializaing = Idle // The mock burner's name for Idle.
    }
    public interface IDVDBurnerViewModel : System.IDisposable, System.ComponentModel.INotifyPropertyChanged
    {
        ICommand BurnRecordingToDVDCommand { get; }
        ICommand ResumeBurnDVDCommand { get; }
        ICommand CancelBurnDVDCommand { get; }
        /// <summary>
        /// Skips the current disc when a recording spans several discs.
        /// </summary>
        ICommand SkipDiscDVDCommand { get; }
        string BurnStatus { get; }
        /// <summary>
        /// The progress of the current burn.
        /// </summary>
        int BurnProgress { get; }
        string DiscCounterString { get; }
        bool IsBurning { get; }
        BurnOpState BurnOpStatus { get; }

        /// <summary>
        /// Points the burner at a different recording.
        /// </summary>
        void UpdateRecordingBeingBurned(RecordingViewModel rvm);
    }
}
