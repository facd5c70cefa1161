using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

using TrackableEntities;
using TrackableEntities.Client;


using Unity;

using ErrorLog;


using CalneVo.AsynchJobQueue;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using CalneVo.Interview.Import;
using CalneVo.Interview.MVVM;
using CalneVo.Interview.AudioExport;
using CalneVo.Interview.FileExporter;
using CalneVo.Interview.Services;
using CalneVo.Interview.VideoExport;

using Properties = CalneVo.Interview.Properties;
using System.Windows.Threading;
using System.Security.AccessControl;
using System.Security.Principal;
using CalneVo.Interview.Import.Lorvatra;
using System.Security.Permissions;
using System.Linq.Expressions;

namespace CalneVo.Interview.ViewModel
{
	public partial class MainWindowViewModel : ObservableObject, IDisposable
	{
		#region Export Actions

		/// <summary>
		/// Create a new (pending) export
		/// </summary>
		/// <param name="recording"></param>
		/// <param name="type"></param>
		/// <param name="fileType"></param>
		/// <param name="filename"></param>
		/// <returns></returns>
		internal async Task<Export> CreateExportAsync(RecordingViewModel recording, ExportMediaType type, ExportFileType fileType, string filename)
		{
			return await CreateExportAsync(recording, type,
				new ChangeTrackingCollection<ExportItem>
				{
					new ExportItem { ExportFileType = fileType, Target = filename }
				}
			);
		}

		internal async Task<Export> CreateExportAsync(RecordingViewModel recording, ExportMediaType type, List<ExportFileType> fileTypes)
		{
			var items = new ChangeTrackingCollection<ExportItem>();
			fileTypes.ForEach((t) => items.Add(new ExportItem { ExportFileType = t }));

			return await CreateExportAsync(recording, type, items);
		}

		internal async Task<Export> CreateExportAsync(RecordingViewModel recording, ExportMediaType type, ChangeTrackingCollection<ExportItem> items)
		{
			return await client.CreateExportAsync(
				new Export
				{
					RecordingID = recording.RecordingID,
					ExportMediaType = type,
					ExportItems = items
				}
			);
		}

		internal async Task DeleteExportAsync(RecordingViewModel recording, int exportId)
		{
			await client.DeleteExportAsync(recording.RecordingData, exportId);
		}

		internal async Task<Export> UpdateExportAsync(Export export)
		{
			return await client.UpdateExportAsync(export);
		}

		internal async Task<Export> UpdateExportStatusAsync(Export export, ExportStatus status)
		{
			if (export == null)
			{
				throw new ArgumentNullException("export", "export parameter cannot be null");
			}

			export.Status = status;
			export.TrackingState = TrackingState.Modified;
			export.ModifiedProperties = new List<string>() { "Status" };

			return await UpdateExportAsync(export);
		}
		#endregion

		#region Export Execute implementation support methods

		/// <summary>
		/// Get the original media file path from the original export item
		/// </summary>
		/// <param name="export"></param>
		/// <returns></returns>
		/// <exception cref="NotImplementedException"></exception>
		private string GetExportMediaFilePath(Export export)
		{
			var uri = new Uri(export.ExportItems[0].DownloadURI);

			if (uri.IsFile)
			{
				return uri.LocalPath;
			}
			else
			{
				throw new NotImplementedException("Remote download of export source is not supported yet");
			}
		}


