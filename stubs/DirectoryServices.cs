// Stand-in for System.DirectoryServices (its package works on Windows only, and no domain controller
// can be had here). An entry is an object of the sample directory data/<domain>.xml, the domain taken
// from the DC= parts of its path; changes last for the process. Any account is accepted.
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Stubs;

namespace System.DirectoryServices
{
    [Flags]
    public enum AuthenticationTypes
    {
        None = 0,
        Secure = 1,
        ServerBind = 512
    }

    public class DirectoryEntry : IDisposable
    {
        private readonly XElement directory;
        private readonly XElement data;

        /// <summary>
        /// Binds to LDAP://host/DN. The host name is not used.
        /// </summary>
        public DirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType)
        {
            string dn = path.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase) ? path.Substring(7) : path;
            dn = dn.Substring(dn.IndexOf('/') + 1);
            string domain = string.Join(".", dn.Split(',').Select(part => part.Trim()).Where(part => part.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(part => part.Substring(3)));
            directory = DataFiles.Load(domain);
            if (directory == null)
            {
                throw new InvalidOperationException("No directory for domain " + domain);
            }
            XElement stored = DataFiles.Find(directory, null, "DN", dn);
            data = stored != null ? new XElement(stored) : new XElement("top", new XAttribute("DN", dn));
        }

        private DirectoryEntry(XElement directory, XElement data)
        {
            this.directory = directory;
            this.data = data;
        }

        public PropertyCollection Properties
        {
            get { return new PropertyCollection(data); }
        }

        public DirectoryEntries Children
        {
            get { return new DirectoryEntries(this); }
        }

        private string DN
        {
            get { return DataFiles.Attribute(data, "DN").Value; }
        }

        internal DirectoryEntry AddChild(string name, string schemaClassName)
        {
            return new DirectoryEntry(directory, new XElement(schemaClassName, new XAttribute("DN", name + "," + DN)));
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Stores a new object. Throws when its parent is not in the directory or its DN is taken.
        /// </summary>
        public void CommitChanges()
        {
            string parent = DN.Substring(DN.IndexOf(',') + 1);
            if (DataFiles.Find(directory, null, "DN", parent) == null)
            {
                throw new InvalidOperationException("There is no object " + parent);
            }
            if (DataFiles.Find(directory, null, "DN", DN) != null)
            {
                throw new InvalidOperationException("The object " + DN + " already exists");
            }
            directory.Add(new XElement(data));
        }
    }

    public class DirectoryEntries
    {
        private readonly DirectoryEntry parent;

        internal DirectoryEntries(DirectoryEntry parent)
        {
            this.parent = parent;
        }

        public DirectoryEntry Add(string name, string schemaClassName)
        {
            return parent.AddChild(name, schemaClassName);
        }
    }

    public class PropertyCollection
    {
        private readonly XElement data;

        internal PropertyCollection(XElement data)
        {
            this.data = data;
        }

        public PropertyValueCollection this[string propertyName]
        {
            get { return new PropertyValueCollection(data, propertyName); }
        }
    }

    public class PropertyValueCollection
    {
        private readonly XElement data;
        private readonly string name;

        internal PropertyValueCollection(XElement data, string name)
        {
            this.data = data;
            this.name = name;
        }

        public object Value
        {
            get { return (string)DataFiles.Attribute(data, name); }
            set { DataFiles.SetAttribute(data, name, Convert.ToString(value, CultureInfo.InvariantCulture)); }
        }
    }
}
