/*
 * Declares the contract for every prompt the application shows. Message boxes return the
 * MessageBoxResult of the chosen button. Dialogs driven by view models mostly return a nullable
 * bool, the same shape as Window.DialogResult. The file and folder pickers return the chosen path
 * as a string through a Task.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CalneVo.Interview.ViewModel;

namespace CalneVo.Interview.Services
{
    /// <summary>
    /// Displays message boxes and dialogs.
    /// </summary>
    public interface IDialogService
    {
        MessageBoxResult ShowMessageBox(string message);
        MessageBoxResult ShowMessageBox(string message, string caption);
        MessageBoxResult ShowMessageBox(string message, string caption, MessageBoxButton button);
        /// <summary>
        /// When defaultResult is left out it is MessageBoxResult.None.
        /// </summary>
        MessageBoxResult ShowMessageBox(string message, string caption, MessageBoxButton buttons, MessageBoxImage image, MessageBoxResult defaultResult = MessageBoxResult.None);
        bool? ShowSettingsDialog();
        Task<string> ShowFileSaveDialogAsync(string dlgTitle, string path);
        Task<string> ShowFolderBrowserDialogAsync(string dlgTitle, string path);
        void ShowAuthenticationCodeDialog();
        bool? ShowImportDialog(ImportDialogVM vm);
        bool? ShowUserSelectionDialog(UserSelectionDialogVM vm);
        bool? ShowMultiselectThreeStateDialog(UserMultiselectDialogVM vm);
        bool? ShowAuditLogDialog(AuditLogViewModel vm);
        /// <summary>
        /// This returns a plain bool, unlike the other view-model dialogs, so callers get no null
        /// third state.
        /// </summary>
        bool ShowStopAndAssignDialog(StopAndAssignDialogVM vm);
        bool ShowModalDialog(Window dlg, object vm);
        void CancelModalDialog();
        void OpenDefaultBrowserAsInteractiveUser(Uri uri);
    }
}