		private async Task DoExportVideoExecuteAsync(ExportFileType targetFileType, int chunkSizeMB = 0)
		{
			string filename = SelectedRecording.RecordingVMParent.CurrentSuggestedBaseName + GetDefaultVideoExportExtension(targetFileType);
			HidePopup();

			var fileHelper = new FileHelper();//copy file and get hash

            var getExportStatus = await SelectedRecording.CanExportOriginalMPGToMPG(errorLog, client);
            var exportSource = getExportStatus.CanExportOriginalMPG ? getExportStatus.OriginalRecording : SelectedRecording.VideoFile;

            var detectEncrption = !(targetFileType == ExportFileType.Mp4 || targetFileType == ExportFileType.TranscodedMP4 || targetFileType == ExportFileType.TranscodedMpg);          
            var detectCorrupt =   detectEncrption;
            var baseStatus = -3;
            try
            {
                var fileInfo = new MKVFileInfo();
                if (SelectedRecording.VideoFile.ToLower().EndsWith(".m4v"))
                {
                    fileInfo = await FFMpegHelpers.GetMKVInfoEx(SelectedRecording.VideoFile, "", errorLog, getExportStatus.CanExportOriginalMPG);
                    baseStatus = fileInfo.Status; 

                }
                else
                {
                    fileInfo = await FFMpegHelpers.GetMKVInfoEx(exportSource, "", errorLog, getExportStatus.CanExportOriginalMPG);
                    baseStatus = fileInfo.Status;
                }
                if (!SupportsExportFormat(fileInfo, targetFileType, detectEncrption, detectCorrupt))
                {
                    exportCanceller = null; //prevent tmp file removal
                    return;
                }
            } catch
            {
                return;
            }

            if (targetFileType == ExportFileType.Mp4 || targetFileType == ExportFileType.Mpg || targetFileType == ExportFileType.TranscodedMP4 || targetFileType == ExportFileType.TranscodedMpg)
            {
#if DEBUG
				filename = Path.Combine(@"C:\tmp\", filename);
#else
                filename = Path.Combine("x:", filename);
#endif
                if (File.Exists(filename)) File.Delete(filename);
            }
			else
			{
				filename = await dialogService.ShowFileSaveDialogAsync("Save video", filename);
			}

			if (!string.IsNullOrWhiteSpace(filename))
			{
				RecordingBeingExported = SelectedRecording;

				errorLog.WriteInfoMessage("Exporting recording {0} to {1}", RecordingBeingExported.RecordingID, filename);

				RecordingBeingExported.OperationCanceller = exportCanceller = new CancellationTokenSource();

				var progress = new Progress<int>(p =>
				{
					ExportProgress = p;
				});

                IVideoExporter videoExporter;

                if (targetFileType == ExportFileType.SimpleMp4)
                {
                    videoExporter = new FileCopyExporter(fileHelper);
                }
                else if (targetFileType == ExportFileType.Mpg)
				{
                    videoExporter = new FFmpegMPGFileCopyExporter(fileHelper);
                } else if (targetFileType == ExportFileType.TranscodedMpg)
                {
                    videoExporter = new FFMPEGToMPGExporter();
					((FFmpegExporterBase) videoExporter).CanUseHWAccel = CalneVo.Interview.Services.Helpers.HWAccel.CanUseHWAccelForEncode();
				}
                else if (targetFileType == ExportFileType.Mp4)
				{
					videoExporter = new FFmpegMP4ContainerOnlyConversionExporter(fileHelper);
				}
				else if (targetFileType == ExportFileType.TranscodedMP4)
                {
                    videoExporter = new FFmpegMP4TranscodeExporter(fileHelper);
					((FFmpegExporterBase)videoExporter).CanUseHWAccel = CalneVo.Interview.Services.Helpers.HWAccel.CanUseHWAccelForEncode();
                } else
				{
					videoExporter = new MovieKitExporter(fileHelper, errorLog);
				}

				var state = ExportStateEnum.Start;
				try
				{
					state = ExportStateEnum.Exporting;
					ExportStatus = "Exporting";
					RaisePropertyChanged(() => IsExporting);
					await videoExporter.ExportVideoAsync(exportSource, filename, false, exportCanceller.Token, progress);

					SetFileAccessControl(filename);

					state = ExportStateEnum.Complete;
					toastService.Notify("Export complete");
					errorLog.WriteInfoMessage("Export complete");
				}
				catch (OperationCanceledException)
				{
					state = ExportStateEnum.Cancelled;
					toastService.Notify("Export cancelled");
					errorLog.WriteInfoMessage("Export cancelled");
					ExportStatus = "";
				}
				catch (Exception ex)
				{
					state = ExportStateEnum.Error;

					errorLog.WriteException(ex);
					ExportStatus = ex.Message;
				}
				finally
				{
					if (ExportStatus != null && state != ExportStateEnum.Cancelled && state == ExportStateEnum.Error && ExportStatus.Contains("invalid argument"))
					{
						var message = $"{filename} is too large for this export type.\n\nPlease either select Show MP4/MPG Transcode Export Options or use Export Audio Instead option.";
						dialogService.ShowMessageBox(message, "Export Failed");
						errorLog.WriteErrorMessage($"Export failed: {filename} is too large for this export type.");
					}
					else if (state != ExportStateEnum.Cancelled && state == ExportStateEnum.Error)
					{
						dialogService.ShowMessageBox(ExportStatus, "Export Failed");
						errorLog.WriteErrorMessage("Export failed");
					}

					if (state != ExportStateEnum.Complete)
					{
						errorLog.WriteInfoMessage("Deleting file " + filename);

						try
						{
							File.Delete(filename);
						}
						catch
						{ }
					}

					ExportStatus = "";
					ExportProgress = 0;
					RecordingBeingExported.OperationCanceller = exportCanceller = null;
					RecordingBeingExported = null;

					RaisePropertyChanged(() => IsExporting);
					CommandManager.InvalidateRequerySuggested();
				}
			}
		}

		private void SetFileAccessControl(string filename)
		{
			try
			{
				var fs = File.GetAccessControl(filename);
				fs.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
					FileSystemRights.Modify, AccessControlType.Allow));

				File.SetAccessControl(filename, fs);
			}
			catch (UnauthorizedAccessException ex)
			{
				errorLog.WriteWarningMessage("Not authorized to set file access permissions.");
			}
			catch (Exception ex)
			{
				errorLog.WriteWarningMessage("Could not set file access permissions.");
			}
		}


