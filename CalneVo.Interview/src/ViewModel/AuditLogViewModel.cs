/*
 * Loads the audit trail as display rows and exports the server's audit report to a CSV file.
 * Traces come from a query function, which is the web client's GetTracesAsync unless one is passed
 * in. They are sorted newest first, mapped to LogEntryViewModel rows, and loaded once by running
 * RefreshCommand in the constructor. TraceExtensions turns a trace's JSON payload and event
 * keywords into a user name and an event-type name.
 */
using Newtonsoft.Json;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using CalneVo.Interview.MVVM;
using CalneVo.Interview.MVVM.Async;
using CalneVo.Interview.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace CalneVo.Interview.ViewModel
{
    public class AuditLogViewModel : ObservableObject
    {
        public IInterviewerWebServiceClient WebClient { get; private set; }
        public IDialogService DialogService { get; set; }

        private ReadOnlyCollection<Trace> logEntries;
        public ReadOnlyCollection<Trace> LogEntries
        {
            get { return logEntries; }
            private set { logEntries = value; RaisePropertyChanged(() => LogEntries); }
        }

        public IAsyncCommand RefreshCommand { get; private set; }

        public ICommand ExportCommand
        {
            // Each read of this property builds a new command.
            get { return new RelayCommand(async () => await DownloadAndSaveAuditReport()); }
        }

        private async Task DownloadAndSaveAuditReport()
        {
            // After this await the method may carry on off the UI thread, so the download and the
            // file write can run on a pool thread.
            string destPath = await DialogService.ShowFileSaveDialogAsync("Save audit log report", "AuditLog.csv")
                .ConfigureAwait(continueOnCapturedContext: false);

            if (destPath == String.Empty) return; // User aborted the save dialog.

            var stream = await WebClient.GetStreamAsync("Report/Audit");

            // FileMode.Create overwrites any existing file at the chosen path.
            using (var fs = new FileStream(destPath, FileMode.Create))
            {
                await stream.CopyToAsync(fs);
            }
        }

        public AuditLogViewModel(IInterviewerWebServiceClient webClient, Func<Task<IEnumerable<Trace>>> queryFunc = null)
        {
            WebClient = webClient;
            // A caller-supplied query replaces the web call.
            queryFunc ??= DefaultQueryFunc;

            RefreshCommand = new AsyncCommand<ReadOnlyCollection<LogEntryViewModel>>(
                async () => new ReadOnlyCollection<LogEntryViewModel>(
                    (from t in (await queryFunc()).OrderByDescending(t => t.Timestamp)
                     select new LogEntryViewModel
                     {
                         Timestamp = t.Timestamp,
                         UserName = t.GetUserName(),
                         EventType = t.GetEventType(),
                         Description = t.FormattedMessage
                     }).ToList()));

            // Loads the entries once at construction, so the first list arrives without a user
            // refresh.
            RefreshCommand.Execute(null);
        }

        private async Task<IEnumerable<Trace>> DefaultQueryFunc()
        {
            return await WebClient.GetTracesAsync();
        }
    }

    public static class TraceExtensions
    {
        public static string GetUserName(this Trace trace)
        {
            // Only UserName is read from the JSON payload; a payload without it yields "N/A".
            var payload = JsonConvert.DeserializeObject<Payload>(trace.Payload);
            return payload.UserName ?? "N/A";
        }

        public static string GetEventType(this Trace trace)
        {
            // The enum has no Flags attribute, so 4 prints as "Action", while a combination such
            // as 6 matches no member and prints as "6".
            return ((EventType)trace.EventKeywords).ToString();
        }

        private class Payload
        {
            public string UserName { get; set; }
        }

        public enum EventType
        {
            /// <summary>
            /// Each value is a separate bit, matching single trace keyword bits.
            /// </summary>
            System = 1,
            Security = 2,
            Action = 4,
            Administration = 8
        }
    }
}
