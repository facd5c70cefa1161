/*
 * Backs a sharing dialog that lists the given users and titles itself with the number of
 * recordings being shared. The users are copied into a new observable collection in the order
 * given. This class keeps no selection of its own, and its command only sets DialogResult to true.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

using CalneVo.Interview.MVVM;
using CalneVo.Interview.Services; 

using CalneVo.Interview.Data.Entities.Client.Portable.Models;

namespace CalneVo.Interview.ViewModel
{
    public class UserMultiselectDialogVM : ObservableObject
    {
        private bool? dialogResult;
        public bool? DialogResult
        {
            get { return dialogResult; }
            set { dialogResult = value; RaisePropertyChanged(() => DialogResult); }
        }

        private ObservableCollection<LookupItem> availableUsers;
        public ObservableCollection<LookupItem> AvailableUsers { get { return availableUsers; } set { availableUsers = value;  RaisePropertyChanged(() => AvailableUsers); } }

        string title = "";
        public string Title
        {
            get { return title; }
            private set { title = value; RaisePropertyChanged(() => Title); }
        }

        IDialogService dialogService;

        public UserMultiselectDialogVM(IDialogService dialogService, int recordingCount, IEnumerable<LookupItem> users)
        {
            this.dialogService = dialogService;

            this.AvailableUsers = new ObservableCollection<LookupItem>();
            foreach (var item in users)
            {
                this.AvailableUsers.Add(item);
            }

            // Pluralises only for counts above one: 1 gives "Sharing (1 Recording)", 3 gives
            // "Sharing (3 Recordings)", and 0 gives "Sharing (0 Recording)".
            Title = string.Format("Sharing ({0} Recording" + (recordingCount > 1 ? "s)" : ")"), recordingCount.ToString());
        }

        public System.Windows.Input.ICommand DoUserSelectionCommand
        {
            get
            {
                return new RelayCommand(
                    () => // Command
                    {
                        DialogResult = true;
                    },
                    () => // CanExecute
                    {
                        // Always enabled; nothing here checks which users, if any, were picked.
                        return true;
                    });
            }
        }
    }
}