		/// <summary>
		/// Returns true if the given path lies on a FAT32 volume.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		private static bool IsPathOnFAT32Volume(string path)
		{
			try
			{
				//get volume info using WinAPI. Need to pass a directory path, no matter what path you pass.
				//We want to know the volume info, not info of the file.
				var fileName = Path.GetDirectoryName(path);

				//open file to get handle
				using (var fileHandle = WinInterop.CreateFile(fileName, 0, 0, IntPtr.Zero, 3, WinInterop.FILE_FLAG_BACKUP_SEMANTICS, IntPtr.Zero))
				{
					//validate file handle returned
					if (!fileHandle.IsInvalid)
					{
						uint serialNum = 0;
						uint maxCompLen = 0;
						var volName = new StringBuilder(256);
						uint volFlags = 0;
						var fileSysName = new StringBuilder(256);

						WinInterop.GetVolumeInformationByHandleW(fileHandle, volName, (uint)volName.Capacity, ref serialNum, ref maxCompLen, ref volFlags, fileSysName, (uint)fileSysName.Capacity);

						return fileSysName.ToString().ToUpper().Equals("FAT32");
					}
				}
			}
			catch
			{ }

			//default to false if we couldn't get volume info
			return false;
		}


		private string GetDefaultVideoExportExtension(ExportFileType fileType)
		{
			switch (fileType)
			{
				case ExportFileType.MP4Archive:
					var extension = Path.GetExtension(selectedRecording.VideoFile).ToLower();
					if (extension == ".vob") {
						return ".mkv";
					}
					return extension;
				case ExportFileType.Mov:
				case ExportFileType.MOVLargeConvert:
				case ExportFileType.MOVLargeUpload:
				case ExportFileType.MOVCompatible:
					return ".mov";
				case ExportFileType.OriginalAVI:
					return ".avi";
				case ExportFileType.OriginalMPG:
					return ".mpg";
				case ExportFileType.OriginalMOV:
					return Path.GetExtension(selectedRecording.VideoFile).ToLower();
				case ExportFileType.ArchiveMpg:
					if (SelectedRecording.RecordingType != RecordingType.Native) return ".mov";
					if (!SelectedRecording.CanExportOriginalMPG.Result) return ".mov";
					return ".mpg";
				case ExportFileType.Mp4:
					return ".mov";
				case ExportFileType.TranscodedMP4:
				case ExportFileType.SimpleMp4:
					return ".mp4";
				case ExportFileType.TranscodedMpg:
					return ".mpg";
				case ExportFileType.ArchiveAudio:
					return ".audio.ts";
				case ExportFileType.Mpg:
					return ".ts";
				default:
					throw new Exception("Unexpected export file type not associated with a file extension");
			}
		}

