using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using CalneVo.Interview.Import;
using CalneVo.Interview.Services;
using SIM = CalneVo.Interview.Import.Lorvatra;

namespace CalneVo.Interview.ViewModel
{
	/// <summary>
	/// Handles recordings on media card inserted into computer.
	/// Determines if there are any recordings that are already in the system. Will then
	/// help the operator transfer new recorindings from the card to the system for processing.
	/// </summary>
	public class ImportDialogVM : Interview.MVVM.ObservableObject
	{
		#region embedded types
		public enum FilterMode { All, Imported, New };
		private enum SortColumn { Date, Duration, CaseNumber, Subject, Interviewer };
		#endregion //embedded types

		#region fields
		private string selectedDrive = "";
		private bool deleteAfterImport;
		private ListSortDirection sortDirection = ListSortDirection.Descending;
		private bool? dialogResult;
		private CollectionViewSource recordings;
		private FilterMode filterMode = FilterMode.New;
		private IDialogService dialogService;
		private List<string> alreadyImported;
		private SortColumn sort;
		#endregion //fields

		#region Properties
		/// <summary>
		/// list of drives on the system that are wasp recording media card devices, followed by
		/// the names of attached Lorvatra recording devices.
		/// bound to source combo box list
		/// </summary>
		public ReadOnlyCollection<string> RemoveableDrives
		{
			get
			{
				// Only removable drives count unless import test mode is on; every drive must also
				// pass the WASP media card check.
				var drives = System.IO.DriveInfo.GetDrives()
					.Where(di => ((Interview.Properties.Settings.Default.ImportTestMode || di.DriveType == DriveType.Removable) && Interview.Import.WASPRecordingFinder.IsWASPMediaCard(di)))
					.Select(di => di.RootDirectory.Root.Name)
					.ToList();
				// Recorder device names follow the drive roots, so a device name and a drive root
				// share one list and are told apart later only by the device name text.
				drives.AddRange(SIM.RecordingFinder.GetDeviceNames().ToList());
				return new ReadOnlyCollection<string>(drives.ToList());
			}
		}
		/// <summary>
		/// Selected item in source combo box. This should really
		/// be a drive info object, but combobox doesn't handle anything but strings
		/// well.
		/// </summary>
		public string SelectedDrive
		{
			get
			{
				return this.selectedDrive;
			}
			set
			{
				this.selectedDrive = value;
				RaisePropertyChanged(() => SelectedDrive);
				//refresh "recordings", based on new value of selected drive
				this.RefreshRecordings();
			}
		}
		/// <summary>
		/// Bind the combo box that contains display strings for filter modes
		/// </summary>
		public Dictionary<FilterMode, string> FilterModes
		{
			get
			{
				var dict = new Dictionary<FilterMode, string>();
				Enum.GetValues(typeof(FilterMode))
					.Cast<FilterMode>()
					.ToList()
					.ForEach(m=>dict[m]=m.ToString());
				return dict;
			}
		}
		/// <summary>
		/// Selected filter of recording list
		/// </summary>
		public FilterMode SelectedFilterMode
		{
			get
			{
				return this.filterMode;
			}
			set
			{
				this.filterMode = value;
				//refresh "recordings", based on new value of filter mode
				this.RefreshRecordings();
				RaisePropertyChanged(() => SelectedFilterMode);
			}
		}
		/// <summary>
		/// If user double clicks a item in list, due to behavior this property will be set, and then the DialogResult property will 
		/// be set (to move ahead with importing that single recording), bit yeah it's kind of hack.
		/// </summary>
		public ImportRecordingVM SelectedRecording { get; set; }
		public string SelectedRecordingFilename { get; private set; }
		/// <summary>
		/// Upon closing of dialog with success, this property be set to return the list of evidence selected
		/// to the caller.
		/// </summary>
		public ReadOnlyCollection<IImportedRecordingInfo> SelectedRecordings { get; private set; }
		/// <summary>
		/// Controls behavior after import, delete from source media.
		/// </summary>
		public bool DeleteAfterImport
		{
			get { return this.deleteAfterImport; }
			set
			{
				this.deleteAfterImport = value;
				RaisePropertyChanged(() => DeleteAfterImport);
			}
		}
		/// <summary>
		/// Controls behavior when dialog is closing.
		/// </summary>
		public bool? DialogResult
		{
			get { return this.dialogResult; }
			set
			{
				this.dialogResult = value;
				RaisePropertyChanged(() => DialogResult);
			}
		}
		/// <summary>
		/// Bind list view source.
		/// </summary>
		public CollectionViewSource Recordings
		{
			get { return this.recordings; }
			private set
			{
				this.recordings = value;
				RaisePropertyChanged(() => Recordings);
			}
		}
		/// <summary>
		/// Select-all state, applied to the valid recordings whenever the list is refreshed.
		/// </summary>
		public bool IsAllSelected { get; set; }
		public string NumCheckedStr
		{
			get
			{
				return String.Format("({0})", NumChecked);
			}
		}
		public int NumChecked
		{
			get
			{
				return ((ObservableCollection<ImportRecordingVM>)Recordings.Source).Count(r => r.IsSelected);
			}
		}
		public string DeleteTooltip
		{
			get
			{
				var count = ((ObservableCollection<ImportRecordingVM>)Recordings.Source)
					.Count(r => r.AlreadyImported && r.IsSelected);
				return string.Format("Delete {0} previously imported recordings from media card. WARNING: Cannot be undone!", count);
			}
		}
		public string ImportTooltip
		{
			get
			{
				var count = ((ObservableCollection<ImportRecordingVM>)Recordings.Source)
					.Count(r => !r.AlreadyImported && r.IsSelected);
				return string.Format("Import {0} recordings from media card", count);
			}
		}
		#endregion //Properties

