/*
 * Wraps a Bookmark entity for display and editing. MediaTime and Description write straight
 * through to the entity and raise change notices, while CreatedOn and the edit and delete
 * permissions are read from it. The creator's name and the main view model are fixed when the
 * object is built.
 */
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using CalneVo.Interview.MVVM;
using System;

namespace CalneVo.Interview.ViewModel
{
    public class BookmarkViewModel : ObservableObject
    {

        public Bookmark BookmarkData { get; internal set; }

        public MainWindowViewModel MainVM { get; private set; }

        private string createdByName = "";

        /// <summary>
        /// Setting this field directly skips the change notice that the IsEditing property raises.
        /// </summary>
        public bool isEditing = false;

        public BookmarkViewModel(Bookmark bookmark, MainWindowViewModel mainVM, string createdByName)
        {
            BookmarkData = bookmark;
            MainVM = mainVM;
            // The private setter makes this the only place the name is set.
            CreatedByName = createdByName;
        }

        public long MediaTime
        {
            get { return BookmarkData.MediaTime; }
            // The wrapped entity is changed at once; this class keeps no copy to roll back to.
            set { BookmarkData.MediaTime = value; RaisePropertyChanged(() => MediaTime); }
        }

        public string Description
        {
            get { return BookmarkData.Description; }
            set { BookmarkData.Description = value; RaisePropertyChanged(() => Description); }
        }

        public string CreatedByName
        {
            get { return createdByName; }
            private set { createdByName = value; RaisePropertyChanged(() => CreatedByName); }
        }

        public DateTime CreatedOn
        {
            get { return BookmarkData.CreatedOn; }
        }

        public bool IsEditing
        {
            get { return isEditing; }
            set { isEditing = value; RaisePropertyChanged(() => IsEditing); }
        }

        /// <summary>
        /// Both permissions come straight from the entity's CanEdit and CanDelete flags.
        /// </summary>
        public bool IsEditable => BookmarkData.CanEdit;
        public bool IsDeletable => BookmarkData.CanDelete;
    }
}
