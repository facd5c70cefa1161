using System;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using System.Security.Principal;
using System.Linq;

namespace CalneVo.Interview.Services.Security
{
    /// <summary>
    /// The InterviewerIdentity provides a custom identity for recording information about users.
    /// </summary>
    public class InterviewerIdentity : IIdentity, IDisposable
    {
        public WindowsIdentity WindowsIdentity { get; private set; }
        public User User { get; private set; }

        /// <summary>
        /// Dispose of this identity also disposes the WindowsIdentity that is passed in.
        /// </summary>
        public InterviewerIdentity(WindowsIdentity identity, User user)
        {
            this.WindowsIdentity = identity;
            User = user;
        }

        private bool disposed = false;
        private void Dispose(bool disposing)
        {
            // The disposed flag is never set, so calling Dispose again disposes the
            // WindowsIdentity again.
            if (!disposed)
            {
                if (disposing)
                {
                    WindowsIdentity.Dispose();
                }
            }
        }

        public bool HasPermission(string permission)
        {
            // True if any of the user's roles grants a permission with exactly this name; the name
            // comparison is case-sensitive.
            return User.Roles.Where(r => HasPermission(r, permission)).ToList().Count > 0;
        }



        private static bool HasPermission(Role role, string permission)
        {
            return role.Permissions.Where(p => p.Name == permission).Count() > 0;
        }

        #region IIdentity Members

        public string AuthenticationType
        {
            get { return @"InterviewerIdentity"; }
        }

        public bool IsAuthenticated
        {
            // Authentication state, Name and Sid all come from the Windows identity, not from the
            // server's User.
            get { return WindowsIdentity.IsAuthenticated; }
        }

        public string Name
        {
            get { return WindowsIdentity.Name; }
        }

        public string Sid
        {
            get { return WindowsIdentity.User.ToString(); }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }

    /// <summary>
    /// The InterviewerPrincipal extends the Generic Principal and provides a method for checking permissions on the principal.
    /// </summary>
    public class InterviewerPrincipal : System.Security.Principal.GenericPrincipal
    {
        /// <summary>
        /// Initializes the <see cref="InterviewerPrincipal"/> class.
        /// </summary>
        /// <param name="identity">The identity of the user the principal represents.</param>
        /// <param name="roles">The list of roles for the principal.</param>
        public InterviewerPrincipal(InterviewerIdentity identity, string[] roles)
            : base(identity, roles)
        {
        }

        public bool HasPermission(string permission)
        {
            // The identity is always an InterviewerIdentity, because the constructor only accepts
            // that type.
            return ((InterviewerIdentity)this.Identity).HasPermission(permission);
        }
    }
}
