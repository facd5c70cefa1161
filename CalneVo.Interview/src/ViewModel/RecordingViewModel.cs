/*
 * View model for one recording in the main window's list. It wraps a Recording entity and exposes
 * its fields with change notification. It derives per-action availability (view, edit, play,
 * export, delete, claim, share) from the entity's permission flags and the local operation state.
 * Other code sets operation flags such as IsExporting or IsUploading; each setter notifies and
 * asks MainWindowViewModel to re-sort this row, and SortableStatus packs those flags into one sort
 * key. Bookmark view models are kept paired with the entity's bookmark list, and the DVD commands
 * come from the main window's DVDBurnerVM.
 */
using Microsoft.Win32;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using CalneVo.Interview.MVVM;
using CalneVo.Interview.MVVM.Async;
using CalneVo.Interview.Utility;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace CalneVo.Interview.ViewModel
{
    public class RecordingViewModel : ObservableObject
    {
        /// <summary>
        /// mainVM must be non-null, since IsChecked, the operation-flag setters and the DVD
        /// commands all call through it. Bookmarks starts empty here; entries are added only
        /// through AddBookmark.
        /// </summary>
        public RecordingViewModel(Recording recording, MainWindowViewModel mainVM, string ownerName, string createdByName)
        {
            RecordingData = recording;
            bookmarks = new ObservableCollection<BookmarkViewModel>();
            MainVM = mainVM;
            IsDeleted = false;
            OwnerName = ownerName;
            CreatedByName = createdByName;
            // GetCanExportOriginalMPGAsync contains no await, so its task is already complete when
            // it is wrapped here for binding.
            CanExportOriginalMPG = new NotifyTaskCompletion<bool>(GetCanExportOriginalMPGAsync());
        }

        /// <summary>
        /// Returns true only for webcam recordings. CanExportOriginalMPGToMPG reuses this check.
        /// </summary>
        private async Task<bool> GetCanExportOriginalMPGAsync()
        {
            if (this.RecordingData.RecordingType != RecordingType.Webcam)
            {
                return false;
            }

            return true;
        }

        #region Recording Data

        public Recording RecordingData { get; private set; }

        public MainWindowViewModel MainVM { get; private set; }
        /// <summary>
        /// The setter does nothing when the status is unchanged. Otherwise it also notifies
        /// IsRecording and IsExportable, which both read the status.
        /// </summary>
        public RecordingStatus RecordingStatus
        {
            get
            {
                return RecordingData.RecordingStatus;
            }
            set
            {
                if (value != RecordingData.RecordingStatus)
                {
                    RecordingData.RecordingStatus = value;
                    RaisePropertyChanged(() => RecordingStatus);
                    RaisePropertyChanged(() => IsRecording);
                    RaisePropertyChanged(() => IsExportable);
                }
            }
        }

        /// <summary>
        /// Several getters read this path: AuthenticationCode matches it, IsPlayable checks that it
        /// exists, and CanExportLargeMP4 and CanExportAuthoredDvd test its extension.
        /// </summary>
        public string VideoFile
        {
            get
            {
                return RecordingData.VideoFile;
            }
            set
            {
                RecordingData.VideoFile = value;
                RaisePropertyChanged(() => VideoFile);
            }
        }

        public int RecordingID
        {
            get
            {
                return RecordingData.RecordingID;
            }
            set
            {
                RecordingData.RecordingID = value;
                RaisePropertyChanged(() => RecordingID);
            }
        }

        public long? Duration
        {
            get
            {
                return RecordingData.Duration;
            }
            set
            {
                RecordingData.Duration = value;
                RaisePropertyChanged(() => Duration);
            }
        }

        public string CaseNumber
        {
            get
            {
                return RecordingData.CaseNumber;
            }
            set
            {
                RecordingData.CaseNumber = value;
                RaisePropertyChanged(() => CaseNumber);
            }
        }


        public string Subject
        {
            get
            {
                return RecordingData.Subject;
            }
            set
            {
                RecordingData.Subject = value;
                RaisePropertyChanged(() => Subject);
            }
        }

        public string Interviewer
        {
            get
            {
                return RecordingData.Interviewer;
            }
            set
            {
                RecordingData.Interviewer = value;
                RaisePropertyChanged(() => Interviewer);
            }
        }

        public string AuthenticationCode
        {
            get
            {
                // When the video file name matches the pattern (for example "x_CalneVo_y.mp4"),
                // the stored code is replaced by a hint to read it from the video timestamp.
                var code = RecordingData.AuthenticationCode;
                // IsMatch is unanchored and .+ may span directories, so a full path matches too.
                // For example, C:\rec\a_CalneVo_b.mp4 matches.
                Regex rgx = new Regex(@".+_CalneVo_.+mp4");
                if(rgx.IsMatch(RecordingData.VideoFile))
                {
                    code = "Use authentication code from video timestamp";
                }
                return code;

            }
            // The setter stores the code unchanged, even when the getter would return the hint
            // instead.
            set
            {
                RecordingData.AuthenticationCode = value;
                RaisePropertyChanged(() => AuthenticationCode);
            }
        }
        private BookmarkViewModel selectedBookmark;
        public BookmarkViewModel SelectedBookmark
        {
            get { return selectedBookmark; }
            set
            {
                selectedBookmark = value;
                RaisePropertyChanged(() => SelectedBookmark);
            }
        }

        public string Room
        {
            get
            {
                return RecordingData.Room;
            }
            set
            {
                RecordingData.Room = value;
                RaisePropertyChanged(() => Room);
            }
        }

        public DateTime DateRecorded
        {
            get
            {
                return RecordingData.DateRecorded;
            }
            set
            {
                RecordingData.DateRecorded = value;
                RaisePropertyChanged(() => DateRecorded);
            }
        }

        /// <summary>
        /// DST is judged on DateRecordedLocal, and the result picks the daylight or standard
        /// abbreviation shown after the 12-hour time.
        /// </summary>
        public string DateRecordedLocalStr
        {
            get
            {
                var dst = TimeZoneInfo.Local.IsDaylightSavingTime(DateRecordedLocal);

                var abbrs = TimeZoneNames.TZNames.GetAbbreviationsForTimeZone(TimeZoneInfo.Local.Id, "en-us");

                return $"{DateRecordedLocal.ToString("yyyy-MM-dd hh:mm:ss tt")} {(dst ? abbrs.Daylight : abbrs.Standard)}";
            }
        }

        /// <summary>
        /// Webcam recordings use DateRecorded as stored. Other types are converted with
        /// ToLocalTime, which treats a value of Unspecified kind as UTC.
        /// </summary>
        public DateTime DateRecordedLocal
        {
            get
            {
                if (RecordingData.RecordingType == RecordingType.Webcam)
                {
                    return RecordingData.DateRecorded;
                }
                else
                {
                    return RecordingData.DateRecorded.ToLocalTime();
                }
            }
        }

        public RecordingType RecordingType
        {
            get
            {
                return RecordingData.RecordingType;
            }
            set
            {
                RecordingData.RecordingType = value;
                RaisePropertyChanged(() => RecordingType);
            }
        }

        public string OriginalRecording
        {
            get
            {
                return RecordingData.OriginalRecording;
            }
            set
            {
                RecordingData.OriginalRecording = value;
                RaisePropertyChanged(() => OriginalRecording);
            }
        }

        private ObservableCollection<BookmarkViewModel> bookmarks;

        public ObservableCollection<BookmarkViewModel> Bookmarks
        {
            get { return bookmarks; }
        }

        public string Notes
        {
            get
            {
                return RecordingData.Notes;
            }
            set
            {
                RecordingData.Notes = value;
                RaisePropertyChanged(() => Notes);
            }
        }

        private bool isChecked;

        public bool IsChecked
        {
            get { return isChecked; }

            set
            {
                SetIsChecked(value);
            }
        }

        /// <summary>
        /// The IsChecked setter takes the non-batch path. It clears the main window's selected
        /// recording and has it recompute its all-checked state. Passing batchOp=true skips both
        /// steps and leaves them to the caller. The re-sort runs in either case.
        /// </summary>
        public void SetIsChecked(bool value, bool batchOp = false)
        {
            if (!batchOp)
            {
                MainVM.SelectedRecording = null;
            }

            this.isChecked = value;

            if (!batchOp) MainVM.UpdateAllChecked();
            RaisePropertyChanged(() => IsChecked);
            MainVM.RefreshRecordingSort(this);
        }
        #endregion

        #region "Operations"

        public void DeleteFiles()
        {
        }
        #endregion "Operations"

        /// <summary>
        /// A recording counts as recording only when its status is Recording and it is a webcam
        /// recording. For other types the status alone is not enough.
        /// </summary>
        public bool IsRecording { get { return RecordingData.RecordingStatus == RecordingStatus.Recording && RecordingType == RecordingType.Webcam; } }
        public bool IsDeletePending { get { return RecordingData.RecordingStatus == RecordingStatus.DeletePending; } }
        public bool IsDeletedOnServer { get { return RecordingData.RecordingStatus == RecordingStatus.DeletePending; } }

        /// <summary>
        /// These backing fields are public, so writing them directly skips the notification and
        /// re-sort that the matching properties perform.
        /// </summary>
        public bool isExporting = false;
        public bool IsExporting { get { return isExporting; } set { isExporting = value; RaisePropertyChanged(() => IsExporting); MainVM.RefreshRecordingSort(this); } }
        public bool isBurning = false;
        public bool IsBurning { get { return isBurning; } set { isBurning = value; RaisePropertyChanged(() => IsBurning); MainVM.RefreshRecordingSort(this); } }
        bool isUploading = false;
        /// <summary>
        /// The two upload flags also notify OperationText. The other operation flags do not.
        /// </summary>
        public bool IsUploading { get { return isUploading; } set { isUploading = value; RaisePropertyChanged(() => IsUploading); RaisePropertyChanged(() => OperationText); MainVM.RefreshRecordingSort(this); } }
        bool isPreparingUpload = false;
        public bool IsPreparingUpload { get { return isPreparingUpload; } set { isPreparingUpload = value; RaisePropertyChanged(() => IsPreparingUpload); RaisePropertyChanged(() => OperationText); MainVM.RefreshRecordingSort(this); } }
        public bool isPlaying = false;
        public bool IsPlaying { get { return isPlaying; } set { isPlaying = value; RaisePropertyChanged(() => IsPlaying); MainVM.RefreshRecordingSort(this); } }
        public bool IsShared { get { return RecordingData.IsShared; } set { RecordingData.IsShared = value; RaisePropertyChanged(() => IsShared); } }
        public bool isImporting = false;
        public bool IsImporting { get { return isImporting; } set { isImporting = value; RaisePropertyChanged(() => IsImporting); MainVM.RefreshRecordingSort(this); } }
        public bool isImportPending = false;
        public bool IsImportPending { get { return isImportPending; } set { isImportPending = value; RaisePropertyChanged(() => IsImportPending); MainVM.RefreshRecordingSort(this); } }

        public bool isEditing = false;
        public bool IsEditing { get { return isEditing; } set { isEditing = value; RaisePropertyChanged(() => IsEditing); } }

        public bool CanEdit { get { return RecordingData.CanEdit; } }
        /// <summary>
        /// Viewable, editable and playable share one rule: the entity permission holds, and no
        /// import, upload, burn, export or deletion is pending or running. IsPlayable also needs
        /// the video file on disk, so every read of it touches the file system.
        /// </summary>
        public bool IsViewable { get { return RecordingData.CanPlay && !isImportPending && !isImporting && !IsUploading && !IsPreparingUpload && !isBurning && !isExporting && !IsDeletedOnServer && !IsDeletePending; } }
        public bool IsEditable { get { return RecordingData.CanEdit && !isImportPending && !isImporting && !IsUploading && !IsPreparingUpload && !isBurning && !isExporting && !IsDeletedOnServer && !IsDeletePending; } }
        public bool IsPlayable { get { return RecordingData.CanPlay && !isImportPending && !isImporting && !IsUploading && !IsPreparingUpload && !isBurning && !isExporting && !IsDeletedOnServer && !IsDeletePending && File.Exists(RecordingData.VideoFile); } }
        /// <summary>
        /// Exportable requires playable, so a missing video file also blocks export. IsBurnable is
        /// the same value.
        /// </summary>
        public bool IsExportable { get { return RecordingData.CanExport && IsPlayable && !IsRecording; } }
        public bool IsBurnable { get { return IsExportable; } }
        /// <summary>
        /// Delete, claim and share are also blocked while editing, and delete is blocked while
        /// recording.
        /// </summary>
        public bool IsDeletable { get { return RecordingData.CanDelete && !IsRecording && !isEditing && !isImportPending && !isImporting && !IsUploading && !IsPreparingUpload && !isBurning && !isExporting && !IsDeletedOnServer && !IsDeletePending; } }
        public bool IsClaimable { get { return RecordingData.CanTakeOwnership && !isEditing && !isImportPending && !isImporting && !IsUploading && !IsPreparingUpload && !isBurning && !isExporting && !IsDeletedOnServer && !IsDeletePending; } }
        public bool IsShareable { get { return RecordingData.CanShare && !isEditing && !isImportPending && !isImporting && !IsUploading && !IsPreparingUpload && !isBurning && !isExporting && !IsDeletedOnServer && !IsDeletePending; } }
        public bool IsOwned { get { return !RecordingData.IsAnonymous; } }
        public bool IsRemotePlayable { get { return RecordingData.IsRemotePlayable; } }
        public bool IsRemuxable { get { return RecordingData.IsRemuxable; } }
        public bool CanExportLargeConversion { get { return RecordingData.RecordingType == RecordingType.Webcam; } }
        /// <summary>
        /// Non-webcam recordings qualify only when the file name ends in vob, in any letter case,
        /// e.g. INTERVIEW.VOB.
        /// </summary>
        public bool CanExportLargeMP4 { get { return RecordingData.RecordingType == RecordingType.Webcam || RecordingData.VideoFile.ToLower().EndsWith("vob"); } }

        /// <summary>
        /// Assigning a source calls InvalidateRequerySuggested, so WPF rechecks
        /// CancelOperationCommand's can-execute, which reads CanCancelOperation.
        /// </summary>
        private CancellationTokenSource operationCanceller;
        public CancellationTokenSource OperationCanceller
        {
            get { return operationCanceller; }
            set { operationCanceller = value; CommandManager.InvalidateRequerySuggested(); }
        }

        public bool CanCancelOperation { get { return OperationCanceller != null; } }

        private int operationProgress = 0;
        public int OperationProgress { get { return operationProgress; } set { operationProgress = value; RaisePropertyChanged(() => OperationProgress); } }

        string operationText = string.Empty;
        /// <summary>
        /// Checks run in priority order: a requested cancellation first, then burning, exporting,
        /// importing, import pending, uploading and preparing upload. For example, a row that is
        /// both exporting and uploading shows Exporting. The setter ignores its value and only
        /// raises notification.
        /// </summary>
        public string OperationText
        {
            get
            {
                if (OperationCanceller?.IsCancellationRequested ?? false)
                {
                    return "Cancelling";
                }

                if (IsBurning)
                {
                    return "Burning";
                }
                else if (IsExporting)
                {
                    return "Exporting";
                }
                else if (IsImporting)
                {
                    return "Importing";
                }
                else if (IsImportPending)
                {
                    return "Import pending";
                }
                else if (IsUploading)
                {
                    return "Uploading";
                }
                else if (IsPreparingUpload)
                {
                    return "Preparing upload";
                }
                else
                {
                    return "";
                }
            }
            set { RaisePropertyChanged(() => OperationText); }
        }

        public bool IsDeleted { get; set; }

        private string ownerName = "";
        public string OwnerName
        {
            get { return ownerName; }
            private set { ownerName = value; RaisePropertyChanged(() => OwnerName); }
        }

        public int OwnerID
        {
            get
            {
                return RecordingData.OwnerID;
            }
            set
            {
                RecordingData.OwnerID = value;
            }
        }

        private string createdByName = "";
        public string CreatedByName
        {
            get { return createdByName; }
            private set { createdByName = value; RaisePropertyChanged(() => CreatedByName); }
        }

        public bool CanTakeOwnership { get { return RecordingData.CanTakeOwnership; } }
        public bool CanAssignOwnership { get { return RecordingData.CanAssignOwnership; } }

        public bool CanShare { get { return RecordingData.CanShare; } }

        public bool CanBookmark { get { return RecordingData.CanBookmark; } }

        public bool IsAnonymous { get { return RecordingData.IsAnonymous; } }

        public bool HasBeenExported { get { return RecordingData.LastExportedDate.HasValue; } }
        /// <summary>
        /// When no date is set, the nullable's ToString gives an empty string, so the text is just
        /// "Last Exported: ". The same applies to the burned and uploaded texts.
        /// </summary>
        public string LastExportedDate { get { return "Last Exported: " + RecordingData.LastExportedDate.ToString(); } }

        public bool HasBeenBurned { get { return RecordingData.LastBurnedDate.HasValue; } }
        public string LastBurnedDate { get { return "Last Burned: " + RecordingData.LastBurnedDate.ToString(); } }

        public bool HasBeenUploaded { get { return RecordingData.LastUploadedDate.HasValue; } }
        public string LastUploadedDate { get { return "Last Uploaded: " + RecordingData.LastUploadedDate.ToString(); } }

        public Export Export { get; set; }

        /// <summary>
        /// Blank or whitespace-only subjects map to null, so the sort groups them with missing
        /// subjects. SortableInterviewer does the same.
        /// </summary>
        public string SortableSubject
        {
            get
            {
                return string.IsNullOrWhiteSpace(RecordingData.Subject) ? null : RecordingData.Subject;
            }
        }

        public string SortableInterviewer
        {
            get
            {
                return string.IsNullOrWhiteSpace(RecordingData.Interviewer) ? null : RecordingData.Interviewer;
            }
        }

        /// <summary>
        /// A running recording gets 0x1000, which is above any combination of the other flags
        /// (their maximum sum is 0xFFC). Otherwise each flag adds one bit, with higher bits for
        /// weightier states. For example, exporting (0x400) plus previously uploaded (0x04) gives
        /// 0x404, which outranks any value with neither the playing nor the exporting bit.
        /// </summary>
        public int SortableStatus
        {
            get
            {
                return !IsRecording ? 0 + (IsPlaying ? 0x800 : 0) + (IsExporting ? 0x400 : 0) + (IsBurning ? 0x200 : 0) + (IsUploading ? 0x100 : 0) + (IsImporting ? 0x80 : 0) + (IsImportPending ? 0x40 : 0) + (IsShared ? 0x20 : 0) + (HasBeenExported ? 0x10 : 0) + (HasBeenBurned ? 0x08 : 0) + (HasBeenUploaded ? 0x04 : 0) : 0x1000;
            }
        }

        #region Commands

        public ICommand CheckItemCommand => new RelayCommand(() =>
        {
        });

        /// <summary>
        /// Each read of this property builds a new command. Cancel only signals the token; the
        /// running operation must observe it.
        /// </summary>
        public ICommand CancelOperationCommand => new RelayCommand(() =>
        {
            OperationCanceller?.Cancel();
        }, () => CanCancelOperation);

        /// <summary>
        /// Read from MainVM.DVDBurnerVM on each access, so every row uses the shared burner's
        /// commands.
        /// </summary>
        public ICommand BurnRecordingToDVDCommand => MainVM.DVDBurnerVM.BurnRecordingToDVDCommand;

        public ICommand CancelBurnDVDCommand => MainVM.DVDBurnerVM.CancelBurnDVDCommand;

        /// <summary>
        /// True for any extension other than .mp4, in any letter case. For example, clip.VOB gives
        /// true.
        /// </summary>
        public bool CanExportAuthoredDvd => Path.GetExtension(this.RecordingData.VideoFile).ToLower() != ".mp4";

        public NotifyTaskCompletion<bool> CanExportOriginalMPG { get; private set; }

        /// <summary>The main window's view model, which this recording is listed in.</summary>
        public MainWindowViewModel RecordingVMParent
        {
            get { return MainVM; }
        }

        /// <summary>
        /// Whether the original MPEG recording can be exported as it is, and its path: only when
        /// the recording allows it and the original file is there.
        /// </summary>
        public async Task<(bool CanExportOriginalMPG, string OriginalRecording)> CanExportOriginalMPGToMPG(ErrorLog.ErrorLogger errorLog, CalneVo.Interview.Services.IInterviewerWebServiceClient client)
        {
            // Requires a webcam recording, a non-empty OriginalRecording and that file on disk.
            // The checks short-circuit, so File.Exists runs only when the earlier two pass.
            bool canExport = await GetCanExportOriginalMPGAsync() && !string.IsNullOrEmpty(OriginalRecording) && File.Exists(OriginalRecording);
            return (canExport, OriginalRecording);
        }

        #endregion
        #region "Bookmark Operations"

        /// <summary>
        /// The entity list and the observable collection are changed together, so data and UI stay
        /// paired. DeleteBookmark removes from both in the same way.
        /// </summary>
        public BookmarkViewModel AddBookmark(Bookmark b, string createdByName)
        {
            this.RecordingData.Bookmarks.Add(b);
            var newVM = new BookmarkViewModel(b, MainVM, createdByName);
            Bookmarks.Add(newVM);
            return newVM;
        }

        internal void DeleteBookmark(BookmarkViewModel bookmarkViewModel)
        {
            this.RecordingData.Bookmarks.Remove(bookmarkViewModel.BookmarkData);
            Bookmarks.Remove(bookmarkViewModel);
        }

        #endregion

        public void RefreshAllBoundData()
        {
            RaiseAllPropertiesChanged();
        }

        /// <summary>
        /// Owner is cleared so it cannot still reference the previous owner while OwnerID names the
        /// new one. Only OwnerName raises notification.
        /// </summary>
        public void SetOwner(int id, string name)
        {
            RecordingData.Owner = null;
            RecordingData.OwnerID = id;
            OwnerName = name;
        }
    }
}
