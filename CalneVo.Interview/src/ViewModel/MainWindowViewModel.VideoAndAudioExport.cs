/*
 * Exports the selected recording to a file the user picks, either as video (one file, or chunks of
 * a set size) or as audio. Both paths ask for a destination, warn when it is on a FAT32 volume,
 * and create an export record. They then run an exporter with a cancellation token and a progress
 * reporter tied to RecordingBeingExported. A finally block deletes failed output, stores the final
 * status on the record, and clears the shared exportCanceller, RecordingBeingExported and
 * ExportStatus values so another export can start.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CalneVo.Interview.MVVM;
using CalneVo.Interview.Properties;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using CalneVo.Interview.VideoExport;
using CalneVo.Interview.AudioExport;
using ExportStatusValue = CalneVo.Interview.Data.Entities.Client.Portable.Models.ExportStatus;

namespace CalneVo.Interview.ViewModel
{
	public partial class MainWindowViewModel : ObservableObject, IDisposable
	{
		/// <summary>
		/// A chunkSizeMB of 0 writes one file and then checks it by hash; any other value takes the
		/// chunked path through ChunkedExport.
		/// </summary>
		async Task DoExport(ExportFileType targetFileType, int chunkSizeMB)
		{
			string fileName;
			// The "s" format gives a sortable timestamp, and its colons are stripped because
			// Windows file names cannot contain them.
			string baseName = $"Interview {selectedRecording.RecordingID} ({selectedRecording.DateRecordedLocal.ToString("s").Replace(":", "")})";
			baseName = Path.ChangeExtension(baseName, GetDefaultVideoExportExtension(targetFileType));
			string name = "";
			string baseName2 = "";
			string extension = "";
			fileName = "";
			this.HidePopup();
			bool cancelChunking;
			// Shows the save dialog again each time the user declines to overwrite existing chunk
			// files. An empty result from the dialog ends the loop.
			do
			{
				cancelChunking = false;
				// Prompt the user for destination file
				//
				baseName = await dialogService.ShowFileSaveDialogAsync("Save " + ((targetFileType == ExportFileType.MP3) ? "audio" : "video"), Path.GetFileName(baseName));

				if (!string.IsNullOrWhiteSpace(baseName))
				{
                    // For C:\out\clip.mp4 this gives baseName2 "C:\out\clip" (the prefix for chunk
                    // paths), name "clip" and extension ".mp4".
                    baseName2 = Path.ChangeExtension(baseName, null);
                    name = Path.GetFileNameWithoutExtension(baseName);
					extension = Path.GetExtension(baseName);
					if (chunkSizeMB != 0)
					{
                        // Matches earlier chunk output such as clip_001.mp4: an underscore, then
                        // exactly three characters, then the same extension.
                        if (Directory.GetFiles(Path.GetDirectoryName(baseName), $"{name}_???{extension}").Length > 0)
						{
							var warning = (string)Application.Current.FindResource("ChunkedFileNameCollisionWarning");
							var message = string.Format(warning, name, extension);
							// Any answer other than Yes sets cancelChunking, which sends the user
							// back to the dialog.
							cancelChunking = MessageBoxResult.Yes != dialogService.ShowMessageBox(message, "Confirm Save As",
								MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No);
						}
					}
				}
			} while (cancelChunking);	// retry with alternate filename

			if (!String.IsNullOrWhiteSpace(baseName))
			{
				// Reject file on FAT32 volume if it's too big
				//
				if (IsPathOnFAT32Volume(baseName))
				{
					errorLog.WriteWarningMessage("Export target {0} on FAT32 file system, 4 GB max file size ", baseName);
					// Declining returns before any export record, canceller or shared state is
					// created, so nothing needs cleaning up.
					if (MessageBoxResult.Yes != dialogService.ShowMessageBox(
						(string)Application.Current.FindResource("FAT32VolumeWarning"),
						"FAT32 file size limit",
						MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No))
					{
						errorLog.WriteInfoMessage("Export cancelled");
						return;
					}
				}

				errorLog.WriteInfoMessage("Exporting recording {0} to {1}", selectedRecording.RecordingID, baseName);

				var export = await this.CreateExportAsync(this.SelectedRecording, ExportMediaType.Video, targetFileType, baseName);
				var exportFilePath = GetExportMediaFilePath(export);
				// Starts as Completed; the finally block changes it to Failed or Cancelled.
				var status = ExportStatusValue.Completed;
                RecordingBeingExported = SelectedRecording;
                // The token source is stored on both the recording and the field, so the UI can
                // cancel through either one; both are cleared in finally.
                RecordingBeingExported.OperationCanceller = exportCanceller = new CancellationTokenSource();

				// The finally block reads state to decide which dialog to show, what status to
				// record, and whether to delete output.
				ExportStateEnum state = ExportStateEnum.Start;
				using (var exporter = this.CreateVideoExporter(
					Path.GetExtension(this.selectedRecording.VideoFile).ToLower(),
					targetFileType, this.selectedRecording.IsRemuxable, chunkSizeMB>0))
				{
                    bool hashesMatch = false;
                    try
					{
						state = ExportStateEnum.Exporting;
						ExportStatus = "Exporting";
						this.RaisePropertyChanged(() => this.IsExporting);

						// Duration is in ticks: 600,000,000 ticks / 10,000 = 60,000 ms. A null
						// duration gives 0.
						durationMS = (double)SelectedRecording.Duration.GetValueOrDefault() / TimeSpan.TicksPerMillisecond;
						if (chunkSizeMB == 0)
						{
							var progress = new Progress<int>(p => {
								RecordingBeingExported.OperationProgress = p;
							});
							fileName = baseName;
							await exporter.ExportVideoAsync(exportFilePath, fileName, true, durationMS, exportCanceller.Token, progress);
							SetFileAccessControl(fileName);

							// Validate the exported file. The validator takes care of its own retries
							//
							state = ExportStateEnum.Hashing;
							ExportStatus = "Validating";
							CommandManager.InvalidateRequerySuggested();
							// A false result leaves state Complete, but the finally block then
							// shows a hash-failure message and records Failed.
							hashesMatch = await exporter.ValidateExportAsync(fileName, exportCanceller.Token, progress);
						}
						else
						{
							// The as cast gives null when the exporter cannot chunk; the throw
							// then lands in the general catch as an Error.
							using (IChunkedVideoExporter chunkedExporter = exporter as IChunkedVideoExporter)
							{
								if (chunkedExporter == null)
									throw new Exception("Chunked export not implemented for this export type");
								if (SelectedRecording.Duration.GetValueOrDefault()==0)
									throw new Exception("Can't do chunked export of recording with zero duration");

								// The chunked path runs no hash check here, so it starts as
								// matched.
								hashesMatch = true;
								var progress = new Progress<int>(p => {
									RecordingBeingExported.OperationProgress = p;
								});
								// The first callback stores each chunk path it is given in
								// fileName, so cleanup deletes the last path reported. The second
								// callback applies access control to each chunk.
								fileCounter = await ChunkedExport.ExportChunksAsync(chunkedExporter, exportFilePath, baseName2, extension, chunkSizeMB,
									durationMS, exportCanceller.Token, progress, chunk => fileName = chunk, chunk => SetFileAccessControl(chunk));
							}
						}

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
					catch (Exception x)
					{
						state = ExportStateEnum.Error;
						errorLog.WriteException(x);
						ExportStatus = x.Message;
					}
					finally
					{
						// Cancelled leads to status Cancelled with no dialog; Error leads to a
						// dialog and Failed; Complete with a hash mismatch leads to a dialog and
						// Failed.
						if (state != ExportStateEnum.Cancelled)
						{
							if (state == ExportStateEnum.Error)
							{
								dialogService.ShowMessageBox(ExportStatus, "Export Failed",
									MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK);
								errorLog.WriteErrorMessage("Export failed");
								status = ExportStatusValue.Failed;
							}
							else if (!hashesMatch)
							{
								dialogService.ShowMessageBox(ExportStatus, "Export Hash Compare Failed",
									MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK);
								errorLog.WriteErrorMessage("Export Hash Compare Failed");
								status = ExportStatusValue.Failed;
							}
						}
						else
							status = ExportStatusValue.Cancelled;

						// Only the single path held in fileName is deleted. A delete failure is
						// logged and not rethrown, so the status update below still runs.
						if (state != ExportStateEnum.Complete)
						{
							errorLog.WriteInfoMessage("Deleting file " + fileName);
							try
							{
								File.Delete(fileName);
							}
							catch (Exception x)
							{
								errorLog.WriteCrash(x);
							}
						}

						await this.UpdateExportStatusAsync(export, status);

						ExportStatus = "";

						// Progress and canceller are reached through RecordingBeingExported, so
						// they must be cleared before it is set to null.
						RecordingBeingExported.OperationProgress = 0;
						RecordingBeingExported.OperationCanceller = exportCanceller = null;
						RecordingBeingExported = null;

						this.RaisePropertyChanged(() => this.IsExporting);
						CommandManager.InvalidateRequerySuggested();
					}
				}
			}
		}

		/// <summary>
		/// WAV gives a .wav file through WAVAudioExporter; every other type gives .wma through
		/// WMAAudioExporter2.
		/// </summary>
		async Task DoAudioExport(ExportFileType fileType)
		{
			string fileName = $"Interview {selectedRecording.RecordingID} ({selectedRecording.DateRecordedLocal.ToString("s").Replace(":", "")})";

			bool success = false;

			fileName = Path.ChangeExtension(fileName, (fileType == ExportFileType.WAV) ? "wav" : "wma");

			this.HidePopup();

			// Prompt the user for destination file
			//
			fileName = await dialogService.ShowFileSaveDialogAsync("Save audio", fileName);

			if (!String.IsNullOrWhiteSpace(fileName))
			{
				// Reject file on FAT32 volume if it's too big
				//
				if (IsPathOnFAT32Volume(fileName))
				{
					errorLog.WriteWarningMessage("Export target {0} on FAT32 file system, 4 GB max file size ", fileName);
					if (MessageBoxResult.Yes != dialogService.ShowMessageBox(
						(string)Application.Current.FindResource("FAT32VolumeWarning"),
						"FAT32 file size limit",
						MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No))
					{
						errorLog.WriteInfoMessage("Export cancelled");
						return;
					}
				}

				RecordingBeingExported = SelectedRecording;
				errorLog.WriteInfoMessage("Exporting audio from recording {0} to {1}", RecordingBeingExported.RecordingID, fileName);

				RecordingBeingExported.OperationCanceller = exportCanceller = new CancellationTokenSource();
				// Progress<int> captures the UI synchronization context here, so updates from the
				// background export run on the UI thread.
				var progress = new Progress<int>(p => {
					RecordingBeingExported.OperationProgress = p;
				});
				Task<int> exportTask = null;

				using (IAudioExporter audioExporter = (fileType == ExportFileType.WAV)
						? (IAudioExporter)new WAVAudioExporter(Settings.Default.CreateFFMpegReports) : (IAudioExporter)new WMAAudioExporter2(errorLog, Settings.Default.CreateFFMpegReports))
				{
					// Stays null if an exception happens before the record is created, so the
					// finally block skips the status update in that case.
					Export export = null;
					var status = ExportStatusValue.Completed;
					try
					{
						ExportStatus = "Exporting";
						this.RaisePropertyChanged(() => IsExporting);

						export = await this.CreateExportAsync(this.SelectedRecording, ExportMediaType.Video, fileType, fileName);
						var exportFilePath = GetExportMediaFilePath(export);
						// Reads the source's audio encoding, and the exporter is told whether that
						// encoding is LPCM.
						var audioInfo = await StreamBufferSrcInfo.StreamBufferSrcInfo.GetAudioInfoAsync(exportFilePath, default, errorLog);
						var hasLPCM = audioInfo.encoding == StreamBufferSrcInfo.AudioEncoding.LPCM;
						// ExportAudio is synchronous, so it runs on the thread pool to keep the UI
						// responsive. The task is kept so the finally block can see how it ended.
						exportTask = Task.Run(() => audioExporter.ExportAudio(hasLPCM, exportFilePath, fileName, exportCanceller.Token, progress));
						await exportTask;
						SetFileAccessControl(fileName);
						success = true;
						toastService.Notify("Export complete");
						errorLog.WriteInfoMessage("Export complete");
					}
					catch (OperationCanceledException)
					{
						toastService.Notify("Export cancelled");
						errorLog.WriteInfoMessage("Export cancelled");
						ExportStatus = "";
						status = ExportStatusValue.Cancelled;
					}
					catch (AudioExporterException x)
					{
						ExportStatus = x.Message;
						errorLog.WriteException(x);
						status = ExportStatusValue.Failed;
					}
					catch (Exception x)
					{
						ExportStatus = "Error";
						errorLog.WriteException(x);
						status = ExportStatusValue.Failed;
					}
					finally
					{
						// The failure dialog appears only when no cancellation was requested and
						// the task either never started or faulted.
						if (!exportCanceller.IsCancellationRequested)
						{
							// was error?
							if (exportTask == null || exportTask.IsFaulted)
							{
								dialogService.ShowMessageBox(ExportStatus, "Export Failed",
									MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK);
								errorLog.WriteErrorMessage("Export failed");
							}
						}

						// Any path that did not reach success deletes the target file, and errors
						// from the delete are ignored.
						if (!success)
						{
							errorLog.WriteInfoMessage("Deleting file " + fileName);
							try
							{
								File.Delete(fileName);
							}
							catch
							{
							}
						}
						if (export != null)
						{
							await this.UpdateExportStatusAsync(export, status);
						}

						ExportStatus = "";

						// This path resets ExportProgress, not the recording's OperationProgress,
						// before clearing the canceller and the recording.
						ExportProgress = 0;
						RecordingBeingExported.OperationCanceller = exportCanceller = null;
						RecordingBeingExported = null;

						this.RaisePropertyChanged(() => this.IsExporting);
						CommandManager.InvalidateRequerySuggested();
					}
				}
			}
			return;
		}
	}
}
