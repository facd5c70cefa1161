/*
 * Decides which application roles a Windows-authenticated caller holds and turns that into an
 * InterviewerPrincipal. AuthenticateUserLogin splits the identity name and loads the stored user
 * by SID. For each stored role it then asks CheckGroupMembership whether the caller is in that
 * role's Windows group. CheckGroupMembership opens machine or domain PrincipalContexts, resolves
 * the user and group principals, and runs the membership checkers enabled by the AuthMethods bit
 * mask. Role differences are marked with tracking states and saved through the unit of work, then
 * the user is reloaded; AuthenticateUser skips the group checks and only reads the stored user.
 * The checker list and the two static settings are shared by all instances and read once, when the
 * type is first used.
 */
using Common.Logging;
using CalneVo.Interview.Security.Interface;
using CalneVo.Interview.Data.Entities.Service.Net45.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Http.Filters;
using CalneVo.Interview.Data.Service.Persistence.UnitsOfWork;

namespace CalneVo.Interview.Security
{
    //http://stackoverflow.com/questions/3018099/connection-string-with-trusted-connection-yes-but-different-username

    /// <summary>
    /// WHO are you? Provider of Principal and Identity information (eg for roles).
    /// </summary>
    public class AuthenticationService : IAuthenticationService
    {
        private ILog logger;
        private const string logCategoryAuth = "Auth";

        /// <summary>
        /// Names are logged by casting a checker's list index to this enum, so the order here must
        /// match the order of the checkers list.
        /// </summary>
        public enum MembershipCheck
        {
            IsInRole, // RECOMMENDED - uses TokenGroups, always includes indirect and primary group, fast (does a registry read)
            GetAuthorizationGroupsLocalOnly, // uses TokenGroups. -- lookup computer via PrincipalContext.ContextType.Machine, no need for LDAP query. RECOMMENDED
            GetMembers, // uses DirectorySearcher, inefficient (LDAP read), has to get complete members list for group, beware large groups
            IsMemberOf, // memberOf approach is recursive and inefficient, and only works with direct members (no transitive membership)
            GetGroups, // memberOf - see above. don't use (this is a member function of the user principal acting on other results)
            GetAuthorizationGroups, // either IsMemberOf or GetAuthorizationGroupsLocalOnly depending on user context, RECOMMENDED
        }

        /// <summary>
        /// Common signature so every check can sit in one list; each implementation uses only the
        /// arguments it needs and ignores the rest.
        /// </summary>
        public delegate bool MembershipCheckDelegate(PrincipalContext userCtxt, WindowsPrincipal principal,
            UserPrincipal user, GroupPrincipal group);

        /// <summary>
        /// Bit c of authMethods enables the entry at index c, and IsUserMemberOfGroup tries enabled
        /// entries in list order. Reordering or inserting entries changes what existing AuthMethods
        /// values select.
        /// </summary>
        public static List<MembershipCheckDelegate> checkers = new List<MembershipCheckDelegate>
        {
            IsInRole,
            GetAuthorizationGroupsLocalOnly,
            GetMembers,
            IsMemberOf,
            GetGroups,
            GetAuthorizationGroups,
        };

        private static int authMethods;
        /// <summary>
        /// When true, the first checker that reports membership ends the search for that group.
        /// </summary>
        private static bool authShortCircuit;

        static AuthenticationService()
        {
            int methods;
            // A missing or non-integer AuthMethods falls back to 0x03, which enables bits 0 and 1:
            // IsInRole and GetAuthorizationGroupsLocalOnly. A value of 0 enables nothing, so every
            // membership check returns false.
            authMethods = int.TryParse(ConfigurationManager.AppSettings["AuthMethods"], out methods) ? methods : 0x03;
            bool shortCircuit;
            // A missing or unparsable AuthShortCircuit defaults to true.
            authShortCircuit = bool.TryParse(ConfigurationManager.AppSettings["AuthShortCircuit"], out shortCircuit) ? shortCircuit : true;
        }