		private async Task DoExportVideoExecuteNoValidation(ExportFileType targetType)
		{
			string fileName = "Interview " + selectedRecording.RecordingID.ToString() + " (" + selectedRecording.DateRecordedLocal.ToString("s").Replace(":", "") + ")";

			fileName = Path.ChangeExtension(fileName, Path.GetExtension(selectedRecording.VideoFile).Replace(".", "").ToLower());

			HidePopup();

			fileName = await dialogService.ShowFileSaveDialogAsync("Save " + (targetType == ExportFileType.ArchiveAudio ? "audio" : "video"), fileName);

			if (!string.IsNullOrWhiteSpace(fileName))
			{
				RecordingBeingExported = SelectedRecording;

				errorLog.WriteInfoMessage("Exporting recording {0} to {1}", RecordingBeingExported.RecordingID, fileName);

				RecordingBeingExported.OperationCanceller = exportCanceller = new CancellationTokenSource();

				var progress = new Progress<int>(p =>
				{
					ExportProgress = p;
				});

				var exporter = new FileCopyExporter();

				var state = ExportStateEnum.Start;
				try
				{
					state = ExportStateEnum.Exporting;
					ExportStatus = "Exporting";
					RaisePropertyChanged(() => IsExporting);
					await exporter.ExportVideoAsync(SelectedRecording.VideoFile, fileName, false, exportCanceller.Token, progress);

					SetFileAccessControl(fileName);

					state = ExportStateEnum.Complete;
					toastService.Notify("Export complete");
					errorLog.WriteInfoMessage("Export complete");
				}
				catch (OperationCanceledException)
				{
					state = ExportStateEnum.Cancelled;
					toastService.Notify("Export cancelled");
					errorLog.WriteInfoMessage("Export cancelled");
					ExportStatus = "";
				}
				catch (Exception ex)
				{
					state = ExportStateEnum.Error;

					errorLog.WriteException(ex);

					ExportStatus = ex.Message;
				}
				finally
				{
					if (state != ExportStateEnum.Cancelled && state == ExportStateEnum.Error)
					{
						dialogService.ShowMessageBox(ExportStatus, "Export Failed");
						errorLog.WriteErrorMessage("Export failed");
					}

					if (state != ExportStateEnum.Complete)
					{
						errorLog.WriteInfoMessage("Deleting file " + fileName);

						try
						{
							File.Delete(fileName);
						}
						catch
						{ }
					}

					ExportStatus = "";
					ExportProgress = 0;
					RecordingBeingExported.OperationCanceller = exportCanceller = null;
					RecordingBeingExported = null;

					RaisePropertyChanged(() => IsExporting);
					CommandManager.InvalidateRequerySuggested();
				}
			}
		}

