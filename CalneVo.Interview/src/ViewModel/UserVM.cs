/*
 * Read-only wrapper over a User that exposes its permission flags. It combines them with a
 * recording's own state to decide what the user may do with that recording. For a null recording,
 * CanPlay, CanView and CanEdit return false. CanTakeOwnership and CanStopRecording still return
 * true for an administrator.
 */
using CalneVo.Interview.Data.Entities.Client.Portable.Models;

namespace CalneVo.Interview.ViewModel
{
    public class UserVM
    {
        private User user;


        public UserVM(User user)
        {
            this.user = user;
        }
        public User User
        {
            get { return this.user; }
        }

        public int Id
        {
            get { return this.user.Id; }
        }
        public string UserName
        {
            get { return this.user.UserName; }
        }
        public bool CanAdministrateSystem
        {
            get { return this.user.CanAdministrateSystem; }
        }
        public bool CanConfigureSystem
        {
            get { return this.user.CanConfigureSystem; }
        }
        public bool CanDeleteRecordings
        {
            get { return this.user.CanDeleteRecordings; }
        }
        public bool CanClaimRecordings
        {
            get { return this.user.CanClaimRecordings; }
        }
        public bool CanShareRecordings
        {
            get { return this.user.CanClaimRecordings; }
        }
        public bool CanStartStopWebRecording
        {
            get { return this.user.CanStartStopWebRecording; }
        }

        /// <summary>
        /// Administrators may take any recording. Users with the claim permission may take only
        /// anonymous ones.
        /// </summary>
        public bool CanTakeOwnership(RecordingViewModel rvm)
        {
            return this.CanAdministrateSystem || (this.CanClaimRecordings && rvm != null && rvm.IsAnonymous);
        }

        /// <summary>
        /// The owner may stop their own recording. Anyone else needs CanTakeOwnership, e.g. a
        /// claimer stopping an anonymous recording.
        /// </summary>
        public bool CanStopRecording(RecordingViewModel rvm)
        {
            return (rvm != null && rvm.OwnerID == this.Id) || CanTakeOwnership(rvm);
        }

        /// <summary>
        /// Starting and importing follow the same rule: administrator or claim permission.
        /// </summary>
        public bool CanStartRecording
        {
            get { return this.CanAdministrateSystem || this.CanClaimRecordings; }

        }
        public bool CanImportRecordings
        {
            get { return this.CanAdministrateSystem || this.CanClaimRecordings; }

        }

        /// <summary>
        /// These row-level checks defer entirely to the recording's availability flags, not to the
        /// user's permissions.
        /// </summary>
        internal bool CanPlay(RecordingViewModel recording)
        {
            return recording != null && recording.IsPlayable;
        }

        internal bool CanView(RecordingViewModel recording)
        {
            return recording != null && recording.IsViewable;
        }

        internal bool CanEdit(RecordingViewModel recording)
        {
            return recording != null && recording.IsEditable;
        }
    }
}
