using System;
using System.DirectoryServices.ActiveDirectory;
using Microsoft.Win32.SafeHandles;
using System.Security;
using System.Security.Principal;
using System.Threading.Tasks;
using CalneVo.Interview.Data.Entities.Client.Portable.Models;
using CalneVo.Interview.Utility;
using ErrorLog;
using System.Net;
using System.Linq;

namespace CalneVo.Interview.Services.Security
{
    /// <summary>
    /// The AuthenticationService provides authentication and proxy services for accessing an authentication provider to authenticate and impersonate or authenticate the running user in the program.
    /// </summary>
    public class AuthenticationService : IAuthenticationService
    {
        /// <summary>
        /// A reference to the web service client.
        /// </summary>
        private IInterviewerWebServiceClient webClient = null;

        /// <summary>
        /// The credentials for the current user.
        /// </summary>
        private ICredentials runningUserCredentials = null;

        /// <summary>
        /// The application logger
        /// </summary>
        private ErrorLogger logger = null;

        /// <summary>
        /// Initializes the <see cref="AuthenticationService"/> class.
        /// </summary>
        /// <param name="_client">The web service client used to authenticate.</param>
        /// <param name="_runningUserCredentials">The credentials of the running user.</param>
        /// <param name="_logger">The application logger.</param>
        public AuthenticationService(IInterviewerWebServiceClient _client, ICredentials _runningUserCredentials, ErrorLogger _logger)
        {
            webClient = _client;
            runningUserCredentials = _runningUserCredentials;
            logger = _logger;
        }

        /// <summary>
        /// ImpersonateUser the specified user and create a new InterviewerPrincipal for that user.
        /// </summary>
        /// <param name="UserName">The user login to impersonate</param>
        /// <param name="Password">The password to login with</param>
        /// <returns>As of right now, this impersonation will always be for the windows/local context and an InterviewerPrincipal will always be returned.</returns>
        public async Task<InterviewerPrincipal> ImpersonateUser(string UserName, string Password)
        {
            // Credentials from any earlier user are cleared first, so a failed logon does not
            // leave them active.
            webClient.SetCredentials(null);
            SafeAccessTokenHandle tokenHandle = null;

            string domainName = "";
            string userName = "";
            if (UserName.Contains('\\'))
            {
                // some apps require to write - UserN@me or User_Name@nt_functionName forms.
                // we can handle this:
                string[] splits = UserName.Split('\\');
                domainName = splits[0];
                userName = splits[1];
            }
            else if (UserName.Contains('@'))
            {
                string[] splits = UserName.Split('@');
                userName = splits[0];
                domainName = splits[1];
            }
            else
            {
                try
                {
                    // If it is a domain forest environment, we need to resolve the full name.
                    Domain Domain = Domain.GetCurrentDomain();
                    domainName = Domain.Name;
                }
                catch
                {
                    // Not joined to a domain, so the logon is checked against local accounts.
                    domainName = Environment.MachineName;
                }

                userName = UserName;
            }

            logger.WriteDebugMessage("Impersonating user: {1}\\{0}", new object[] { userName, domainName });
            
            // A network logon only checks the password and returns a token without loading a
            // profile.
            await Task.Run(() => 
                SafeNativeMethods.LogonUser(
                                    userName,
                                    domainName,
                                    Password,
                                    (uint)SafeNativeMethods.LogonType.LOGON32_LOGON_NETWORK,
                                    (uint)SafeNativeMethods.LogonProvider.LOGON32_PROVIDER_DEFAULT,
                                    out tokenHandle));

            if (tokenHandle.IsInvalid)
            {
                throw new SecurityException("The user name or password is incorrect.");
            }
            webClient.SetCredentials(new NetworkCredential(userName, Password, domainName));
            // Pre-authentication is off for this first call so the server challenges for the new
            // credentials, and it is turned on again afterwards.
            webClient.SetPreAuthenticate(false);
            WindowsIdentity wi = new WindowsIdentity(tokenHandle.DangerousGetHandle());
            User u = await webClient.GetCurrentUserFromServer();
            webClient.SetPreAuthenticate(true);

            // The user the server sees must have the same SID as the local logon, or the sign-in
            // is rejected.
            if (u.SID != wi.User.ToString())
            {
                throw new SecurityException("User mismatch");
            }

            return new InterviewerPrincipal(new InterviewerIdentity(wi, u), u.Roles.Select(r => r.Name).ToArray());
        }

        public async Task<InterviewerPrincipal> AuthenticateRunningUserAsSystemAccountAsync()
        {
            webClient.SetCredentials(null);
            webClient.SetPreAuthenticate(false);
            // The running account's NTLM credentials for the server base address are used. Roles
            // are null here, so role checks go only through HasPermission.
            webClient.SetCredentials(runningUserCredentials.GetCredential(webClient.BaseAddress, "NTLM"));
            WindowsIdentity wi = WindowsIdentity.GetCurrent();
            User u = await webClient.GetCurrentUserFromServer();
            InterviewerPrincipal ip = new InterviewerPrincipal(new InterviewerIdentity(wi, u), null);
            webClient.SetPreAuthenticate(true);

            return ip;
        }

    }

    /// <summary>
    /// The AuthorizationService handles authorization for the current security principal. This is currently 
    /// just a pass-through to the current principal in the thread.
    /// </summary>
    public class AuthorizationService : IAuthorizationService
    {
        /// <summary>
        /// Determines whether the specified principal has permission to perform the requested action.
        /// </summary>
        /// <param name="permission">The permission.</param>
        /// <returns>
        /// <c>true</c> if [has permission] [the specified permission]; otherwise, <c>false</c>.
        /// </returns>
        public bool HasPermission(IPrincipal principal, string permission)
        {
            bool result = false;
            InterviewerPrincipal p = null;

            // A principal of any other type, or null, is denied every permission.
            if (principal is InterviewerPrincipal)
            {
                p = (InterviewerPrincipal)principal;
            }

            if (p != null)
            {
                return p.HasPermission(permission);
            }

            return result;
        }
    }
}
