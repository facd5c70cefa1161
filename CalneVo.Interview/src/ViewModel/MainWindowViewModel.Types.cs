using System;
using System.Threading.Tasks;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using CalneVo.Interview.MVVM;

namespace CalneVo.Interview.ViewModel
{
    public partial class MainWindowViewModel : ObservableObject, IDisposable
    {
        #region Other Events, Delegates, and Enums
        #region Room mask
        /// <summary>
        /// Each room takes one bit, so a set of rooms combines with bitwise OR; eight rooms fill
        /// one byte, for example Room1 | Room3 = 0x05.
        /// </summary>
        [Flags]
        private enum RoomMaskNames
        {
            None = 0,
            Room1 = 0x01,
            Room2 = 0x02,
            Room3 = 0x04,
            Room4 = 0x08,
            Room5 = 0x10,
            Room6 = 0x20,
            Room7 = 0x40,
            Room8 = 0x80
        }
        #endregion //Room mask

        #region USB button
        #region USB button state
        private enum USBButtonStateEnum
        {
            Off,
            On,
            Flash
        }
        #endregion //USB button state
        #endregion //USB button

        #region ExportStateEnum

        private enum ExportStateEnum
        {
            Start,
            Exporting,
            Hashing,
            Complete,
            Cancelled,
            Error
        }

        #endregion //ExportStateEnum

        #region PlaybackSourceEnum
        /// <summary>
        /// Enum to determine what source is used for playback.
        /// </summary>
        public enum PlaybackSourceEnum
        {
            /// <summary>
            /// None, initial state or no recordings to playback.
            /// </summary>
            None,
            /// <summary>
            /// Playback using a live stream (recorder is connected and recording).
            /// </summary>
            LiveStream,
            /// <summary>
            /// Playback using file recorded during this session.
            /// </summary>
            LiveRecord,
            /// <summary>
            /// Playback using an existing archive file.
            /// </summary>
            File,
            /// <summary>
            /// Playback of the live monitor stub (recorder connected, not recording).
            /// </summary>
            LiveStub
        }

        #endregion

        #region PopupDialogState
        /// <summary>
        /// Holds current state of the modal dialog.
        /// </summary>
        public enum PopupDialogState
        {
            None,
            EditingRecording,
            EditingBookmark,
            DeletingRecording,
            ExportingRecording,
            DVDBurnDialog,
            Login,
            TakeOwnershipRecording,
            UserSelection,
            LostConnection,
            Connecting,
            ModalSequence,
        }
        #endregion //PopupDialogState

        #region Popup Dialog State Stack Entry
        /// <summary>
        /// One saved entry for the popup stack, pairing a dialog state with the view model shown
        /// for it.
        /// </summary>
        private struct PopupStackEntry
        {
            public PopupDialogState state;
            public object viewModel;
        }
        #endregion //Popup Dialog State Stack Entry

        #endregion //Other Events, Delegates, and Enums

        #region Recorder service restart
        /// <summary>
        /// Creates the handler that notifies the user about a recorder service restart and stops live playback.
        /// </summary>
        private Action<int> CreateServiceRestartHandler(bool isScheduled)
        {
            // The restart handler takes the recorder number, which it does not use, and returns a
            // void-returning async lambda, so callers cannot await it and an exception thrown
            // after the first await is not returned to them.
            return async recorderNum =>
            {
                var message = isScheduled ? "Scheduled maintenance: restarting services" : "Unexpected recorder service error - restarting";
                toastService.NotifyWithHeader(TheRecorder.Location, message);
                // Live playback is left alone while a recording is being viewed or the recorder is
                // still recording; only the toast is shown then.
                if (RecordingBeingViewed != null || TheRecorder.RecorderStatus == RecorderStatus.Recording)
                {
                    return;
                }
                StopSBESource();
                // Clearing the source must come after stopping the SBE source, so that the player
                // unloads before the wait below.
                VideoSource = "";
                // This spins on a pool thread until IsVideoLoaded turns false, so the loop ends
                // only when the player reports it has unloaded.
                await Task.Run(() =>
                {
                    do
                    {
                    } while (IsVideoLoaded);
                }).ConfigureAwait(false);
            };
        }
        #endregion //Recorder service restart
    }
}