		private async Task DoExportAudioExecuteAsync(ExportFileType fileType)
		{
			switch (fileType)
			{
				case ExportFileType.ArchiveAudio:
					if (SelectedRecording.RecordingType != RecordingType.WASP)
					{
						await ExportAudioWithTempFileExecute();					
						return;
					}
					break;
				case ExportFileType.Mp4AudioOnly:
					await ExportAudioWithTempFileExecute();
					return;
				default:
					errorLog.WriteErrorMessage("Unexpected export type for DoExportAudioExecuteAsync - aborting.");
					return;
			}

			//WASP ALAC export follows the old return way
            var fileName = SelectedRecording.RecordingVMParent.CurrentSuggestedBaseName + ".aac";

			HidePopup();

			fileName = await dialogService.ShowFileSaveDialogAsync("Save audio", fileName);
                 
			if (!string.IsNullOrWhiteSpace(fileName))
			{
				RecordingBeingExported = SelectedRecording;

				errorLog.WriteInfoMessage("Exporting audio from recording {0} to {1}", RecordingBeingExported.RecordingID, fileName);

				RecordingBeingExported.OperationCanceller = exportCanceller = new CancellationTokenSource();

				var progress = new Progress<int>(p =>
				{
					ExportProgress = p;
				});


				var exporter = new FFmpegMKVToAudioExporter();


				var state = ExportStateEnum.Start;
				try
				{
					state = ExportStateEnum.Exporting;
					ExportStatus = "Exporting";
					RaisePropertyChanged(() => IsExporting);
					if (SelectedRecording.RecordingType != RecordingType.WASP)
					{
						await exporter.ExportVideoAsync(SelectedRecording.VideoFile, fileName, false, exportCanceller.Token, progress);
						SetFileAccessControl(fileName);
						state = ExportStateEnum.Complete;
						toastService.Notify("Export complete");
						errorLog.WriteInfoMessage("Export complete");
					}
					else
					{
						await exporter.ExportAudioAsync(SelectedRecording.VideoFile, fileName, exportCanceller.Token, progress);
						SetFileAccessControl(fileName);
						state = ExportStateEnum.Complete;
						toastService.Notify("Export complete");
						errorLog.WriteInfoMessage("Export complete");
					}
				}	
				catch (OperationCanceledException)
				{
					state = ExportStateEnum.Cancelled;
					toastService.Notify("Export cancelled");
					errorLog.WriteInfoMessage("Export cancelled");
					ExportStatus = "";
				}
				catch (Exception ex)
				{
					state = ExportStateEnum.Error;
					errorLog.WriteException(ex);
					ExportStatus = ex.Message;
				}
				finally
				{
					if (state != ExportStateEnum.Cancelled && state == ExportStateEnum.Error && ExportStatus.Contains("invalid argument"))
					{
						var message = $"{fileName} is too large for this export type.\n\nPlease either select Show MP4/MPG Transcode Export Options or use Export Audio Instead option.";
						dialogService.ShowMessageBox(message, "Export Failed");
						errorLog.WriteErrorMessage($"Export failed: {fileName} is too large for this export type.");
					}
					else if (state != ExportStateEnum.Cancelled && state == ExportStateEnum.Error)
					{
                        dialogService.ShowMessageBox(ExportStatus, "Export Failed");
						errorLog.WriteErrorMessage("Export failed");
					}

					if (state != ExportStateEnum.Complete)
					{
						errorLog.WriteInfoMessage("Deleting file " + fileName);

						try
						{
							File.Delete(fileName);
						}
						catch
						{ }
					}

					ExportStatus = "";
					ExportProgress = 0;
					RecordingBeingExported.OperationCanceller = exportCanceller = null;
					RecordingBeingExported = null;

					RaisePropertyChanged(() => IsExporting);
					CommandManager.InvalidateRequerySuggested();
				}
			}
		}

		private async Task ExportAudioWithTempFileExecute()
		{
			bool succeeded = false;
			string fileName = Path.GetFileNameWithoutExtension(SelectedRecording.VideoFile);
			fileName = Path.ChangeExtension(fileName, "wav");

			HidePopup();

			fileName = await dialogService.ShowFileSaveDialogAsync("Save audio", fileName);

			if (!string.IsNullOrWhiteSpace(fileName))
			{
				RecordingBeingExported = SelectedRecording;

				errorLog.WriteInfoMessage("Exporting audio from recording {0} to {1}", RecordingBeingExported.RecordingID, fileName);

				RecordingBeingExported.OperationCanceller = exportCanceller = new CancellationTokenSource();

				var progress = new Progress<int>(p =>
				{
					ExportProgress = p;
				});

				var exporter = new AudioExporter();
				var fileHelper = new FileHelper();
				Task<int> exportToTempFileTask = null;
				Task<byte[]> copyToTgtAndGetSrcHashTask = null;
				Task<byte[]> getTgtHashTask = null;

				string tempFile = Path.GetTempFileName();
				try
				{
					ExportStatus = "Exporting";
					RaisePropertyChanged(() => IsExporting);
					exportToTempFileTask = exporter.ExportAudioAsync(SelectedRecording.VideoFile, tempFile, exportCanceller.Token, progress);
					await exportToTempFileTask;
					copyToTgtAndGetSrcHashTask = fileHelper.CopyFileAndHashSrcAsync(tempFile, fileName, exportCanceller.Token, progress);
					await copyToTgtAndGetSrcHashTask;
					getTgtHashTask = fileHelper.HashFileAsync(fileName, exportCanceller.Token, progress);
					await getTgtHashTask;
					SetFileAccessControl(fileName);
					succeeded = true;
					toastService.Notify("Export complete");
					errorLog.WriteInfoMessage("Export complete");
				}
				catch (OperationCanceledException)
				{
					toastService.Notify("Export cancelled");
					errorLog.WriteInfoMessage("Export cancelled");
					ExportStatus = "";
				}
				catch (AudioExporterException ex)
				{
					ExportStatus = ex.Message;
				}
				catch (Exception)
				{
					ExportStatus = "Error";
				}
				finally
				{
					HidePopup();
					if (exportToTempFileTask == null || exportToTempFileTask.IsFaulted || copyToTgtAndGetSrcHashTask == null || copyToTgtAndGetSrcHashTask.IsFaulted
						|| getTgtHashTask == null || getTgtHashTask.IsFaulted)
					{
						dialogService.ShowMessageBox(ExportStatus, "Export Failed");
						errorLog.WriteErrorMessage("Export failed");
					}
					else if (!copyToTgtAndGetSrcHashTask.Result.SequenceEqual(getTgtHashTask.Result))
					{
						dialogService.ShowMessageBox(ExportStatus, "Export Hash Compare Failed");
						errorLog.WriteErrorMessage("Export Hash Compare Failed");
					}

					if (!succeeded)
					{
						errorLog.WriteInfoMessage("Deleting file " + fileName);

						try
						{
							File.Delete(fileName);
						}
						catch
						{ }
					}

					ExportStatus = "";
					ExportProgress = 0;
					RecordingBeingExported.OperationCanceller = exportCanceller = null;
					RecordingBeingExported = null;

					RaisePropertyChanged(() => IsExporting);
					CommandManager.InvalidateRequerySuggested();

					File.Delete(tempFile);
				}

			}
		}

