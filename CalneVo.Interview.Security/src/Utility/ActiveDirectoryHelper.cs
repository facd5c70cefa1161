/*
 * Translates between Windows account identifiers: SIDs, objectGUIDs and account names. It uses an
 * LDAP bind by SID and System.DirectoryServices.AccountManagement lookups. The methods are static
 * and keep no shared state. The overloads of GetObjectNameFromSID all end in the form that takes a
 * domain string and a SecurityIdentifier, and the current domain is filled in when none is given.
 * Lookups pick the local machine store when the domain matches this computer's name, and the
 * domain store otherwise.
 */
using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Security.Principal;
using System.Text;

namespace CalneVo.Interview.Utility
{
    public class ActiveDirectoryHelper
    {
        /// <summary>
        /// Gets the GUID value of a SID (security identifier).
        /// </summary>
        /// <param name="sid">The security identifier</param>
        /// <returns>GUID value of security identifier or Guid.Empty on error.</returns>
        public static Guid? GetObjectGuidFromSID(SecurityIdentifier sid)
        {
            Guid objectGuid = new Guid();
            try
            {
                // The "<SID=...>" form of the LDAP path binds straight to the object with that
                // SID, with no search; the entry is disposed after its Guid is read.
                using (var userObject = new DirectoryEntry(@"LDAP://<SID=" + sid.Value + ">"))
                {
                    // Guid gives the objectGUID in its proper field order, unlike the
                    // byte-order hex text of NativeGuid.
                    objectGuid = userObject.Guid;
                }
            }
            catch { };
            return objectGuid;
        }

        public static string GetObjectNameByGUID(Guid userObjectGuid)
        {
            var name = "";
            UserPrincipal user = null;
            if(user == null)
                user = UserPrincipal.FindByIdentity(new PrincipalContext(ContextType.Domain, Domain.GetCurrentDomain().Name), IdentityType.Guid, userObjectGuid.ToString());
            if (user != null)
                name = user.Name;
            return name;
        }

        public static String GetObjectNameFromSID(string sid)
        {
            return GetObjectNameFromSID(new SecurityIdentifier(sid));
        }
        public static String GetObjectNameFromSID(SecurityIdentifier sid)
        {
            return GetObjectNameFromSID(Domain.GetCurrentDomain().Name, sid);
        }
        public static String GetObjectNameFromSID(string domain, string sid)
        {
            return GetObjectNameFromSID(domain, new SecurityIdentifier(sid));
        }
        public static String GetObjectNameFromSID(string domain, SecurityIdentifier sid)
        {
            var name = "";
            UserPrincipal user = null;
            PrincipalContext context = null;
            // The comparison ignores case, so a domain of "host" on a machine named "HOST" selects
            // the local account store.
            if (Environment.MachineName.ToLower() == domain.ToLower())
            {
                context = new PrincipalContext(ContextType.Machine, domain);
            }
            else
            {
                context = new PrincipalContext(ContextType.Domain, domain);
            }
            user = UserPrincipal.FindByIdentity(context, IdentityType.Sid, sid.ToString());
            if (user != null)
                name = user.Name;
            return name;
        }

        private static string GetBinaryStringFromGuid(Guid guid)
        {

            var bytes = guid.ToByteArray();
            StringBuilder sb = new StringBuilder();
            foreach (var b in bytes)
            {
                // The "X" format pads nothing, so byte 0x0A is written as "\A" and 0xFF as "\FF";
                // bytes follow ToByteArray's order, whose first three fields are little-endian.
                sb.Append(string.Format(@"\{0}", b.ToString("X")));
            }
            return sb.ToString();
        }

        /// <summary>
        /// The identity's SID. Where the runtime has no SIDs (Mono throws NotImplementedException),
        /// the SID of the local account of the identity's name.
        /// </summary>
        public static string GetSid(WindowsIdentity identity)
        {
            try
            {
                return identity.User.ToString();
            }
            catch (NotImplementedException)
            {
                // The local machine store is searched by the identity's name, and both context and
                // principal are disposed once the SID is read.
                using (var context = new PrincipalContext(ContextType.Machine))
                using (var user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, identity.Name))
                    return user.Sid.ToString();
            }
        }

        public static Guid? GetObjectGuidFromIdentity(WindowsIdentity identity)
        {
            // This is the text before the first backslash, so "HOST\alice" gives "HOST"; a name
            // with no backslash is used whole.
            var domain = identity.Name.Split('\\')[0];
            PrincipalContext context = null;
            if (domain == Environment.MachineName)
            {
                context = new PrincipalContext(ContextType.Machine);
            }
            else
            {
                context = new PrincipalContext(ContextType.Domain, domain);
            }
            var user = UserPrincipal.FindByIdentity(context, IdentityType.Sid, identity.User.ToString());
            // FindByIdentity returns null when no account matches, and null is returned then.
            return user?.Guid;
        }
    }
}
