/*
 * Pairs the caller's Windows identity with the stored User record. The name and authentication
 * state come from Windows, while the permissions and ID come from the stored user. Disposing it
 * disposes the wrapped WindowsIdentity.
 */
using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using System;
using System.Linq;
using System.Security.Principal;

namespace CalneVo.Interview.Security
{
    /// <summary>
    /// The actual agent responsible for the call
    /// </summary>
    public class InterviewerIdentity : IIdentity, IDisposable
    {
        public WindowsIdentity WindowsIdentity { get; private set; }
        public User User { get; private set; }

        public InterviewerIdentity(WindowsIdentity identity, User user)
        {
            WindowsIdentity = identity;
            User = user;
        }

        public bool HasPermission(string permission)
        {
            // A system account holds every permission. Otherwise any role granting a permission
            // with exactly this name suffices, compared case-sensitively. User, its Roles and each
            // role's Permissions must be loaded.
            return User.SystemAccount || User.Roles.Where(r => HasPermission(r, permission)).ToList().Count > 0;
        }

        private static bool HasPermission(Role role, string permission)
        {
            return role.Permissions.Where(p => p.Name == permission).Count() > 0;
        }

        public string AuthenticationType
        {
            get
            {
                // A fixed label, not the underlying Windows authentication type.
                return "InterviewerIdentity";
            }
        }

        public bool IsAuthenticated
        {
            get
            {
                return WindowsIdentity.IsAuthenticated;
            }
        }

        public string Name
        {
            get
            {
                return WindowsIdentity.Name;
            }
        }

        public string Sid
        {
            get
            {
                // Computed from the Windows identity on each read, not taken from the stored User.
                return Utility.ActiveDirectoryHelper.GetSid(WindowsIdentity);
            }
        }

        public int ID
        {
            get
            {
                // The stored user's key, not a Windows value.
                return this.User.Id;
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Implement interface
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        private bool disposed;
        void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    WindowsIdentity.Dispose();
                }
            }
        }

        #endregion
    }
}
