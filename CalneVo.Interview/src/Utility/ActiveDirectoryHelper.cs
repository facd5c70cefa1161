/*
 * Maps between Windows account SIDs, directory object GUIDs and account names in Active Directory
 * or the local machine's accounts. The four SID-to-name overloads all end in the
 * domain-and-SecurityIdentifier version: string SIDs are parsed, and the current domain fills in
 * when none is given. That version then picks a machine or domain store. GUID-from-SID binds an
 * LDAP entry on the SID path, while the other lookups use UserPrincipal.FindByIdentity. All
 * members are static and share no state.
 */
using System;
using System.Linq;
using System.Text;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.Security.Principal;
using System.DirectoryServices;

namespace CalneVo.Interview.Utility
{
    public class ActiveDirectoryHelper
    {
        /// <summary>
        /// On any lookup failure this returns an empty Guid rather than null, so callers see
        /// Guid.Empty.
        /// </summary>
        public static Guid? GetObjectGuidFromSID(SecurityIdentifier sid)
        {
            var currentGuidValue = new Guid();

            try
            {
                // The SID form of the LDAP path binds straight to the object. Binding is deferred,
                // so a missing object or an unreachable directory throws when Guid is read, which
                // is inside this try.
                using (var entryAd = new DirectoryEntry("LDAP://<SID=" + sid.Value + ">"))
                {
                    currentGuidValue = entryAd.Guid;
                }
            }
            catch
            {
            }

            return currentGuidValue;
        }
        /// <summary>
        /// Returns "" when no user with that GUID exists in the current domain.
        /// </summary>
        public static string GetObjectNameByGUID(Guid userObjectGuid)
        {
            string userName = "";

            // Domain.GetCurrentDomain throws on a machine that is not joined to a domain, and this
            // method does not catch that.
            var userAccount = UserPrincipal.FindByIdentity(
                      new PrincipalContext(ContextType.Domain, Domain.GetCurrentDomain().Name),
                       IdentityType.Guid,
                      userObjectGuid.ToString());

            if (userAccount != null)
            {
                userName = userAccount.Name;
            }


            return userName;
        }

        public static string GetObjectNameFromSID(string sid)
        {
            return GetObjectNameFromSID(new SecurityIdentifier(sid));
        }

        public static string GetObjectNameFromSID(SecurityIdentifier sid)
        {
            // With no domain given, the current domain is always used, so this overload never
            // searches the machine store.
            return GetObjectNameFromSID(Domain.GetCurrentDomain().Name, sid);
        }

        public static string GetObjectNameFromSID(string domain, string sid)
        {
            return GetObjectNameFromSID(domain, new SecurityIdentifier(sid));
        }

        public static string GetObjectNameFromSID(string domain, SecurityIdentifier sid)
        {
            string userName = "";

            UserPrincipal userAccount = null;
            PrincipalContext principalContext = null;

            // A domain equal to the machine name, compared case-insensitively, means a local
            // account, so the machine store is searched instead of the domain.
            if (Environment.MachineName.ToLower() == domain.ToLower())
            {
                principalContext = new PrincipalContext(ContextType.Machine, domain);
            }
            else
            {
                principalContext = new PrincipalContext(ContextType.Domain, domain);
            }

            userAccount = UserPrincipal.FindByIdentity(principalContext, IdentityType.Sid, sid.ToString());

            if (userAccount != null)
            {
                userName = userAccount.Name;
            }

            // An unmatched SID gives an empty string, not null.
            return userName;
        }

        private static string GetBinaryStringFromGuid(Guid guid)
        {
            // Bytes come in ToByteArray order, in which the first three GUID fields are
            // little-endian. Each byte is written as a backslash and uppercase hex, so 0x4F
            // becomes \4F.
            var byteGuid = guid.ToByteArray();
            var queryGuid = new StringBuilder();

            foreach (byte b in byteGuid)
            {
                queryGuid.Append(string.Format(@"\{0}", b.ToString("X")));
            }

            return queryGuid.ToString();
        }

        public static Guid? GetObjectGuidFromIdentity(WindowsIdentity identity)
        {
            string domain = identity.Name.Split(new char[] { '\\' })[0];
            PrincipalContext context = null;

            if (domain == Environment.MachineName)
            {
                context = new PrincipalContext(ContextType.Machine);
            }
            else {
                context = new PrincipalContext(ContextType.Domain, domain);
            }

            // FindByIdentity returns null when there is no match, and null is returned then.
            return UserPrincipal.FindByIdentity(context, IdentityType.Sid, identity.User.ToString())?.Guid;
        }
    }
}