		#region ctor
		/// <summary>
		/// create object, find all recordings on removeable drives
		/// </summary>
		public ImportDialogVM(IDialogService dialogService, List<string> alreadyImported)
		{
			this.dialogService = dialogService;
			this.alreadyImported = alreadyImported;
			//grab first item of drive list
			this.selectedDrive = RemoveableDrives.FirstOrDefault();
			this.IsAllSelected = false;
			this.RefreshRecordings();
		}
		#endregion //ctor

		#region public methods
		/// <summary>
		/// refresh the list by searching drive given by selected drive
		/// exposes: recordings (a collection view source)
		///		uses: selected filter mode
		/// </summary>
		private void RefreshRecordings()
		{
			//named it with VM to distinguish "Recording" from a generic name it used to have of IImportedFileInfo
			//see the FindRecordings method for expatiation of this object.
			var recordings = new List<ImportRecordingVM>();
			//class tracks BAD recordings, could be for several reasons, but they need to be distinctly marked as bad
			//in the model. This isn't great structure, but this is how we got it done for this project.
			var badRecordings = new Dictionary<string, string>();
			var rr = new ReadOnlyCollection<IImportedRecordingInfo>(new List<IImportedRecordingInfo>());

			// Both arguments are replaced when a drive is selected; with no drive they keep the
			// empty values built above.
			GetRecordingsFromMedia(ref badRecordings, ref rr);

			//each recording is hitched up with a control (currently this is the InterviewListItem)
			//this control object is find grained, and only needs the recording and a flag.
			foreach (var recording in rr)
			{
				var v = new ImportRecordingVM(recording)
				{
					AlreadyImported = false,
					IsValid = !badRecordings.Keys.Contains(recording.Name),
					ErrorMessage = badRecordings.Keys.Contains(recording.Name)?badRecordings[recording.Name]:""
				};
				// Each item's change raises the count and tooltip properties, so checking a box
				// updates the counters and button tooltips without a refresh.
				v.PropertyChanged += (o, e) =>
					{
						//cascade changes from list-contained VM's up to global view model
						RaisePropertyChanged(() => NumChecked);
						RaisePropertyChanged(() => NumCheckedStr);
						RaisePropertyChanged(() => DeleteTooltip);
						RaisePropertyChanged(() => ImportTooltip);
					};
				//check blacklist
				if (alreadyImported.Contains(recording.AuthenticationCode))
				{
					v.AlreadyImported = true;
					v.ErrorMessage = "Already imported";
				}
				//note: propagate IsAll to every item in the list - but only the valid ones
				if (v.IsValid) v.IsSelected = IsAllSelected;
				recordings.Add(v);
			}

			//create a new list view source
			var rc = new CollectionViewSource();
			//fill list per current filter mode
			var filteredRecordings = new List<ImportRecordingVM>();
			// All keeps invalid recordings; New and Imported both drop them, so bad recordings are
			// visible only under All.
			if (this.filterMode == FilterMode.All) filteredRecordings = recordings;
			else if (this.filterMode == FilterMode.New) filteredRecordings = recordings.Where(r => r.IsValid && !r.AlreadyImported).ToList();
			else if (this.filterMode == FilterMode.Imported) filteredRecordings = recordings.Where(r => r.IsValid && r.AlreadyImported).ToList();

			var oc = new ObservableCollection<ImportRecordingVM>(filteredRecordings);
			rc.Source = oc;
			// The custom sort is reapplied here because every refresh builds a new view that would
			// otherwise lose the date or duration ordering.
			var view = (ListCollectionView)rc.View;
			//date and duration sorts use custom comparers on the recording info
			if (this.sort == SortColumn.Date || this.sort == SortColumn.Duration)
			{
				view.CustomSort = this.sort == SortColumn.Date ? (System.Collections.IComparer)new DateComparer(this.sortDirection) : (System.Collections.IComparer)new TimeSpanComparer(this.sortDirection);
			}
			view.Refresh();

			this.Recordings = rc;
			RaisePropertyChanged(() => NumCheckedStr);
		}
		/// <summary>
		/// retreived the list of recordings on regular drive letter
		/// </summary>
		/// <param name="recordings"></param>
		private void GetRecordingsFromMedia(ref Dictionary<string,string> badRecordings, ref ReadOnlyCollection<Interview.Import.IImportedRecordingInfo> recordings)
		{
			if (SelectedDrive == null) return;

			// Lorvatra devices are recognised by this text in the device name; anything else is
			// treated as a drive root.
			if (SelectedDrive.Contains("Field Interviewer HD"))
			{
				recordings = GetLorvatraRecordings(this.SelectedDrive);
			}
			else
			{
				recordings = WASPRecordingFinder.GetRecordingsOnMedia(this.SelectedDrive);
			}

			// The caller's dictionary is replaced, not filled, so its earlier contents are
			// dropped.
			badRecordings = new Dictionary<string, string>();
			foreach (var info in recordings)
			{
				// Ok and any status not listed below leave the recording valid.
				if (info.Status != Import.ImportedFileStatusEnum.Ok)
				{
					switch (info.Status)
					{
						case Import.ImportedFileStatusEnum.MissingDataFiles:
							badRecordings[info.Name] = "No data files found";
							break;
						case Import.ImportedFileStatusEnum.MetadataConversionError:
							badRecordings[info.Name] = "Corrupt metadata file: " + info.MetadataFilePath;
							break;
						case Import.ImportedFileStatusEnum.DataCorruptionError:
							badRecordings[info.Name] = "Data file appears to be corrupt";
							break;
						default:
							break;
					}
				}
			}
		}

