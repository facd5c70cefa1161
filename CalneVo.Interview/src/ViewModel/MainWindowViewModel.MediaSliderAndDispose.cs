using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using CalneVo.Interview.MVVM;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace CalneVo.Interview.ViewModel
{
    public partial class MainWindowViewModel: ObservableObject, IDisposable
    {
        /// <summary>
        /// The first entry is 0 and the values rise in megabytes.
        /// </summary>
        public static readonly int[] ChunkMBSizes = new[] {0, 200, 500, 1000, 2000, 3000, 4000};

        private static readonly string RECORDING_DATETIME_FORMAT = "s";
        private static readonly int PLAYBACK_STEP_IN_SECONDS = 1;
        private static readonly long SLIDER_DURATION_CHUNK_IN_SECONDS = 60L;

        private static readonly string ADD_NEW_BOOKMARK_TITLE = "Add Bookmark";
        private static readonly string EDIT_BOOKMARK_TITLE = "Bookmark Details";

        public class BookmarkPos
        {
            public BookmarkPos(float pos) { Position = pos; }
            public float Position { get; set; }
        };

        private static readonly bool USE_CLOCK_TIME = false;

        private void UpdateMediaSlider(bool positionOnly = false)
        {
            if ((sbeSourceElement == null) || (isVideoLoaded == false))
            {
                // No media is loaded, ensure the UI knows that
                this.MediaSliderAvailablePosition = 0;
                // This setter is used so that resetting the position doesn't trigger the graph
                // update that a normal position change would.
                this.MediaSliderPositionNoGraphUpdate = 0;
                this.MediaSliderMaximumValueRU = 0;

                base.RaisePropertyChanged(() => this.MediaStartTimeString);
                base.RaisePropertyChanged(() => this.MediaEndTimeString);
            }
            else if (this.PlaybackSource != PlaybackSourceEnum.LiveStream)
            {
                var position = sbeSourceElement.MediaPosition;
                var duration = sbeSourceElement.MediaDuration;

                // If the duration is zero, then we haven't received the first chunk yet, 
                // so there's nothing to update here
                // NOTE - mktSBESource returns a DurationMS of 0 if it doesn't know it, so in 
                // limited cases where an .sbe file's header doesn't contain the proper 
                // duration information and the total file duration is just fractionally more 
                // than the first 5-minute chunk's duration then CalneVo will never display 
                // the total. Workaround is to find this odd .sbe file and re-export it as a 
                // 3 hour file - really odd that this is a thing 
                if (duration == 0)
                {
                    // Leaving the slider untouched avoids dividing by a zero maximum later in this
                    // method.
                    return;
                }

                if (positionOnly == false)
                {
                    // For more then one active recording this if might need adjusting. But as long as one participant is supported, it is correct for now
                    if (this.TheRecorder.RecorderStatus == RecorderStatus.Recording && this.recordingBeingViewed.RecordingID == this.TheRecorder.RecordingId)
                    {
                        // Make the MediaSliderMaximumValueRU value grow as new chunks start 
                        // coming in (setting it to MediaDuration, as we normally do, makes the 
                        // slider constantly max out)
                        if (this.MediaSliderMaximumValueRU == 0)
                        {
                            // The slider maximum starts at the recorded duration rounded up to
                            // whole 60-second blocks in reference units, so a 150-second recording
                            // gets a 180-second slider and the thumb doesn't sit pinned at the
                            // end.
                            var SLIDER_DURATION_CHUNK_IN_RU = SLIDER_DURATION_CHUNK_IN_SECONDS * ONE_SECOND_IN_REFERENCE_UNITS;
                            var chunksSoFar = Math.Ceiling((double)duration / SLIDER_DURATION_CHUNK_IN_RU);
                            this.MediaSliderMaximumValueRU = SLIDER_DURATION_CHUNK_IN_RU * (long)chunksSoFar;
                        }
                        else if (this.MediaSliderMaximumValueRU < duration)
                        {
                            // Doubling only once per call means a maximum that is still short
                            // catches up over later timer ticks; 180 seconds becomes 360 and then
                            // 720, and the available fraction never exceeds 1 once the maximum has
                            // caught up.
                            this.MediaSliderMaximumValueRU = this.MediaSliderMaximumValueRU * 2L;
                        }
                    }
                    else
                    {
                        // This is not the recording being recorded, set the standard max value
                        this.MediaSliderMaximumValueRU = duration;
                    }

                    // This gives the fraction of the slider that holds recorded media. It is 1 for
                    // a finished recording and below 1 while recording leaves headroom.
                    this.MediaSliderAvailablePosition = (double)duration / (double)this.MediaSliderMaximumValueRU;

                    base.RaisePropertyChanged(() => this.MediaStartTimeString);
                    base.RaisePropertyChanged(() => this.MediaEndTimeString);
                    base.RaisePropertyChanged(() => this.BookmarkPositions);
                }

                // Position is scaled against the same maximum as the available fraction, so both
                // stay on the same 0-to-1 scale. The earlier zero-duration return keeps the
                // maximum from being zero here.
                this.MediaSliderPositionNoGraphUpdate = (double)position / (double)this.MediaSliderMaximumValueRU;
            }

            base.RaisePropertyChanged(() => this.MediaPositionString);
        }

        // Can be called when videos aren't playing
        public void SendVULevelsToApp(int[] levels, uint channels)
        {
            // Levels are dropped while nothing plays, so the meters keep their last values instead
            // of showing unrelated input.
            if (IsVideoPlaying == false)
            {
                return;
            }

            AudioVolumeMain = levels[0];
            if (channels > 1)
            {
                // The second level is read only when more than one channel is reported. The levels
                // array must hold at least that many entries.
                AudioVolumePip = levels[1];
            }
        }

        void BookmarkPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Bookmark marks are re-raised only for changes that move or add marks: a count change
            // on the collection or a MediaTime change on a single bookmark.
            if (sender.GetType() == typeof(ObservableCollection<Bookmark>))
            {
                if (e.PropertyName.Equals("Count"))
                {
                    base.RaisePropertyChanged(() => this.BookmarkPositions);
                }
            }
            else if (sender.GetType() == typeof(Bookmark))
            {
                if (e.PropertyName.Equals("MediaTime"))
                {
                    base.RaisePropertyChanged(() => this.BookmarkPositions);
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // The watcher and both timers are disposed only on the explicit Dispose path,
                    // because the finalizer path must not touch other managed objects.
                    configFileWatcher.Dispose();
                    mediaPositionTimer.Dispose();
                    recordIndicatorBlinkTimer.Dispose();
                }
            }

            // Setting the flag outside the check makes repeated Dispose calls do nothing.
            disposed = true;
        }

        private void ExecuteDeleteRecordings() =>
            ShowPopup(PopupDialogState.DeletingRecording);

        /// <summary>
        /// All checked rows are put into one group so a single pass counts both the checked rows
        /// and the deletable ones. With nothing checked, data is null and the null-conditional
        /// checks make the command unavailable.
        /// </summary>
        private bool CanExecuteDeleteRecordings() =>
            this.RecordingsInternal
            .Where(r => r.IsChecked == true)
            .GroupBy(i => 1)
            .Select(r => new {
                CanCount = r.Count(),
                CheckedCount = r.Sum(t => t.IsDeletable ? 1 : 0)
            })
            .FirstOrDefault() is var data
            && data?.CheckedCount > 0
            && data?.CanCount == data?.CheckedCount
            && !this.IsPopupShowing()
            && this.isLoggedIn == true;

        private void ExecuteTakeOwnershipRecordings() =>
            ShowPopup(PopupDialogState.TakeOwnershipRecording);

        /// <summary>
        /// This uses the same all-or-nothing rule as deletion, based on IsClaimable.
        /// </summary>
        private bool CanExecuteTakeOwnershipRecordings() =>
            this.RecordingsInternal
            .Where(r => r.IsChecked == true)
            .GroupBy(i => 1)
            .Select(r => new {
                CanCount = r.Count(),
                CheckedCount = r.Sum(t => t.IsClaimable ? 1 : 0)
            })
            .FirstOrDefault() is var data
            && data?.CheckedCount > 0
            && data?.CanCount == data?.CheckedCount
            && !this.IsPopupShowing()
            && this.isLoggedIn == true;

        private bool CanExecuteClaimRecordings() =>
            this.RecordingsInternal
            .Where(r => r.IsChecked == true)
            .GroupBy(i => 1)
            .Select(r => new {
                CanCount = r.Count(),
                CheckedCount = r.Sum(t => t.IsClaimable ? 1 : 0)
            })
            .FirstOrDefault() is var data
            && data?.CheckedCount > 0
            && data?.CanCount == data?.CheckedCount
            && !this.IsPopupShowing()
            && this.isLoggedIn == true;
    }
}