		#endregion

		#region Import recording support properties and commands

		public bool IsImporting { get { return RecordingsInternal.Select(r => r).Where(r => r.IsImporting || r.IsImportPending).Count() > 0; } }

		public bool ImportSupported
		{
			get { return Properties.Settings.Default.AllowImport; }
		}

		/// <summary>
		/// Cancels the import task
		/// </summary>
		public ICommand CancelImportCommand
		{
			get
			{
				return new RelayCommand(
					() =>
					{
						importCanceller.Cancel();
			},
				() =>
				{
					return importCanceller != null && IsImporting;
				}
				);
			}
		}

		/// <summary>
		/// Shows the import dialog and queues the selected recordings for import.
		/// </summary>
		public ICommand ImportRecordingCommand
		{
			get
			{
				return new RelayCommand(
					ImportRecordingExecute,
					CanImportRecordingExecute
				);
			}
		}

		private bool CanImportRecordingExecute()
		{
			//and not an OOX recording, but calling a web service to check for OOX is async, and is taking place within a UI thread.
			return IsLoggedIn && !IsReconnecting && CurrentUser.CanImportRecordings && !IsPopupShowing();
		}

		/// <summary>
		///   Runs the recording import process.
		/// </summary>
		private void ImportRecordingExecute()
		{
			List<string> importedAuthCodes = RecordingsInternal.Where(r => r.RecordingType == RecordingType.WASP && !r.IsImporting).Select(r => r.AuthenticationCode).ToList();

			var dialogVm = new ImportDialogVM(dialogService, importedAuthCodes);


			try
			{
				var dialogResult = dialogService.ShowImportDialog(dialogVm);

				if (null != dialogResult && dialogResult.Value)
				{
					QueueImportJobs(dialogVm.SelectedRecordings, dialogVm.DeleteAfterImport);
				}
			}
			catch (Exception ex)
			{
				WriteExceptionAndShowMessageBox(ex, "");
			}
		}

