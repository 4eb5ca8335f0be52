// Stand-in for System.DirectoryServices.AccountManagement (its package works on Windows only, and no
// domain controller can be had here). A context opens the sample directory data/<domain>.xml; a
// searcher finds groups by sAMAccountName, and a group gives its direct members. Any account is
// accepted.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Stubs;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Domain
    }

    public class PrincipalContext : IDisposable
    {
        internal readonly XElement Directory;

        public PrincipalContext(ContextType contextType, string name, string container, string userName, string password)
        {
            Directory = DataFiles.Load(name);
            if (Directory == null)
            {
                throw new InvalidOperationException("No directory for domain " + name);
            }
        }

        public void Dispose()
        {
        }
    }

    public abstract class Principal
    {
        internal PrincipalContext Context;
        internal XElement Entry;

        public string SamAccountName { get; set; }

        /// <summary>
        /// The principal of a directory object by its class, or null for another class.
        /// </summary>
        internal static Principal From(PrincipalContext context, XElement entry)
        {
            Principal principal;
            switch (entry.Name.LocalName.ToLowerInvariant())
            {
                case "computer":
                    principal = new ComputerPrincipal();
                    break;
                case "user":
                    principal = new UserPrincipal();
                    break;
                case "group":
                    principal = new GroupPrincipal(context, null);
                    break;
                default:
                    return null;
            }
            principal.Context = context;
            principal.Entry = entry;
            principal.SamAccountName = (string)DataFiles.Attribute(entry, "sAMAccountName");
            return principal;
        }
    }

    public class ComputerPrincipal : Principal
    {
        internal ComputerPrincipal()
        {
        }
    }

    public class UserPrincipal : Principal
    {
        internal UserPrincipal()
        {
        }
    }

    public class GroupPrincipal : Principal
    {
        public GroupPrincipal(PrincipalContext context, string samAccountName)
        {
            Context = context;
            SamAccountName = samAccountName;
        }

        public IEnumerable<Principal> GetMembers()
        {
            foreach (XElement member in DataFiles.Elements(Entry, "member"))
            {
                XElement entry = DataFiles.Find(Context.Directory, null, "DN", member.Value);
                Principal principal = entry == null ? null : From(Context, entry);
                if (principal != null)
                {
                    yield return principal;
                }
            }
        }
    }

    public class PrincipalSearcher : IDisposable
    {
        /// <summary>
        /// The group to find, by its sAMAccountName.
        /// </summary>
        public Principal QueryFilter { get; set; }

        public Principal FindOne()
        {
            XElement entry = DataFiles.Find(QueryFilter.Context.Directory, "group", "sAMAccountName", QueryFilter.SamAccountName);
            return entry == null ? null : Principal.From(QueryFilter.Context, entry);
        }

        public void Dispose()
        {
        }
    }
}
