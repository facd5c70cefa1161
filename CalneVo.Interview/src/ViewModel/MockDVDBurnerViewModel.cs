/*
 * Simulates burning a recording to two DVDs and updates the status, progress and disc-counter
 * properties that a view binds to. A burn command runs MockBurnDVD. For each disc it waits on
 * resumeBurnEvent until the resume or skip command signals it, or until the run is cancelled, and
 * then steps progress from 1 to 100. The canceller field also serves as the busy flag: CanBurn and
 * IsBurning both test whether it is set, and it is cleared when the run ends.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CalneVo.Interview.MVVM;
using CalneVo.Interview.Services;

namespace CalneVo.Interview.ViewModel
{
	/// <summary>
	/// View Model for DVD Burning.
	/// This class also handles the burn logic.  This class is a proxy wrapper for mocking the Interview.DVD.DataDisc.CDWriter class
	/// </summary>
	internal class MockDVDBurnerViewModel : ObservableObject, IDVDBurnerViewModel, IDisposable
	{
		/// <summary>
		/// Replaced with a new unsignalled event at the start of each disc, so each disc waits for
		/// its own signal.
		/// </summary>
		AutoResetEvent resumeBurnEvent = new AutoResetEvent(false);
		CancellationTokenSource canceller;
		IDialogService dialogService;
        IToastNotificationService toastService;
        private MainWindowViewModel mainVM { get; set; }

		public MockDVDBurnerViewModel(MainWindowViewModel mainVM, IDialogService dialogService, IToastNotificationService toastService)
		{
			this.mainVM = mainVM;
			this.dialogService = dialogService;
            this.toastService = toastService;
        }

		/// <summary>
		/// Recording that is being burned to DVD.
		/// </summary>
		public RecordingViewModel RecordingVM { get; internal set; }

		/// <summary>
		/// The argument is ignored; a new burn is allowed only while no run holds a canceller.
		/// </summary>
		private bool CanBurn(RecordingViewModel vm)
		{
			return canceller == null;
		}

		BurnOpState burnOpStatus = BurnOpState.Initializaing;
		public BurnOpState BurnOpStatus
		{
			get { return burnOpStatus; }
			set
			{
				burnOpStatus = value;
				RaisePropertyChanged(() => BurnOpStatus);
			}
		}

		public ICommand BurnRecordingToDVDCommand
		{
			get { return new RelayCommand<RecordingViewModel>(MockBurnDVD, CanBurn); }
		}
		public ICommand BurnRecordingToDataDVDCommand
		{
			get { return new RelayCommand<RecordingViewModel>(MockBurnDVD, CanBurn); }
		}

		public ICommand ResumeBurnDVDCommand
		{
			// Enabled only while a disc is awaited; setting the event releases the worker blocked
			// in WaitOne.
			get { return new RelayCommand(() => { resumeBurnEvent.Set(); }, () => BurnOpStatus == BurnOpState.Waiting); }
		}

		public ICommand SkipDiscDVDCommand
		{
			get { return new RelayCommand(() => { resumeBurnEvent.Set(); }, () => BurnOpStatus == BurnOpState.Waiting); }
		}

		public ICommand CancelBurnDVDCommand
		{
			get { return new RelayCommand(() =>
			{
				// Cancelling first means the released worker sees IsCancellationRequested as true
				// and skips writing.
				canceller.Cancel();
				ResumeBurnDVDCommand.Execute(null);
			}, () => IsBurning); }
		}

		public void UpdateRecordingBeingBurned(RecordingViewModel rvm)
		{
		}

		string burnStatus;
		public string BurnStatus
		{
			get { return burnStatus; }
			internal set { burnStatus = value; RaisePropertyChanged(() => BurnStatus); }
		}

		int burnProgress;
		public int BurnProgress
		{
			get { return burnProgress; }
			// Also copies the value to the recording, so RecordingVM must be assigned before
			// progress is set.
			internal set { burnProgress = value; RecordingVM.OperationProgress = value; RaisePropertyChanged(() => BurnProgress); }
		}

		string discCounterString;
		public string DiscCounterString
		{
			get { return discCounterString; }
			internal set { discCounterString = value; RaisePropertyChanged(() => DiscCounterString); }
		}

		private async void MockBurnDVD(RecordingViewModel recordingVM)
		{
			RecordingVM = recordingVM;
			// The same source goes to the recording and to canceller, and its presence marks the
			// run as busy.
			RecordingVM.OperationCanceller = canceller = new CancellationTokenSource();

			// if the burn is canceled then resume the burn worker thread
			RecordingVM.OperationCanceller.Token.Register(() => { ResumeBurnDVDCommand.Execute(null); });

			// For the first pass, d is 1 and the counter reads "1 of 2".
			var numDiscs = 2;
			for (int d = 1; d <= numDiscs; ++d)
			{
				await Task.Run(async () =>
				{
					resumeBurnEvent = new AutoResetEvent(false);

					// show disc counter
					DiscCounterString = string.Format("{0} of {1}", d, numDiscs);

					RecordingVM.IsBurning = true;
					BurnStatus = "Insert Writable DVD";
					BurnOpStatus = BurnOpState.Waiting;

					var success = await Task.Run(() =>
					{
						// Blocks a pool thread rather than the caller until resume, skip or cancel
						// sets the event; after a cancellation, success is false.
						resumeBurnEvent.WaitOne();
						return !canceller.IsCancellationRequested;
					});
					BurnOpStatus = BurnOpState.Running;
					if (success)
					{
						BurnStatus = "Initializing";
						await Task.Delay(millisecondsDelay: 1000);
						BurnStatus = "Writing";
						// show progress
						for (int i = 0; i < 100; ++i)
						{
							if (canceller.IsCancellationRequested)
								break;
							// Progress goes 1, 2, … 100, one step every 125 ms, which is about
							// 12.5 seconds per disc after the one-second initializing pause.
							BurnProgress = (1 + i);
							await Task.Delay(millisecondsDelay: 125);
						}
					}
					BurnStatus = "Idle";
					BurnProgress = 0;
					RecordingVM.IsBurning = false;
					resumeBurnEvent.Dispose();
				});

				// After a cancellation the second disc is not attempted.
				if (canceller.IsCancellationRequested)
					break;
			}

			DiscCounterString = "";
			// report if the DVD burn was successful or cancelled
			toastService.NotifyResource(canceller.IsCancellationRequested ? "DVD_Cancelled" : "DVD_WriteComplete");

			// Clearing canceller re-enables the burn commands, and the requery call makes WPF
			// re-evaluate CanExecute.
			canceller.Dispose();
			canceller = null;
			RecordingVM.OperationCanceller = null;

			CommandManager.InvalidateRequerySuggested();
		}
		
		public bool IsBurning 
		{
			get { return canceller != null; }
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		public void Dispose(bool disposing)
		{
			// Resources are released only while a run still holds a canceller.
			if (disposing)
			{
				if (canceller != null)
				{
					canceller.Dispose();
					resumeBurnEvent.Dispose();
				}
			}
		}
	} // end class
}