		/// <summary>
		/// Creates an import job and a target recording for each of the <paramref name="selectedImportRecordings"/> and queues the jobs
		/// </summary>
		/// <param name="selectedImportRecordings"></param>
		/// <param name="deleteAfterImport"></param>
		private void QueueImportJobs(ReadOnlyCollection<IImportedRecordingInfo> selectedImportRecordings, bool deleteAfterImport)
		{
			if (null == importCanceller || importCanceller.IsCancellationRequested)
			{
				importCanceller = new CancellationTokenSource();
			}
			foreach (IImportedRecordingInfo selectedRecording in selectedImportRecordings)
			{
				Recording targetRecording = null;

				try
				{
					IRecordingImportJob importJob = CreateImportJob(deleteAfterImport, selectedRecording);
					targetRecording = CreateImportedRecording(importJob.RecordingInfo, importJob.TranscodedFile);

					targetRecording.OriginalRecording = importJob.RecontaineredFile;
					importJob.TargetRecording = targetRecording;

					if (RecordingsInternal.Where(r => r.OriginalRecording == targetRecording.OriginalRecording && (r.IsImporting || r.IsImportPending)).Count() > 0)
					{
						errorLog.WriteInfoMessage("Skipping already scheduled import of {0}", selectedRecording.Name);
						continue;
					}

					var lastRecordingExists = RecordingsInternal.Where(vm => vm.AuthenticationCode == targetRecording.AuthenticationCode).FirstOrDefault();
					if (lastRecordingExists != null)
					{
						var message = string.Format((string)Application.Current.FindResource("Import_RecordingExists"), selectedRecording.Name);

						errorLog.WriteWarningMessage(message);


						if (MessageBoxResult.OK == dialogService.ShowMessageBox(
							message,
							(string)Application.Current.FindResource("errorDialogTitle"),
							MessageBoxButton.OK,
							MessageBoxImage.Error))
						{
							continue;
						}
					}

					if (!importJob.VerifySpaceRequired())
					{
						dialogService.ShowMessageBox(
							(string)Application.Current.FindResource("Import_ErrorNotEnoughSpace"),
							(string)Application.Current.FindResource("errorDialogTitle"),
							MessageBoxButton.OK,
							MessageBoxImage.Error);

						continue;
					}

					
					// Add job event handlers
					importJob.JobStarted += new EventHandler<EventArgs>(importJob_JobStarted);
					importJob.JobCompleted += new EventHandler<AsynchronousJobCompletedEventArgs>(importJob_JobCompleted);
					importJob.JobProgress += new EventHandler<AsynchronousJobProgressArgs>(importJob_JobProgress);
					importJob.JobCancelled += new EventHandler<EventArgs>(importJob_JobCancelled);
					importJob.JobFailed += new EventHandler<AsynchronousJobFailedEventArgs>(importJob_JobFailed);

					var recVM = new RecordingViewModel(importJob.TargetRecording, this, CurrentUser.UserName, CurrentUser.UserName) { IsImportPending = true };
					recVM.PropertyChanged += RecordingVM_PropertyChanged;
					RecordingsInternal.Add(recVM);
					RaisePropertyChanged(() => IsImporting);

					recVM.OperationCanceller = CancellationTokenSource.CreateLinkedTokenSource(importCanceller.Token);
					importJob.CancelToken = recVM.OperationCanceller.Token;
					recordingImporter.Jobs.Add(importJob);
				}

				catch (TaskCanceledException)
				{
					if (null != targetRecording)
					{
						RecordingViewModel recordingViewModel = FindRecordingVMForRecording(targetRecording);

						if (null != recordingViewModel)
						{
							recordingViewModel.DeleteFiles();
							RecordingsInternal.Remove(recordingViewModel);
						}
					}

					SelectedRecording = null;
					RaisePropertyChanged(() => RecordingsViewSource);
					errorLog.WriteInfoMessage((string)Application.Current.FindResource("Import_Cancelled"));

					toastService.Notify((string)Application.Current.FindResource("Import_Cancelled"));
				}

				catch (NotEnoughSpaceException ex)
				{
					dialogService.ShowMessageBox(
						(string)Application.Current.FindResource("Import_ErrorNotEnoughSpace"),
						(string)Application.Current.FindResource("errorDialogTitle"),
						MessageBoxButton.OK,
						MessageBoxImage.Error);
					errorLog.WriteException(ex);

					if (null != targetRecording)
					{
						RecordingViewModel recordingViewModel = FindRecordingVMForRecording(targetRecording);
						if (null != recordingViewModel)
						{
							recordingViewModel.DeleteFiles();
							RecordingsInternal.Remove(recordingViewModel);
						}
					}

					SelectedRecording = null;
					RaisePropertyChanged(() => RecordingsViewSource);

					string message = string.Format("{0}: {1}", (string)Application.Current.FindResource("Import_Failed"), (string)Application.Current.FindResource("Import_ErrorNotEnoughSpace"));
					errorLog.WriteInfoMessage(message);

					toastService.Notify((string)Application.Current.FindResource("Import_Failed"));
				}

				catch (Exception ex)
				{
					errorLog.WriteException(ex);

					RecordingViewModel recordingViewModel = FindRecordingVMForRecording(targetRecording);

					if (null != recordingViewModel)
					{
						recordingViewModel.DeleteFiles();
						RecordingsInternal.Remove(recordingViewModel);
					}

					SelectedRecording = null;
					RaisePropertyChanged(() => RecordingsViewSource);

					toastService.Notify((string)Application.Current.FindResource("Import_Failed"));

					throw;
				}
				finally
				{
					RaisePropertyChanged(() => IsImporting);
					CommandManager.InvalidateRequerySuggested();
				}
			}
		}