        public AuthenticationService(ILog logger)
        {
            this.logger = LogManager.GetLogger(logCategoryAuth);
        }

        public static bool
        GetMembers(PrincipalContext userCtxt, WindowsPrincipal principal,
            UserPrincipal user, GroupPrincipal group)
        {
            // Passing true expands nested groups recursively, so members reached through a nested
            // group also count.
            return group.GetMembers(true).Contains(user);
        }

        public static bool
        IsMemberOf(PrincipalContext userCtxt, WindowsPrincipal principal,
            UserPrincipal user, GroupPrincipal group)
        {
            return user.IsMemberOf(group);
        }

        public static bool
        IsInRole(PrincipalContext userCtxt, WindowsPrincipal principal,
            UserPrincipal user, GroupPrincipal group)
        {
            // Compares by SID against the groups in the caller's Windows token; the user and group
            // principals only serve to supply the group SID.
            return principal.IsInRole(group.Sid);
        }

        public static bool
        GetGroups(PrincipalContext userCtxt, WindowsPrincipal principal,
            UserPrincipal user, GroupPrincipal group)
        {
            return user.GetGroups().Contains(group);
        }

        public static bool
        GetAuthorizationGroups(PrincipalContext userCtxt, WindowsPrincipal principal,
            UserPrincipal user, GroupPrincipal group)
        {
            return user.GetAuthorizationGroups().Contains(group);
        }

        public static bool
        GetAuthorizationGroupsLocalOnly(PrincipalContext userCtxt, WindowsPrincipal principal,
            UserPrincipal user, GroupPrincipal group)
        {
            // Returns false without querying when the user context is not a machine context, so
            // for domain users this checker never reports membership.
            return userCtxt.ContextType == ContextType.Machine && user.GetAuthorizationGroups().Contains(group);
        }

        /// <summary>
        /// Returns false without opening any context when the role has no group name. Both contexts
        /// are disposed when the check ends; the user context can be the group context itself,
        /// since GetUserContext may hand that one back.
        /// </summary>
        private bool
        CheckGroupMembership(WindowsPrincipal principal, string userDomainName, string userName,
            string grpDomainName, string grpName)
        {
            // Null group values are logged as "<null>"; argument 4 is the account the process runs
            // as, which can differ from the user being checked.
            logger.DebugFormat("CheckGroupMembership as running account {4}: domainName={0}, username={1}, grpDomainName={2}, grpName={3}",
                userDomainName, userName, grpDomainName != null ? grpDomainName : "<null>", grpName != null ? grpName : "<null>", WindowsIdentity.GetCurrent().Name);

            bool success = false;

            if (grpName != null)
            {
                using (PrincipalContext grpCtxt = GetGroupContext(grpDomainName))
                using (PrincipalContext userCtxt = GetUserContext(userDomainName, grpCtxt))
                {
                    success = IsUserMemberOfGroup(principal, userName, grpName, grpCtxt, userCtxt);
                    // A machine-level group is shown with "." as its domain.
                    logger.InfoFormat("User '{0}\\{1}' is {2} a member of group '{3}\\{4}'",
                        userCtxt.Name, userName, success ? "" : "not",
                        grpCtxt.ContextType == ContextType.Domain ? grpCtxt.Name : ".",
                        grpName);
                }
            }

            return success;
        }