		private ReadOnlyCollection<IImportedRecordingInfo> GetLorvatraRecordings(string deviceName)
		{
			return SIM.RecordingFinder.GetRecordingsOnDevice(deviceName);
		}
		#endregion //public methods

		#region commands
		/// <summary>
		/// selec all
		/// </summary>
		public ICommand SelectAllCommand
		{
			get
			{
				return new MVVM.RelayCommand<bool>((b) =>
					{
						((ObservableCollection<ImportRecordingVM>)Recordings.Source).ToList().ForEach(
							r =>
								{
									// Invalid rows are always cleared, even when select-all is
									// switched off.
									r.IsSelected = r.IsValid ? b : false;
								});
						this.IsAllSelected = b;
						RaisePropertyChanged("Recordings");
					});
			}
		}
		public ICommand DoImportCommand
		{
			get
			{
				return new MVVM.RelayCommand(()=>
					{
						// The selected recordings go back to the caller shortest first, whatever
						// the list sort.
						var retval = ((ObservableCollection<ImportRecordingVM>)Recordings.Source)
							.Where(r => r.IsSelected && !r.AlreadyImported)
							.OrderBy(r=>r.RecordingInfo.Duration)
							.Select(r => r.RecordingInfo);
						this.SelectedRecordings = new ReadOnlyCollection<IImportedRecordingInfo>(retval.ToList());
						this.DialogResult = true;
					}, this.CanDoImport);
			}
		}
		/// <summary>
		/// If this command is invoked, system will delete the source files on closing of the dialog.
		/// </summary>
		public ICommand ToggleDeleteAfterImport
		{
			get
			{
				return new MVVM.RelayCommand(() =>
					{
						this.DeleteAfterImport = !this.DeleteAfterImport;
					});
			}
		}
		public ICommand DateColumnCommand
		{
			get
			{
				return new MVVM.RelayCommand((() =>
				{
					// One direction is shared by all columns, so switching columns also flips the
					// direction.
					this.sortDirection = this.sortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
					this.sort = SortColumn.Date;
					ListCollectionView view = (ListCollectionView)this.Recordings.View;
					view.CustomSort = new DateComparer(this.sortDirection);
					view.Refresh();
				}));
			}
		}
		public ICommand DurationColumnCommand
		{
			get
			{
				return new MVVM.RelayCommand((() =>
				{
					this.sortDirection = this.sortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
					this.sort = SortColumn.Duration;
					ListCollectionView view = (ListCollectionView)this.Recordings.View;
					view.CustomSort = new TimeSpanComparer(this.sortDirection);
					view.Refresh();
				}));
			}
		}
		public ICommand StringColumnCommand
		{
			get
			{
				return new MVVM.RelayCommand<string>((columnTag) =>
				{
					this.sortDirection = this.sortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
					// The tag must match a SortColumn name exactly or Parse throws; it is also
					// used as the sort property name.
					this.sort = (SortColumn)Enum.Parse(typeof(SortColumn), columnTag);
					ListCollectionView view = (ListCollectionView)this.Recordings.View;
					view.SortDescriptions.Clear();
					view.SortDescriptions.Add(new SortDescription(columnTag, this.sortDirection));
					view.Refresh();
				});
			}
		}
		public ICommand DeleteRecordingCommand
		{
			get
			{
				return new MVVM.RelayCommand(() =>
				{
					//this isn't an easy operation at all, we've buried file structure code deep in the model layer
					//cf "DeleteFilesFromMedia". The UI doesn't know how to find the files, what they
					//mean, and it certainly doesn't know how to delete the corresponding media files in the case
					//of Lorvatra.
					var badRecordingVms = ((ObservableCollection<ImportRecordingVM>)Recordings.Source).Where(r => r.AlreadyImported && r.IsSelected).ToList();
					//optimistically assume we can delete them (note can't actually undo, system overwrites original file names
					//when it makes the backups, so a second attempt will try to delete the original file, not exist, and fail.
					var count = badRecordingVms.Count;
					var message = string.Format("Delete {0} previously imported recordings from media card? WARNING: Cannot be undone!", count);
					if (MessageBoxResult.Yes == this.dialogService.ShowMessageBox(message, "Delete selected recordings", MessageBoxButton.YesNo))
					{
						// Each delete triggers a full refresh, and the recordings were collected
						// before the first one, so later items are references into the older list.
						badRecordingVms.ForEach(i=>this.DeleteRecordingFromSource(i));
					}
				}, ()=>
					{
						var ovm = (ObservableCollection<ImportRecordingVM>)Recordings.Source;
						// Delete is offered only when the selection is entirely already-imported
						// recordings, the mirror of CanDoImport.
						return ovm.Count(r => r.AlreadyImported && r.IsSelected) > 0 && ovm.Count(r => !r.AlreadyImported && r.IsSelected) == 0;
					});
			}
		}
		private void DeleteRecordingFromSource(ImportRecordingVM vm)
		{
			vm.RecordingInfo.DeleteFilesFromMedia();
			this.RefreshRecordings();
		}
		public ICommand FilterAllRecordingsCommand
		{
			get
			{
				return new MVVM.RelayCommand(() =>
				{
					if (this.filterMode != FilterMode.All)
					{
						// Sets the field directly, so SelectedFilterMode raises no change notice
						// from these commands.
						this.filterMode = FilterMode.All;
						this.RefreshRecordings();
					}
				});
			}
		}
		public ICommand FilterImportedRecordingsCommand
		{
			get
			{
				return new MVVM.RelayCommand(() =>
				{
					if (this.filterMode != FilterMode.Imported)
					{
						this.filterMode = FilterMode.Imported;
						this.RefreshRecordings();
					}
				});
			}
		}
		public ICommand FilterNewRecordingsCommand
		{
			get
			{
				return new MVVM.RelayCommand(() =>
				{
					if (this.filterMode != FilterMode.New)
					{
						this.filterMode = FilterMode.New;
						this.RefreshRecordings();
					}
				});
			}
		}
		#endregion //commands

