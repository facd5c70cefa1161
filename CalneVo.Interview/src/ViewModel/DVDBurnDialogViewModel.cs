/*
 * Backs a dialog in which the user picks a disc writer, a write speed, a DVD type and export and
 * report options, then either creates the disc or cancels. The constructor sets the defaults and
 * starts finding burnable drives on a background task. When that finishes, the first drive is
 * selected. Setting SelectedWriter refills the speed list through FillWriteSpeedCombo, which also
 * asks WPF to re-check whether the create command can run. The create and cancel commands both
 * raise DialogComplete, so a listener must read IsCancelled and the option properties to learn the
 * outcome. The boolean export and report properties are two-way views over single bits of
 * ExportOptions and ReportOptions.
 */
using Microsoft.Win32;
using CalneVo.Interview.DVD;
using CalneVo.Interview.MVVM;
using CalneVo.Interview.MVVM.Async;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace CalneVo.Interview.ViewModel
{
    public class DVDBurnDialogViewModel : ObservableObject
    {
        public DVDBurnDialogViewModel()
        {
            // The defaults are a spanned data DVD, only the compatible-recording export bit (value
            // 64), both report bits (1|2 = 3) and ISO burning enabled.
            DVDType = DVDTypes.SpannedDataDVD;
            IsCancelled = false;
            ExportOptions = ExportOptionFlags.CompatibleRecording;
            ReportOptions = ReportOptionFlags.IncludeNotes | ReportOptionFlags.IncludeBookmarks;
            BurnToISOEnabled = true;

            // Drive enumeration runs on a background task and completes later, so SelectedWriter
            // stays null until it finishes, and the create command is disabled until then.
            FillDVDWriterCombo();

            // IsCancelled is set before the event is raised, so handlers already see true when
            // they read it.
            CancelCreateDVDDialogCommand = new RelayCommand(() =>
                {
                    IsCancelled = true;
                    OnDialogComplete();
                });

            // Create raises the same event as cancel but leaves IsCancelled false; the button is
            // enabled only while CanDoCreateDVDExecute returns true.
            DoCreateDVDCommand = new RelayCommand(
                () =>
                {
                    OnDialogComplete();
                },
                CanDoCreateDVDExecute);

            // Refresh re-enumerates the drives, replaces DVDWriters and reselects the first drive,
            // which in turn rebuilds the speed list and resets the chosen speed.
            RefreshCommand = new RelayCommand(() =>
                    {
                        FillDVDWriterCombo();
                    });

        }

        /// <summary>
        /// Raised by both the create and the cancel commands; listeners tell the two apart only
        /// through IsCancelled.
        /// </summary>
        public event EventHandler<EventArgs> DialogComplete;

        private void OnDialogComplete()
        {
            // Copying the delegate to a local means a handler removed between the null check and
            // the call cannot make the invocation hit null.
            EventHandler<EventArgs> handler = DialogComplete;
            if (handler != null)
            {
                handler(this, new EventArgs());
            }
        }

        /// <summary>
        /// Creation needs a chosen writer, and then either an ISO writer, which needs no speed, or
        /// a selected speed. FillWriteSpeedCombo sets the speed to null whenever CanSetWriteSpeed
        /// is false. So a physical drive with no disc or a non-blank disc disables creation, while
        /// an ISO writer stays enabled.
        /// </summary>
        private bool CanDoCreateDVDExecute()
        {
            if (SelectedWriter == null)
            {
                return false;
            }

            return SelectedWriter.BurnerInfo.IsIsoWriter || SelectedWriteSpeed != null;
        }

        // Variables to hold Property values
        private bool isRemotePlayable;

        public bool IsRemotePlayable
        {
            get { return isRemotePlayable; }
            set
            {
                isRemotePlayable = value;
                RaisePropertyChanged(() => IsRemotePlayable);
            }
        }

        private bool isRemuxable;

        public bool IsRemuxable
        {
            get { return isRemuxable; }
            set
            {
                isRemuxable = value;
                RaisePropertyChanged(() => IsRemuxable);
            }
        }

        /// <summary>
        /// Each of these capability setters raises a change notification on every assignment, even
        /// when the new value equals the old one.
        /// </summary>
        private bool canExportLargeConversion;

        public bool CanExportLargeConversion
        {
            get { return canExportLargeConversion; }
            set
            {
                canExportLargeConversion = value;
                RaisePropertyChanged(() => CanExportLargeConversion);
            }
        }

        private bool canExportLargeMP4;

        public bool CanExportLargeMP4
        {
            get { return canExportLargeMP4; }
            set
            {
                canExportLargeMP4 = value;
                RaisePropertyChanged(() => CanExportLargeMP4);
            }
        }

        private bool canExportSpannedDvd;
        public bool CanExportSpannedDvd
        {
            get { return canExportSpannedDvd; }
            set
            {
                canExportSpannedDvd = value;
                RaisePropertyChanged(() => CanExportSpannedDvd);
            }
        }

        private bool canExportAuthoredDvd;
        public bool CanExportAuthoredDvd
        {
            get { return canExportAuthoredDvd; }
            set
            {
                canExportAuthoredDvd = value;
                RaisePropertyChanged(() => CanExportAuthoredDvd);
            }
        }


        /// <summary>
        /// The extension and description strings start as empty strings rather than null, so bound
        /// text shows nothing until a value is assigned.
        /// </summary>
        private string nativeExportExtension = "";

        public string NativeExportExtension
        {
            get { return nativeExportExtension; }
            set
            {
                nativeExportExtension = value;
                RaisePropertyChanged(() => NativeExportExtension);
            }
        }

        private string compatibleExportExtension = "";

        public string CompatibleExportExtension
        {
            get { return compatibleExportExtension; }
            set
            {
                compatibleExportExtension = value;
                RaisePropertyChanged(() => CompatibleExportExtension);
            }
        }

        private string authoredDvdDesc = "";
        public string AuthoredDvdDesc
        {
            get { return authoredDvdDesc; }
            set
            {
                authoredDvdDesc = value;
                RaisePropertyChanged(() => AuthoredDvdDesc);
            }
        }

        /// <summary>
        /// Each value is a distinct power of two, so any mix of options fits in one ExportOptions
        /// value; for example, WAVFile plus CompatibleRecording is 4|64 = 68.
        /// </summary>
        [Flags]
        public enum ExportOptionFlags
        {
            NativeRecording = 1,
            SmallerRecording = 2,
            WAVFile = 4,
            WMAFile = 8,
            HTMLReport = 16,
            CSVReport = 32,
            CompatibleRecording = 64,
            VodVideo = 128,
            VodAudio = 256,
            LargeConversion = 512,
            LargeMP4 = 1024,
        }

        [Flags]
        public enum ReportOptionFlags
        {
            IncludeNotes = 1,
            IncludeBookmarks = 2,
        }

        /// <summary>
        /// Each ExportOptions wrapper reads one bit and, on set, turns only that bit on or off,
        /// leaving every other option unchanged. It then raises change only for its own name.
        /// </summary>
        public bool ExportOptionsCompatibleRecording
        {
            get
            {
                return
                    ((ExportOptions & ExportOptionFlags.CompatibleRecording) == ExportOptionFlags.CompatibleRecording);
            }
            set
            {
                if (value)
                {
                    // OR-ing adds the bit; with ExportOptions at 4, turning this on gives 4|64 =
                    // 68.
                    ExportOptions |= ExportOptionFlags.CompatibleRecording;
                }
                else
                {
                    // AND with the complement clears only this bit: 68 & ~64 = 4, so WAVFile stays
                    // set.
                    ExportOptions &= ~ExportOptionFlags.CompatibleRecording;
                }

                RaisePropertyChanged(() => ExportOptionsCompatibleRecording);
            }
        }

        public bool ExportOptionsNativeRecording
        {
            get
            {
                return
                    ((ExportOptions & ExportOptionFlags.NativeRecording) == ExportOptionFlags.NativeRecording);
            }
            set
            {
                if (value)
                {
                    ExportOptions |= ExportOptionFlags.NativeRecording;
                }
                else
                {
                    ExportOptions &= ~ExportOptionFlags.NativeRecording;
                }

                RaisePropertyChanged(() => ExportOptionsNativeRecording);
            }
        }

        /// <summary>
        /// LargeConversion (512) and LargeMP4 (1024) are independent bits, and nothing in these
        /// wrappers stops both from being set together.
        /// </summary>
        public bool ExportOptionsLargeConversion
        {
            get
            {
                return
                    ((ExportOptions & ExportOptionFlags.LargeConversion) == ExportOptionFlags.LargeConversion);
            }
            set
            {
                if (value)
                {
                    ExportOptions |= ExportOptionFlags.LargeConversion;
                }
                else
                {
                    ExportOptions &= ~ExportOptionFlags.LargeConversion;
                }
                RaisePropertyChanged(() => ExportOptionsLargeConversion);
            }
        }

        public bool ExportOptionsLargeMP4
        {
            get
            {
                return
                    ((ExportOptions & ExportOptionFlags.LargeMP4) == ExportOptionFlags.LargeMP4);
            }
            set
            {
                if (value)
                {
                    ExportOptions |= ExportOptionFlags.LargeMP4;
                }
                else
                {
                    ExportOptions &= ~ExportOptionFlags.LargeMP4;
                }

                RaisePropertyChanged(() => ExportOptionsLargeMP4);
            }
        }


        public bool ExportOptionsSmallerRecording
        {
            get
            {
                return
                    ((ExportOptions & ExportOptionFlags.SmallerRecording) == ExportOptionFlags.SmallerRecording);
            }
            set
            {
                if (value)
                {
                    ExportOptions |= ExportOptionFlags.SmallerRecording;
                }
                else
                {
                    ExportOptions &= ~ExportOptionFlags.SmallerRecording;
                }

                RaisePropertyChanged(() => ExportOptionsSmallerRecording);
            }
        }

        /// <summary>
        /// The VOD video and VOD audio wrappers act on separate bits (128 and 256), so either can
        /// be chosen without the other.
        /// </summary>
        public bool ExportOptionsVodVideo
        {
            get
            {
                return
                    ((ExportOptions & ExportOptionFlags.VodVideo) == ExportOptionFlags.VodVideo);
            }
            set
            {
                if (value)
                {
                    ExportOptions |= ExportOptionFlags.VodVideo;
                }
                else
                {
                    ExportOptions &= ~ExportOptionFlags.VodVideo;
                }

                RaisePropertyChanged(() => ExportOptionsVodVideo);
            }
        }

        public bool ExportOptionsWAVFile
        {
            get
            {
                return
                    ((ExportOptions & ExportOptionFlags.WAVFile) == ExportOptionFlags.WAVFile);
            }
            set
            {
                if (value)
                {
                    ExportOptions |= ExportOptionFlags.WAVFile;
                }
                else
                {
                    ExportOptions &= ~ExportOptionFlags.WAVFile;
                }

                RaisePropertyChanged(() => ExportOptionsWAVFile);
            }
        }

        public bool ExportOptionsWMAFile
        {
            get
            {
                return
                    ((ExportOptions & ExportOptionFlags.WMAFile) == ExportOptionFlags.WMAFile);
            }
            set
            {
                if (value)
                {
                    ExportOptions |= ExportOptionFlags.WMAFile;
                }
                else
                {
                    ExportOptions &= ~ExportOptionFlags.WMAFile;
                }

                RaisePropertyChanged(() => ExportOptionsWMAFile);
            }
        }

        public bool ExportOptionsVodAudio
        {
            get
            {
                return
                    ((ExportOptions & ExportOptionFlags.VodAudio) == ExportOptionFlags.VodAudio);
            }
            set
            {
                if (value)
                {
                    ExportOptions |= ExportOptionFlags.VodAudio;
                }
                else
                {
                    ExportOptions &= ~ExportOptionFlags.VodAudio;
                }

                RaisePropertyChanged(() => ExportOptionsVodAudio);
            }
        }

        /// <summary>
        /// The HTML and CSV report bits (16 and 32) live in ExportOptions, not ReportOptions; the
        /// IncludeNotes and IncludeBookmarks wrappers below act on the separate ReportOptions
        /// value.
        /// </summary>
        public bool ExportOptionsHTMLReport
        {
            get
            {
                return
                    ((ExportOptions & ExportOptionFlags.HTMLReport) == ExportOptionFlags.HTMLReport);
            }
            set
            {
                if (value)
                {
                    ExportOptions |= ExportOptionFlags.HTMLReport;
                }
                else
                {
                    ExportOptions &= ~ExportOptionFlags.HTMLReport;
                }

                RaisePropertyChanged(() => ExportOptionsHTMLReport);
            }
        }

        public bool ExportOptionsCSVReport
        {
            get
            {
                return
                    ((ExportOptions & ExportOptionFlags.CSVReport) == ExportOptionFlags.CSVReport);
            }
            set
            {
                if (value)
                {
                    ExportOptions |= ExportOptionFlags.CSVReport;
                }
                else
                {
                    ExportOptions &= ~ExportOptionFlags.CSVReport;
                }

                RaisePropertyChanged(() => ExportOptionsCSVReport);
            }
        }

        /// <summary>
        /// Because ReportOptions starts at 3, both report wrappers read true when the dialog opens.
        /// </summary>
        public bool ReportOptionsIncludeNotes
        {
            get
            {
                return
                    ((ReportOptions & ReportOptionFlags.IncludeNotes) == ReportOptionFlags.IncludeNotes);
            }
            set
            {
                if (value)
                {
                    ReportOptions |= ReportOptionFlags.IncludeNotes;
                }
                else
                {
                    ReportOptions &= ~ReportOptionFlags.IncludeNotes;
                }

                RaisePropertyChanged(() => ReportOptionsIncludeNotes);
            }
        }

        public bool ReportOptionsIncludeBookmarks
        {
            get
            {
                return
                    ((ReportOptions & ReportOptionFlags.IncludeBookmarks) == ReportOptionFlags.IncludeBookmarks);
            }
            set
            {
                if (value)
                {
                    ReportOptions |= ReportOptionFlags.IncludeBookmarks;
                }
                else
                {
                    ReportOptions &= ~ReportOptionFlags.IncludeBookmarks;
                }

                RaisePropertyChanged(() => ReportOptionsIncludeBookmarks);
            }
        }

        /// <summary>
        /// This enum is not a flags type, so DVDType holds exactly one of the three choices at a
        /// time.
        /// </summary>
        public enum DVDTypes
        {
            AuthoredDVD,
            DataDVD,
            SpannedDataDVD,
        }

        /// <summary>
        /// The spanned-format values 1, 2 and 4 can be combined in SupportedSpannedDVDOptions; for
        /// example, MP4 plus MKV is 5.
        /// </summary>
        [Flags]
        public enum SpannedDVDOptionFlags
        {
            SpannedMP4 = 1,
            SpannedMOV = 2,
            SpannedMKV = 4,
        }

        public class SpannedDVDFormatInfo
        {
            public SpannedDVDOptionFlags FileFormat { get; set; }

            public string FormatName { get; set; }
        }

        /// <summary>
        /// DVDType is a plain auto-property and raises no change notification when it is assigned.
        /// </summary>
        public DVDTypes DVDType { get; set; }

        public ICommand DoCreateDVDCommand { get; private set; }

        public ICommand CancelCreateDVDDialogCommand { get; private set; }

        public ICommand RefreshCommand { get; private set; }

        /// <summary>
        /// Get whether the dialog was cancelled or not
        /// </summary>
        public bool IsCancelled { get; private set; }


        /// <summary>
        /// ExportOptions and ReportOptions raise no notification themselves, so assigning them
        /// directly does not refresh views bound to the wrapper properties above.
        /// </summary>
        public ExportOptionFlags ExportOptions { get; set; }

        public ReportOptionFlags ReportOptions { get; set; }


        public SpannedDVDOptionFlags SupportedSpannedDVDOptions { get; set; }

        /// <summary>
        /// The SpannedDVDFormats getter replaces this list on every read, so afterwards it holds
        /// whatever that getter last built from SupportedSpannedDVDOptions rather than this initial
        /// three-entry list.
        /// </summary>
        public List<SpannedDVDFormatInfo> spannedDVDFormats = new List<SpannedDVDFormatInfo>()
            {
                new SpannedDVDFormatInfo()
                {
                    FileFormat = SpannedDVDOptionFlags.SpannedMP4,
                    FormatName = "MP4",
                },
                new SpannedDVDFormatInfo()
                {
                    FileFormat = SpannedDVDOptionFlags.SpannedMOV,
                    FormatName = "MOV",
                },
                new SpannedDVDFormatInfo()
                {
                    FileFormat = SpannedDVDOptionFlags.SpannedMKV,
                    FormatName = "MKV",
                },
            };

        /// <summary>
        /// Builds a new list on each read, in the fixed order MP4, MOV, MKV, keeping only the
        /// formats whose bits are set. For example, a supported value of 5 yields MP4 then MKV, and
        /// 0 yields an empty list. No notification is raised when SupportedSpannedDVDOptions
        /// changes.
        /// </summary>
        public List<SpannedDVDFormatInfo> SpannedDVDFormats
        {
            get
            {
                spannedDVDFormats = new List<SpannedDVDFormatInfo>();

                if ((SupportedSpannedDVDOptions & SpannedDVDOptionFlags.SpannedMP4) == SpannedDVDOptionFlags.SpannedMP4)
                {
                    spannedDVDFormats.Add(
                                        new SpannedDVDFormatInfo()
                                        {
                                            FileFormat = SpannedDVDOptionFlags.SpannedMP4,
                                            FormatName = "MP4",
                                        });
                }

                if ((SupportedSpannedDVDOptions & SpannedDVDOptionFlags.SpannedMOV) == SpannedDVDOptionFlags.SpannedMOV)
                {
                    spannedDVDFormats.Add(
                                        new SpannedDVDFormatInfo()
                                        {
                                            FileFormat = SpannedDVDOptionFlags.SpannedMOV,
                                            FormatName = "MOV",
                                        });
                }

                if ((SupportedSpannedDVDOptions & SpannedDVDOptionFlags.SpannedMKV) == SpannedDVDOptionFlags.SpannedMKV)
                {
                    spannedDVDFormats.Add(
                                        new SpannedDVDFormatInfo()
                                        {
                                            FileFormat = SpannedDVDOptionFlags.SpannedMKV,
                                            FormatName = "MKV",
                                        });
                }


                return spannedDVDFormats;
            }
        }

        public SpannedDVDOptionFlags SelectedSpannedDVDFormat { get; set; }

        public bool BurnToISOEnabled { get; set; }

        public bool BurnToISOOption { get; set; }


        /// <summary>
        /// This one collection instance is cleared and refilled rather than replaced, so views
        /// bound to it stay attached across writer changes.
        /// </summary>
        public ObservableCollection<DiscWriterSpeedInfo> DVDWriteSpeeds { get; set; } = new ObservableCollection<DiscWriterSpeedInfo>();

        /// <summary>
        /// Replaced with a new wrapper on every refresh, which is why FillDVDWriterCombo raises its
        /// change explicitly.
        /// </summary>
        public NotifyTaskCompletion<ObservableCollection<DVDWriterInfoViewModel>> DVDWriters { get; private set; }

        // Options for DVD burning 
        private DiscWriterSpeedInfo selectedWriteSpeed;
        public DiscWriterSpeedInfo SelectedWriteSpeed
        {
            get { return selectedWriteSpeed; }
            set
            {
                selectedWriteSpeed = value;
                RaisePropertyChanged(() => SelectedWriteSpeed);
            }
        }


        private DVDWriterInfoViewModel selectedWriter;
        /// <summary>
        /// Changing the writer rebuilds the speed list before the writer's own change is raised, so
        /// SelectedWriteSpeed and CanSetWriteSpeed are already current when listeners react.
        /// </summary>
        public DVDWriterInfoViewModel SelectedWriter
        {
            get { return selectedWriter; }
            set
            {
                selectedWriter = value;
                FillWriteSpeedCombo();
                RaisePropertyChanged(() => SelectedWriter);
            }
        }

        /// <summary>
        /// Speeds apply only to a physical drive holding blank media; an ISO writer or a drive with
        /// any other media status yields false.
        /// </summary>
        public bool CanSetWriteSpeed
        {
            get
            {
                return ((selectedWriter != null) &&
                        (selectedWriter.BurnerInfo.MediaStatus == MediaReadyResult.BlankMedia) &&
                        (!selectedWriter.BurnerInfo.IsIsoWriter));
            }
        }

        /// <summary>
        /// Populate the combo box with the available writers
        /// </summary>
        private async void FillDVDWriterCombo()
        {
            // GetBurnableDrives runs on a thread-pool thread, and each burner it returns is
            // wrapped in a DVDWriterInfoViewModel for display.
            var getDrives = Task.Run(() => new ObservableCollection<DVDWriterInfoViewModel>(
                DataDiscCreator.GetBurnableDrives().Select(bi => { return new DVDWriterInfoViewModel(bi); })));

            // The view is told about the new wrapper at once, before the enumeration finishes, so
            // it can bind to it while the task is still running.
            this.DVDWriters = new NotifyTaskCompletion<ObservableCollection<DVDWriterInfoViewModel>>(getDrives);
            RaisePropertyChanged(() => this.DVDWriters);

            // When started from the UI thread, the code after this await resumes there, so setting
            // SelectedWriter and changing DVDWriteSpeeds happen on that thread.
            await this.DVDWriters.TaskCompletion;
            // FirstOrDefault gives null when no drives are found; FillWriteSpeedCombo then leaves
            // the speed list empty and the speed null, and creation stays disabled.
            this.SelectedWriter = this.DVDWriters.Result.FirstOrDefault();
        }

        private void FillWriteSpeedCombo()
        {
            // The list is cleared for every writer change so speeds from the previous drive never
            // remain; SelectedWriteSpeed is cleared when speeds cannot be set.
            DVDWriteSpeeds.Clear();

            if (CanSetWriteSpeed)
            {
                // Speeds are sorted fastest first, so the default choice is the highest speed; for
                // example, supported speeds 4, 16 and 8 are listed as 16, 8, 4 and 16 is selected.
                // If the drive reports no speeds, FirstOrDefault leaves the selection null.
                DataDiscCreator.GetDiscSupportedBurnerSpeeds(selectedWriter.BurnerInfo).OrderByDescending(s => s.WriteSpeed).ToList().
                    ForEach(s => 
                    {
                        DVDWriteSpeeds.Add(s);
                    });

                SelectedWriteSpeed = (DVDWriteSpeeds.FirstOrDefault());
            }
            else
            {
                SelectedWriteSpeed = null;
            }
            // Asks WPF to re-evaluate CanExecute for commands that listen to CommandManager. This
            // matters because the create command's state depends on the writer and speed just
            // changed.
            CommandManager.InvalidateRequerySuggested();

            // CanSetWriteSpeed is computed rather than stored, so its change has to be raised by
            // hand after every writer change.
            RaisePropertyChanged(() => CanSetWriteSpeed);
        }


        /// <summary>
        /// Wraps one DiscBurnerInfo for the writer combo, and the text shown for each item comes
        /// from ToString.
        /// </summary>
        public class DVDWriterInfoViewModel : ObservableObject
        {
            public DVDWriterInfoViewModel(DiscBurnerInfo burnerInfo)
            {
                BurnerInfo = burnerInfo;
            }

            internal DiscBurnerInfo BurnerInfo { get; private set; }

            /// <summary>
            /// An ISO writer shows only its device name. Any other drive shows its volume path, its
            /// device name in brackets and a media status, such as "E: [Drive] - Ready" for blank
            /// media.
            /// </summary>
            public override string ToString()
            {
                if (BurnerInfo.IsIsoWriter)
                    return BurnerInfo.DeviceName;
                else
                {
                    string displayText = BurnerInfo.VolumePath + " [" + BurnerInfo.DeviceName + "]";
                    switch (BurnerInfo.MediaStatus)
                    {
                        case MediaReadyResult.BlankMedia:
                            displayText += " - Ready";
                            break;
                        case MediaReadyResult.NoMediaDetected:
                            displayText += " - Insert disc";
                            break;
                        case MediaReadyResult.NonblankMedia:
                            displayText += " - Not blank";
                            break;
                        // Any MediaReadyResult value not listed above, including values added
                        // later, is shown as an unsupported disc.
                        default:
                            displayText += " - Unsupported disc";
                            break;
                    }

                    return displayText;
                }
            }
        }
    }
}