        /// <summary>
        /// Returns null when neither the search nor the FindByIdentity fallback finds the account.
        /// </summary>
        private UserPrincipal
        FindUserByIdentity(PrincipalContext userContext, string userName)
        {
            UserPrincipal userPrincipal = new UserPrincipal(userContext);

            logger.Debug("Getting user principal via PrincipalSearcher");

            UserPrincipal qbePrincipal;
            // In a domain context the query-by-example filters on SamAccountName and FindOne takes
            // the first match.
            if (userContext.ContextType != ContextType.Machine)
            {
                userPrincipal.SamAccountName = userName;
                using (PrincipalSearcher search = new PrincipalSearcher(userPrincipal))
                {
                    qbePrincipal = search.FindOne() as UserPrincipal;
                }
            }
            else
            {
                using (PrincipalSearcher search = new PrincipalSearcher(userPrincipal))
                {
                    // In a machine context no filter property is set, so FindAll enumerates every
                    // local user and the name is compared case-insensitively in memory.
                    qbePrincipal = search.FindAll().FirstOrDefault(x => x.SamAccountName.Equals(userName, StringComparison.InvariantCultureIgnoreCase)) as UserPrincipal;
                }
            }

            // Falls back to FindByIdentity, which can itself return null.
            if (qbePrincipal == null)
            {
                logger.Debug("Could not get user principal via PrincipalSearcher, trying FindByIdentity");
                qbePrincipal = UserPrincipal.FindByIdentity(userContext, userName);
            }

            return qbePrincipal;
        }

        /// <summary>
        /// Same lookup sequence as FindUserByIdentity, applied to groups: search by example first,
        /// then FindByIdentity, and null if both find nothing.
        /// </summary>
        private GroupPrincipal
        FindGroupByIdentity(PrincipalContext groupContext, string groupName)
        {
            GroupPrincipal groupPrincipal = new GroupPrincipal(groupContext);

            logger.Debug("Getting group principal via PrincipalSearcher");

            GroupPrincipal qbePrincipal;
            if (groupContext.ContextType != ContextType.Machine)
            {
                groupPrincipal.SamAccountName = groupName;
                using (PrincipalSearcher search = new PrincipalSearcher(groupPrincipal))
                {
                    qbePrincipal = search.FindOne() as GroupPrincipal;
                }
            }
            else
            {
                using (PrincipalSearcher search = new PrincipalSearcher(groupPrincipal))
                {
                    qbePrincipal = search.FindAll().FirstOrDefault(x => x.SamAccountName.Equals(groupName, StringComparison.InvariantCultureIgnoreCase)) as GroupPrincipal;
                }
            }

            if (qbePrincipal == null)
            {
                logger.Debug("Could not get group principal via PrincipalSearcher, trying FindByIdentity");
                qbePrincipal = GroupPrincipal.FindByIdentity(groupContext, groupName);
            }

            return qbePrincipal;
        }



        /// <summary>
        /// Returns false when the user or group cannot be resolved, or when no checker bit is set.
        /// Otherwise the result is the OR of every enabled checker that completed; a checker that
        /// throws is logged and counted as no answer rather than as false.
        /// </summary>
        private bool
        IsUserMemberOfGroup(WindowsPrincipal principal, string userName, string grpName, PrincipalContext grpCtxt, PrincipalContext userCtxt)
        {
            bool success = false;
            bool? checkerResult = null;
            DateTime start;
            TimeSpan elapsed;

            using (UserPrincipal user = FindUserByIdentity(userCtxt, userName))
            {
                if (user != null)
                {
                    using (GroupPrincipal group = FindGroupByIdentity(grpCtxt, grpName))
                    {
                        if (group != null)
                        {
                            for(int c=0; c<checkers.Count; c++)
                            { 
                                // Example: authMethods = 0x05 runs index 0 (IsInRole) and index 2
                                // (GetMembers) and skips the rest; bits above the list length
                                // select nothing.
                                if( (authMethods & (0x01 << c)) > 0 )
                                {
                                    // Reset so that a throwing checker does not reuse the previous
                                    // checker's result.
                                    checkerResult = null;
                                    start = DateTime.Now;
                                    try
                                    {
                                        checkerResult = checkers[c].Invoke(userCtxt, principal, user, group);

                                        elapsed = DateTime.Now.Subtract(start);

                                        logger.DebugFormat("Checked group membership with method {0}: result = {1}, elapsed = {2:f2} sec",
                                            ((MembershipCheck)c).ToString(), checkerResult, elapsed.TotalSeconds);
                                    }
                                    catch (Exception ex)
                                    {
                                        logger.DebugFormat("Checked group membership with method {0}: result = EXCEPTION: {1}",
                                            ((MembershipCheck)c).ToString(), ex.Message);
                                    }

                                    if (checkerResult != null)
                                    {
                                        success = success || checkerResult.Value;
                                    }

                                    // With short-circuit off, every enabled checker still runs,
                                    // which only adds timing and result logging; the final answer
                                    // is the same OR.
                                    if (authShortCircuit && success)
                                    {
                                        return success;
                                    }
                                }
                            }
                            return success;
                        }
                    }
                    logger.Debug("Could not get group principal");
                    return false;
                }
                logger.Debug("Could not get user principal");
                return false;
            }
        }

