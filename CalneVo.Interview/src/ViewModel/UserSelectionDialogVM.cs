/*
 * Backs a single-choice dialog for assigning ownership of one or more recordings to a user picked
 * from the given list. Users are copied in order into an observable collection with nothing
 * preselected, and the command sets DialogResult to true once a user is chosen.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

using CalneVo.Interview.MVVM;
using CalneVo.Interview.Services; 

using CalneVo.Interview.Data.Entities.Client.Portable.Models;

namespace CalneVo.Interview.ViewModel
{
    public class UserSelectionDialogVM : ObservableObject
    {
        private bool? dialogResult;
        public bool? DialogResult
        {
            get { return dialogResult; }
            set { dialogResult = value; RaisePropertyChanged(() => DialogResult); }
        }

        private ObservableCollection<LookupItem> users;
        public ObservableCollection<LookupItem> Users { get { return users; } set { users = value;  RaisePropertyChanged(() => Users); } }

        private LookupItem selectedUser;
        public LookupItem SelectedUser { get { return selectedUser; } set { selectedUser = value; RaisePropertyChanged(() => SelectedUser); } }

        string title = "";
        public string Title
        {
            get { return title; }
            private set { title = value; RaisePropertyChanged(() => Title); }
        }

        IDialogService dialogService;

        public UserSelectionDialogVM(IDialogService _dialogService, int recordingCount, IEnumerable<LookupItem> _users)
        {
            this.dialogService = _dialogService;

            this.Users = new ObservableCollection<LookupItem>();
            foreach (var item in _users)
            {
                this.Users.Add(item);
            }

            // Example: a count of 2 gives "Assign Ownership (2 Recordings)", while 1 or less keeps
            // the singular "Recording".
            Title = string.Format("Assign Ownership ({0} Recording" + (recordingCount > 1 ? "s)" : ")"), recordingCount.ToString());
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
                        // Disabled until SelectedUser is set; unlike the stop-and-assign dialog
                        // this list has no "(no owner)" entry, so an actual user from the given
                        // list must be picked.
                        return (SelectedUser != null);
                    });
            }
        }
    }
}
