/*
 * Backs a dialog for choosing a user as owner, with a "(no owner)" entry of ID -1 always listed
 * first. Administrators see every user passed in, while anyone else sees only their own entry, and
 * the current user is preselected when found. The OK command signals acceptance by setting
 * DialogResult to true.
 */
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using CalneVo.Interview.MVVM;
using CalneVo.Interview.Services;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace CalneVo.Interview.ViewModel
{
    public class StopAndAssignDialogVM : ObservableObject
    {
        private bool? dialogResult;
        public bool? DialogResult
        {
            get { return dialogResult; }
            set { dialogResult = value; RaisePropertyChanged(() => DialogResult); }
        }

        private ObservableCollection<LookupItem> users;
        public ObservableCollection<LookupItem> Users { get { return users; } set { users = value; RaisePropertyChanged(() => Users); } }

        private LookupItem selectedUser;
        public LookupItem SelectedUser { get { return selectedUser; } set { selectedUser = value; RaisePropertyChanged(() => SelectedUser); } }

        string title = "";
        public string Title
        {
            get { return title; }
            set { title = value; RaisePropertyChanged(() => Title); }
        }

        string message = "";
        public string Message
        {
            get { return message; }
            set { message = value; RaisePropertyChanged(() => Message); }
        }

        private bool allowAssign;
        public bool AllowAssign { get { return allowAssign; } private set { allowAssign = value; RaisePropertyChanged(() => AllowAssign); } }

        IDialogService dialogService;

        public StopAndAssignDialogVM(IDialogService _dialogService, IEnumerable<LookupItem> _users, UserVM _current, bool _allowAssign = false)
        {
            this.dialogService = _dialogService;
            this.AllowAssign = _allowAssign;

            this.Users = new ObservableCollection<LookupItem>();
            this.Users.Add(new LookupItem { Description = "(no owner)", ID = -1 });
            foreach (var item in _users)
            {
                // Example: a non-administrator with Id 5 given users 3, 5 and 7 gets the list "(no
                // owner)", 5, with 5 selected; if the current user is not among the users, nothing
                // is preselected.
                if (_current.CanAdministrateSystem || _current.Id == item.ID) Users.Add(item);
                if (_current.Id == item.ID) SelectedUser = item;
            }
        }

        public System.Windows.Input.ICommand DoOkCommand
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
                        // A selection is required only when assigning is allowed; because "(no
                        // owner)" is a real, non-null item, choosing it also enables OK.
                        return (!AllowAssign || SelectedUser != null);
                    });
            }
        }

    }
}