		#region can command methods
		private bool CanDoImport()
		{
			var vms = ((ObservableCollection<ImportRecordingVM>)Recordings.Source);
			// Import needs at least one new recording selected and no imported ones, so a mixed
			// selection blocks both import and delete.
			return vms.Count(r => r.IsSelected && !r.AlreadyImported) > 0 && vms.Count(r => r.IsSelected && r.AlreadyImported) == 0;
		}
		#endregion //can command methods
	}

	class DateComparer : System.Collections.IComparer
	{
		private ListSortDirection dir;
		public DateComparer(ListSortDirection dir)
		{
			this.dir = dir;
		}

		public int Compare(object x, object y)
		{
			// Descending swaps the arguments instead of negating the result.
			if (dir == ListSortDirection.Ascending)
				return Compare(((ImportRecordingVM)x).RecordingInfo.Created,
					((ImportRecordingVM)y).RecordingInfo.Created);
			else
				return Compare(((ImportRecordingVM)y).RecordingInfo.Created,
					((ImportRecordingVM)x).RecordingInfo.Created);
		}

		public int Compare(DateTime x, DateTime y)
		{
			return x.CompareTo(y);
		}
	}

	class TimeSpanComparer : System.Collections.IComparer
	{
		private ListSortDirection dir;
		public TimeSpanComparer(ListSortDirection dir)
		{
			this.dir = dir;
		}

		public int Compare(object x, object y)
		{
			if (dir == ListSortDirection.Ascending)
				return Compare(((ImportRecordingVM)x).RecordingInfo.Duration,
					((ImportRecordingVM)y).RecordingInfo.Duration);
			else
				return Compare(((ImportRecordingVM)y).RecordingInfo.Duration,
					((ImportRecordingVM)x).RecordingInfo.Duration);
		}

		public int Compare(TimeSpan x, TimeSpan y)
		{
			return x.CompareTo(y);
		}
	}

}
