// Stand-in (Mono only) for System.DirectoryServices.AccountManagement: the members the launcher
// (001) calls to list the local machine's groups. The machine store is this host's group database
// (/etc/group); Unix groups have no Windows SID, except that the group "users" stands for
// BUILTIN\Users.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Principal;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine = 0,
        Domain = 1,
        ApplicationDirectory = 2
    }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType)
        {
            if (contextType != ContextType.Machine)
                throw new PlatformNotSupportedException("Only the local machine store is available here.");
            ContextType = contextType;
        }

        public ContextType ContextType { get; }

        public void Dispose() { }
    }

    public abstract class Principal : IDisposable
    {
        public PrincipalContext Context { get; internal set; }
        public string Name { get; internal set; }
        public SecurityIdentifier Sid { get; internal set; }

        public void Dispose() { }
    }

    public class GroupPrincipal : Principal
    {
        public GroupPrincipal(PrincipalContext context)
        {
            Context = context;
        }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        private readonly List<T> results;

        internal PrincipalSearchResult(List<T> results)
        {
            this.results = results;
        }

        public IEnumerator<T> GetEnumerator() => results.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => results.GetEnumerator();

        public void Dispose() { }
    }

    public class PrincipalSearcher : IDisposable
    {
        private const string GroupDatabase = "/etc/group";

        public PrincipalSearcher(Principal queryFilter)
        {
            QueryFilter = queryFilter;
        }

        public Principal QueryFilter { get; set; }

        /// <summary>
        /// A GroupPrincipal filter finds every group of the machine store; the filter's empty
        /// properties match anything.
        /// </summary>
        public PrincipalSearchResult<Principal> FindAll()
        {
            if (!(QueryFilter is GroupPrincipal))
                throw new NotSupportedException("Only group searches are available here.");
            var groups = new List<Principal>();
            foreach (var line in File.ReadAllLines(GroupDatabase))
            {
                var name = line.Split(':')[0].Trim();
                if (name.Length == 0 || name.StartsWith("#"))
                    continue;
                groups.Add(new GroupPrincipal(QueryFilter.Context)
                {
                    Name = name,
                    Sid = name == "users" ? new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null) : null
                });
            }
            return new PrincipalSearchResult<Principal>(groups);
        }

        public void Dispose() { }
    }
}