        /// <summary>
        /// Chooses the context to look the user up in, reusing the group context when it already
        /// points at the same machine or domain. Null, "." and this machine's name all mean a local
        /// account.
        /// </summary>
        private PrincipalContext
        GetUserContext(string userDomainName, PrincipalContext grpCtxt)
        {
            PrincipalContext userCtxt;
            if (userDomainName == null || userDomainName == "." ||
                userDomainName.Equals(Environment.MachineName, StringComparison.InvariantCultureIgnoreCase))
            {
                if (grpCtxt.ContextType != ContextType.Machine)
                {
                    userCtxt = new PrincipalContext(ContextType.Machine);
                }
                else
                {
                    userCtxt = grpCtxt;
                }
            }
            else
            {
                // The domain name is compared case-insensitively with the group context's Name; a
                // mismatch, or a machine group context, opens a separate domain context.
                if (grpCtxt.ContextType != ContextType.Domain ||
                    !userDomainName.Equals(grpCtxt.Name, StringComparison.InvariantCultureIgnoreCase))
                {
                    userCtxt = new PrincipalContext(ContextType.Domain, userDomainName);
                }
                else
                {
                    userCtxt = grpCtxt;
                }
            }

            return userCtxt;
        }

        /// <summary>
        /// A null or empty domain means a group on this machine; anything else is taken as a domain
        /// name.
        /// </summary>
        private PrincipalContext
        GetGroupContext(string grpDomainName)
        {
            PrincipalContext grpCtxt;
            if (string.IsNullOrEmpty(grpDomainName))
            {
                grpCtxt = new PrincipalContext(ContextType.Machine);
            }
            else
            {
                grpCtxt = new PrincipalContext(ContextType.Domain, grpDomainName);
            }

            return grpCtxt;
        }

        private void
        SplitIdentityName(string idName, out string domainName, out string userName)
        {
            if (idName.Contains('\\'))
            {
                string[] idParts = idName.Split('\\');
                domainName = idParts[0];
                userName = idParts[1];
            }
            else
            {
                try
                {
                    System.DirectoryServices.ActiveDirectory.Domain domain = System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain();
                    domainName = domain.Name;
                }
                catch
                {
                    domainName = Environment.MachineName;
                }

                userName = idName;
            }
        }

        /// <summary>
        /// WHAT are you allowed to do?  Provider of Permissions.
        /// Populate resulting Principal's Roles and Permissions
        /// </summary>
        public async Task<(IPrincipal, AuthenticateResult)>
        AuthenticateUser(HttpAuthenticationContext context, IInterviewerUnitOfWork unitOfWork, WindowsPrincipal principal)
        {
            // Get user name and domain from the identity
            string domainName = "";
            string userName = "";
            // No group checks run here: the result depends only on a stored user with this SID, so
            // the roles are those saved at the last login.
            SplitIdentityName(principal.Identity.Name, out domainName, out userName);

            User localUser = null;
            string sid = Utility.ActiveDirectoryHelper.GetSid((WindowsIdentity)principal.Identity);

            // Local accounts are stored with a null domain, so lookups pass null for them.
            localUser = await unitOfWork.UserRepository.GetUserPermissions(sid, isLocal(domainName) ? null : domainName);

            if(localUser == null)
            {
                return (null, AuthenticateResult.Failure_Unknown);
            }

            // Role names go to the GenericPrincipal base for IsInRole, while permission checks go
            // through the stored User on the identity.
            return (new InterviewerPrincipal(
                    new InterviewerIdentity(principal.Identity as WindowsIdentity, localUser),
                    localUser.Roles.Select(r => r.Name).ToArray()),
                    AuthenticateResult.Success_Normal);
        }

