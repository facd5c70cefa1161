// Stand-in for System.DirectoryServices.AccountManagement, which Mono does not have. The machine
// context is this machine's own account store (/etc/passwd and /etc/group); no directory domain
// can be reached here, so a domain context fails as an unreachable server would. Accounts get the
// SIDs that Unix ids map to: S-1-22-1-<uid> for a user, S-1-22-2-<gid> for a group. A user is a
// member of its primary group and of every group that lists it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine = 0,
        Domain = 1,
        ApplicationDirectory = 2
    }

    public enum IdentityType
    {
        SamAccountName = 0,
        Name = 1,
        UserPrincipalName = 2,
        DistinguishedName = 3,
        Sid = 4,
        Guid = 5
    }

    public class PrincipalServerDownException : Exception
    {
        public PrincipalServerDownException(string message) : base(message)
        {
        }
    }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType) : this(contextType, null)
        {
        }

        public PrincipalContext(ContextType contextType, string name)
        {
            if (contextType != ContextType.Machine ||
                (name != null && !name.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase) && name != "."))
                throw new PrincipalServerDownException("The server could not be contacted: " + (name ?? contextType.ToString()));
            ContextType = contextType;
            Name = Environment.MachineName;
        }

        public ContextType ContextType { get; private set; }
        public string Name { get; private set; }

        internal IEnumerable<UserPrincipal> Users()
        {
            return ReadTable("/etc/passwd").Where(f => f.Length >= 4)
                .Select(f => new UserPrincipal(this) { SamAccountName = f[0], Name = f[0], Id = long.Parse(f[2]), PrimaryGroupId = long.Parse(f[3]) });
        }

        internal IEnumerable<GroupPrincipal> Groups()
        {
            return ReadTable("/etc/group").Where(f => f.Length >= 3)
                .Select(f => new GroupPrincipal(this)
                {
                    SamAccountName = f[0],
                    Name = f[0],
                    Id = long.Parse(f[2]),
                    MemberNames = f.Length > 3 ? f[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) : new string[0]
                });
        }

        private static IEnumerable<string[]> ReadTable(string path)
        {
            return File.ReadAllLines(path).Where(l => l.Length > 0 && !l.StartsWith("#")).Select(l => l.Split(':'));
        }

        public void Dispose()
        {
        }
    }

    public abstract class Principal : IDisposable
    {
        protected Principal(PrincipalContext context)
        {
            Context = context;
        }

        public PrincipalContext Context { get; private set; }
        public string SamAccountName { get; set; }
        public string Name { get; set; }
        public Guid? Guid { get { return null; } }
        public abstract SecurityIdentifier Sid { get; }
        internal long Id { get; set; }

        public PrincipalSearchResult<Principal> GetGroups()
        {
            var user = this as UserPrincipal;
            return new PrincipalSearchResult<Principal>(user == null ? new Principal[0] : user.MemberOf().ToArray());
        }

        public override bool Equals(object obj)
        {
            var other = obj as Principal;
            return other != null && other.GetType() == GetType() && other.Sid == Sid;
        }

        public override int GetHashCode()
        {
            return Sid.GetHashCode();
        }

        public override string ToString()
        {
            return Name;
        }

        public void Dispose()
        {
        }

        internal static bool Matches(Principal p, IdentityType type, string value)
        {
            switch (type)
            {
                case IdentityType.Sid:
                    return p.Sid.Value.Equals(value, StringComparison.OrdinalIgnoreCase);
                case IdentityType.Guid:
                    return false;
                default:
                    // In this stub a Name, UserPrincipalName or DistinguishedName value is
                    // compared with SamAccountName, after dropping anything up to the last
                    // backslash; the library matches each identity type against its own property.
                    string name = value.Contains('\\') ? value.Substring(value.LastIndexOf('\\') + 1) : value;
                    return p.SamAccountName.Equals(name, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The library's FindByIdentity without an identity type tries every identity type in turn.
        /// This stub takes a value starting with S-1- as a SID and any other value as a
        /// SamAccountName.
        /// </summary>
        internal static IdentityType Guess(string value)
        {
            return value.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase) ? IdentityType.Sid : IdentityType.SamAccountName;
        }
    }

    public abstract class AuthenticablePrincipal : Principal
    {
        protected AuthenticablePrincipal(PrincipalContext context) : base(context)
        {
        }
    }

    public class UserPrincipal : AuthenticablePrincipal
    {
        public UserPrincipal(PrincipalContext context) : base(context)
        {
        }

        internal long PrimaryGroupId { get; set; }

        public override SecurityIdentifier Sid
        {
            get { return new SecurityIdentifier("S-1-22-1-" + Id); }
        }

        internal IEnumerable<GroupPrincipal> MemberOf()
        {
            return Context.Groups().Where(g => g.Id == PrimaryGroupId || g.MemberNames.Contains(SamAccountName));
        }

        /// <summary>
        /// The library also includes groups reached through nested membership here. This stub gives
        /// the same groups as GetGroups.
        /// </summary>
        public PrincipalSearchResult<Principal> GetAuthorizationGroups()
        {
            return new PrincipalSearchResult<Principal>(MemberOf().ToArray());
        }

        public bool IsMemberOf(GroupPrincipal group)
        {
            return MemberOf().Contains(group);
        }

        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            return FindByIdentity(context, Guess(identityValue), identityValue);
        }

        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            // When several accounts match, the library throws MultipleMatchesException; this stub
            // returns the first one.
            return context.Users().FirstOrDefault(u => Matches(u, identityType, identityValue));
        }
    }

    public class GroupPrincipal : Principal
    {
        public GroupPrincipal(PrincipalContext context) : base(context)
        {
        }

        internal string[] MemberNames { get; set; }

        public override SecurityIdentifier Sid
        {
            get { return new SecurityIdentifier("S-1-22-2-" + Id); }
        }

        /// <summary>Local groups hold no groups, so a recursive listing gives the same users.</summary>
        public PrincipalSearchResult<Principal> GetMembers(bool recursive)
        {
            return new PrincipalSearchResult<Principal>(Context.Users().Where(u => u.MemberOf().Contains(this)).ToArray());
        }

        public static GroupPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            return FindByIdentity(context, Guess(identityValue), identityValue);
        }

        public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            // When several groups match, the library throws MultipleMatchesException; this stub
            // returns the first one.
            return context.Groups().FirstOrDefault(g => Matches(g, identityType, identityValue));
        }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        private readonly IList<T> items;

        internal PrincipalSearchResult(IList<T> items)
        {
            this.items = items;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    /// <summary>Finds the accounts of the filter's kind whose SamAccountName matches the filter's, if it has one.</summary>
    public class PrincipalSearcher : IDisposable
    {
        private readonly Principal filter;

        public PrincipalSearcher(Principal queryFilter)
        {
            filter = queryFilter;
        }

        public PrincipalSearchResult<Principal> FindAll()
        {
            IEnumerable<Principal> all = filter is GroupPrincipal
                ? filter.Context.Groups().Cast<Principal>()
                : filter.Context.Users().Cast<Principal>();
            if (filter.SamAccountName != null)
                all = all.Where(p => p.SamAccountName.Equals(filter.SamAccountName, StringComparison.OrdinalIgnoreCase));
            return new PrincipalSearchResult<Principal>(all.ToArray());
        }

        public Principal FindOne()
        {
            return FindAll().FirstOrDefault();
        }

        public void Dispose()
        {
        }
    }
}