		private IRecordingImportJob CreateImportJob(bool deleteAfterImport, IImportedRecordingInfo recordingToImport)
		{
			bool createffmpegReports = Properties.Settings.Default.CreateFFMpegReports;
			if (recordingToImport is WASPRecordingInfo)
			{
				return new WASPRecordingImportJob(recordingToImport, recordingFileDir, createffmpegReports, deleteAfterImport);
			}
			else
			{
				return new Import.Lorvatra.RecordingImportJob(recordingToImport, recordingFileDir, createffmpegReports, deleteAfterImport);
			}
		}

		#region Import Job event handlers

		// Import job failed mean is a exception, reset the IsImporting properties, remove the recordingVM and display error in UI MessageBox
		private void importJob_JobFailed(object sender, AsynchronousJobFailedEventArgs e)
		{
			uiDispatcher.BeginInvoke(new Action(() =>
				{
					IRecordingImportJob importJob = (IRecordingImportJob)sender;


					string msg = e.Exception.Message;

					if (e.Exception is NotEnoughSpaceException)
					{
						msg = (string)Application.Current.FindResource("Import_ErrorNotEnoughSpace");
					}

					dialogService.ShowMessageBox(
						msg,
						(string)Application.Current.FindResource("errorDialogTitle"),
						MessageBoxButton.OK,
						MessageBoxImage.Error);

					RecordingViewModel recordingViewModel = FindRecordingVMForRecording(importJob.TargetRecording);

					if (null != recordingViewModel)
					{
						recordingViewModel.IsImporting = false;
						RecordingsInternal.Remove(recordingViewModel);
						recordingViewModel.DeleteFiles();
					}
					RaisePropertyChanged(() => RecordingsViewSource);


					string combinedMessage = string.Format("{0}: {1} - {2}", (string)Application.Current.FindResource("Import_Failed"), importJob.BaseName, msg);
					errorLog.WriteErrorMessage(combinedMessage);
					errorLog.WriteException(e.Exception);
				}
			)
			);
		}

		private void RecordingVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			RefreshCommands();
		}

		void importJob_JobCancelled(object sender, EventArgs e)
		{
			IRecordingImportJob localJob = (IRecordingImportJob)sender;

			if (null != localJob.TargetRecording)
			{
				uiDispatcher.BeginInvoke(new Action(() =>
					 {
						 RecordingViewModel recordingViewModel = FindRecordingVMForRecording(localJob.TargetRecording);

						 if (null != recordingViewModel)
						 {
							 recordingViewModel.IsImporting = false;
							 RecordingsInternal.Remove(recordingViewModel);

							 recordingViewModel.DeleteFiles();

							 SelectedRecording = null;
							 RaisePropertyChanged(() => RecordingsViewSource);
						 }

						 errorLog.WriteInfoMessage("{0} : {1}", (string)Application.Current.FindResource("Import_Cancelled"), localJob.BaseName);

						 toastService.Notify((string)Application.Current.FindResource("Import_Cancelled"));
					 }
				 )
				);
			}
		}

		void importJob_JobProgress(object sender, AsynchronousJobProgressArgs e)
		{
			// Get the progress args object and the import job object
			RecordingImportJobProcessArgs args = (RecordingImportJobProcessArgs)e;
			IRecordingImportJob localJob = (IRecordingImportJob)sender;
			uiDispatcher.BeginInvoke(new Action(() =>
				 {
					 RecordingViewModel recordingViewModel = FindRecordingVMForRecording(localJob.TargetRecording);

					 if (null != recordingViewModel)
					 {
						 recordingViewModel.OperationProgress = args.Percent;
					 }
				 }
			 )
			);
		}
		#endregion

		#endregion
	}
}