        /// <summary>
        /// Reconciles the caller's stored roles with current Windows group membership and saves any
        /// change. Success requires at least one role whose group the caller belongs to. A stored
        /// LocalSystem account is accepted with its stored roles and reported as elevated.
        /// </summary>
        public async Task<(IPrincipal, AuthenticateResult)>
        AuthenticateUserLogin(HttpAuthenticationContext context, IInterviewerUnitOfWork unitOfWork, WindowsPrincipal principal, bool allowImplicitNTLM)
        {
            if (!allowImplicitNTLM)
            {
                // only allow the explicit request to "login" to be satisfied.
                // If it's not from the login call (which doesn't have the dt query param), refuse to check NTLM...
                var whatsThis = context.ActionContext.Request.GetQueryNameValuePairs().Where(p => p.Key == "dt").FirstOrDefault();
                DateTime dt;
                if (DateTime.TryParse(whatsThis.Value, out dt) && DateTime.Now - dt < new TimeSpan(0, 0, 5))
                {
                    return (null, AuthenticateResult.Anonymous);
                }
            }

            // Get user name and domain from the identity
            string domainName = "";
            string userName = "";
            SplitIdentityName(principal.Identity.Name, out domainName, out userName);

            logger.Info("Authenticating user login: " + domainName + "\\" + userName);

            // If user is in the database and is not the system service account, 
            // then update the roles - no more checking
            bool bIsNewUser = false;
            List<Role> roles;
            User user = null;

            string sid = Utility.ActiveDirectoryHelper.GetSid((WindowsIdentity)principal.Identity);

            user = await unitOfWork.UserRepository.GetUserPermissions(sid, isLocal(domainName) ? null : domainName);
            if (user != null)
            {
                // S-1-5-18 is the well-known LocalSystem SID; its stored roles are returned
                // without any group check.
                if (sid.Equals(@"S-1-5-18") /*LocalSystem*/)
                {
                    // don't change LocalSystem roles
                    logger.Debug("User is system account, already in users table");
                    return (new InterviewerPrincipal(
                        new InterviewerIdentity(principal.Identity as WindowsIdentity, user),
                        user.Roles.Select(r => r.Name).ToArray()),
                        AuthenticateResult.Success_Elevated);
                }

                logger.Debug("Non-system user is already in users table");
                // The stored role list is edited in place, and these entities are what Update
                // later saves.
                roles = user.Roles;
            }
            else
            {
                logger.Debug("New user, not found in users table");
                bIsNewUser = true;
                roles = new List<Role>();
            }

            // re-check users roles against current data
            // to do this, re-apply all roles and make changes if necessary
            logger.Debug("Getting roles");
            // Every role in the table gets its own group lookup, so login time grows with the
            // number of roles and enabled checkers.
            var allRoles = await unitOfWork.RoleRepository.GetRoles();
            bool bChanged = false;
            bool bIsAuth = false;

            foreach (Role refRole in allRoles)
            {
                logger.Info("Checking user against role " + refRole.Name + " via membership in group " + refRole.GroupDomain + "\\" + refRole.GroupName);
                // A role without a group name never matches, so an existing user who holds it
                // loses it here.
                if (CheckGroupMembership(principal, domainName, userName, refRole.GroupDomain, refRole.GroupName))
                {
                    logger.Info("User has role");
                    bIsAuth = true;

                    // Only roles the user lacks are added; a held role that still matches is left
                    // untouched and does not set bChanged.
                    if (bIsNewUser || roles.Where(z => z.Id == refRole.Id).FirstOrDefault() == null)
                    {
                        logger.Debug("Change - adding '" + principal.Identity.Name + "' to role '" + refRole.Name + "'");
                        bChanged = true;
                        refRole.TrackingState = TrackableEntities.TrackingState.Added; // used to trigger an update to EF, see InterviewerUnitOfWork.ApplyUserRoleChanges()
                        roles.Add(refRole); // not saved if new user yet
                    }
                }
                else
                {
                    logger.Info("User does not have role");

                    // A new user has no stored roles to remove.
                    if (!bIsNewUser)
                    {
                        var matchingrole = roles.Where(z => z.Id == refRole.Id).FirstOrDefault();
                        if (matchingrole != null)
                        {
                            logger.Debug($"Change - removing '{principal.Identity.Name}' from role '{refRole.Name}'");
                            bChanged = true;

                            // VERY IMPORTANT that we not actually return the Role object - if we do, then TrackableEntities
                            // will issue a soft-delete which also removes the role from the Roles table!!

                            matchingrole.Users = null; 
                            matchingrole.Permissions = null;
                            matchingrole.TrackingState = TrackableEntities.TrackingState.Deleted; // used to trigger an update to EF, see InterviewerUnitOfWork.ApplyUserRoleChanges()
                        }
                    }
                }
            }

            // Validation - if anyone not logged in, return null, else
            // update the user
            if (bChanged)
            {
                logger.Debug("Save changes to database...");

                // A new user whose groups match no role never reaches this point, since bChanged
                // stays false, so no record is created for them.
                if (bIsNewUser)
                {
                    logger.Debug("Create new user record");
                    // insert and save new user
                    user = new User
                    {
                        SID = sid,
                        UserName = userName,
                        DomainName = isLocal(domainName) ? null : domainName,
                        Roles = roles,
                        Disabled = false
                    };
                    try
                    {
                        unitOfWork.UserRepository.Insert(user);
                        await unitOfWork.SaveChangesAsync();
                        logger.Debug("New user record created");
                    }
                    catch (Exception e)
                    {
                        // Save errors are logged and swallowed; the outcome still depends only on
                        // bIsAuth.
                        logger.Error("Error creating new user record: " + e.Message);
                    }
                }
                else
                {
                    // already have the user, update roles
                    logger.Debug("Update user record");
                    try
                    {
                        unitOfWork.UserRepository.Update(user);
                        await unitOfWork.SaveChangesAsync();
                        logger.Debug("User record updated");
                    }
                    catch (Exception e)
                    {
                        logger.Error("Error updating user record: " + e.Message);
                    }
                }

                // VERY IMPORTANT cannot return the same Role object that we're trying to delete! this was causing role data
                // to be deleted

                // requery - pull records with relations populated, esp. roles
                if (bIsAuth) // no need if not auth
                {
                    logger.Debug("Refresh user after db change");
                    // Reload so that the returned principal carries the saved roles and their
                    // permissions, not the tracked entities edited above.
                    user = await unitOfWork.UserRepository.GetUserPermissions(sid, isLocal(domainName) ? null : domainName);
                }
            }

            // An existing user who lost every role is saved but refused here.
            if (bIsAuth)
            {
                logger.Info("User authenticated");
                return (new InterviewerPrincipal(
                    new InterviewerIdentity(principal.Identity as WindowsIdentity, user),
                    user.Roles.Select(r => r.Name).ToArray()),
                    AuthenticateResult.Success_Normal);
            }
            else
            {
                logger.Warn("User not authenticated");
                return (null, AuthenticateResult.Failure_Unknown);
            }
        }

        /// <summary>
        /// The machine name is matched case-insensitively; null and "." also count as local.
        /// </summary>
        private bool isLocal(string domainName)
        {
            return domainName == null || domainName == "." || domainName.ToLower() == Environment.MachineName.ToLower();
        }

        private string effectiveDomainName(string domainName)
        {
            return (domainName == null || domainName == ".") ? Environment.MachineName.ToLower() : domainName;
        }
    }
}
