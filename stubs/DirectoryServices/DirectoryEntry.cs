// Stand-in for Windows' ADSI System.DirectoryServices (DirectoryEntry and its property cache)
// over Novell.Directory.Ldap: only the members the connector library calls.
using System.Collections;
using System.Collections.Generic;

namespace System.DirectoryServices
{
    /// <summary>How to bind; accepted and kept (null credentials bind anonymously here).</summary>
    [Flags]
    public enum AuthenticationTypes
    {
        /// <summary>Basic authentication.</summary>
        None = 0,
        /// <summary>Secure (Kerberos/NTLM) authentication.</summary>
        Secure = 1,
        /// <summary>A read-only server is acceptable.</summary>
        ReadonlyServer = 4,
        /// <summary>Sign the traffic.</summary>
        Signing = 64,
        /// <summary>Seal (encrypt) the traffic.</summary>
        Sealing = 128,
        /// <summary>The path names a server, not a domain.</summary>
        ServerBind = 512
    }

    /// <summary>An object in the directory, bound lazily by its ADsPath, with a property cache.</summary>
    public class DirectoryEntry : IDisposable
    {
        private readonly object m_lock = new object();
        private AdsPath m_target;
        private Dictionary<string, object[]> m_cache;
        private bool m_loadedAll;
        private string m_dn;
        private bool m_disposed;

        /// <summary>Creates an entry for the path; nothing is contacted until it is used.</summary>
        public DirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType)
        {
            Path = path;
            Username = username;
            Password = password;
            AuthenticationType = authenticationType;
        }

        /// <summary>The ADsPath as given.</summary>
        public string Path { get; }

        /// <summary>The authentication types as given.</summary>
        public AuthenticationTypes AuthenticationType { get; }

        /// <summary>The cached properties; the first read loads them all.</summary>
        public PropertyCollection Properties
        {
            get { return new PropertyCollection(this); }
        }

        /// <summary>The objectGUID of the object.</summary>
        public Guid Guid
        {
            get
            {
                object[] values = GetValues("objectGUID");
                if (values.Length == 0)
                {
                    throw Ldap.Error(Ldap.PropertyNotFound, "The directory property cannot be found in the cache.", Path);
                }

                return new Guid((byte[])values[0]);
            }
        }

        /// <summary>The parent object, on the same server and scheme.</summary>
        public DirectoryEntry Parent
        {
            get
            {
                AdsPath target = Target;
                string dn = target.IsRootDse ? string.Empty : DistinguishedName();
                return new DirectoryEntry(target.Build(ParentDn(dn)), Username, Password, AuthenticationType);
            }
        }

        internal AdsPath Target
        {
            get
            {
                CheckDisposed();
                return m_target ?? (m_target = AdsPath.Parse(Path));
            }
        }

        internal string Username { get; }

        internal string Password { get; }

        /// <summary>Reloads all properties.</summary>
        public void RefreshCache()
        {
            Load(null);
        }

        /// <summary>Loads the named properties (constructed ones included) into the cache.</summary>
        public void RefreshCache(string[] propertyNames)
        {
            Load(propertyNames);
        }

        /// <summary>Releases the entry.</summary>
        public void Dispose()
        {
            m_disposed = true;
        }

        /// <summary>The base DN for the server: "" for RootDSE, the default naming context for LDAP://server, else the path's DN.</summary>
        internal string BaseDn()
        {
            AdsPath target = Target;
            if (target.IsRootDse)
            {
                return string.Empty;
            }

            if (target.Dn != null)
            {
                return target.Dn;
            }

            if (m_dn == null)
            {
                var query = new LdapQuery { Attributes = new[] { "defaultNamingContext" }, AsStrings = true };
                List<LdapItem> rootDse = Ldap.Search(target, Username, Password, query);
                object[] values;
                if (rootDse.Count == 0 || !rootDse[0].Values.TryGetValue("defaultNamingContext", out values))
                {
                    throw Ldap.Error(Ldap.NoSuchObject, "There is no such object on the server.", Path);
                }

                m_dn = (string)values[0];
            }

            return m_dn;
        }

        internal object[] GetValues(string name)
        {
            lock (m_lock)
            {
                CheckDisposed();
                if (m_cache == null || (!m_loadedAll && !m_cache.ContainsKey(name)))
                {
                    Load(null);
                }

                object[] values;
                return m_cache.TryGetValue(name, out values) ? values : new object[0];
            }
        }

        private string DistinguishedName()
        {
            string baseDn = BaseDn();
            if (!baseDn.StartsWith("<", StringComparison.Ordinal))
            {
                return baseDn;
            }

            lock (m_lock)
            {
                if (m_dn == null)
                {
                    Load(new[] { "distinguishedName" });
                }

                return m_dn;
            }
        }

        private void Load(string[] names)
        {
            lock (m_lock)
            {
                AdsPath target = Target;
                var query = new LdapQuery { Base = BaseDn(), Attributes = names, AsStrings = target.IsRootDse };
                List<LdapItem> items = Ldap.Search(target, Username, Password, query);
                if (items.Count == 0)
                {
                    throw Ldap.Error(Ldap.NoSuchObject, "There is no such object on the server.", Path);
                }

                if (m_cache == null || names == null)
                {
                    m_cache = new Dictionary<string, object[]>(StringComparer.OrdinalIgnoreCase);
                }

                foreach (string name in names ?? new string[0])
                {
                    m_cache.Remove(name);
                }

                foreach (KeyValuePair<string, object[]> pair in items[0].Values)
                {
                    m_cache[pair.Key] = pair.Value;
                }

                m_loadedAll |= names == null;
                m_dn = target.IsRootDse ? m_dn : items[0].Dn;
            }
        }

        private void CheckDisposed()
        {
            if (m_disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }

        // The DN after the first unescaped, unquoted ',' (empty for a top-level name).
        private static string ParentDn(string dn)
        {
            bool quoted = false;
            for (int i = 0; i < dn.Length; i++)
            {
                if (dn[i] == '\\')
                {
                    i++;
                }
                else if (dn[i] == '"')
                {
                    quoted = !quoted;
                }
                else if (!quoted && (dn[i] == ',' || dn[i] == ';'))
                {
                    return dn.Substring(i + 1);
                }
            }

            return string.Empty;
        }
    }

    /// <summary>The properties of a DirectoryEntry, by name (case-insensitive).</summary>
    public class PropertyCollection
    {
        private readonly DirectoryEntry m_entry;

        internal PropertyCollection(DirectoryEntry entry)
        {
            m_entry = entry;
        }

        /// <summary>The values of a property; empty when the object has none.</summary>
        public PropertyValueCollection this[string propertyName]
        {
            get { return new PropertyValueCollection(m_entry.GetValues(propertyName)); }
        }
    }

    /// <summary>The values of one property of a DirectoryEntry.</summary>
    public class PropertyValueCollection : IEnumerable
    {
        private readonly object[] m_values;

        internal PropertyValueCollection(object[] values)
        {
            m_values = values;
        }

        /// <summary>Null when there is no value, the value when there is one, object[] when there are several.</summary>
        public object Value
        {
            get
            {
                if (m_values.Length == 0)
                {
                    return null;
                }

                return m_values.Length == 1 ? m_values[0] : m_values.Clone();
            }
        }

        /// <summary>The number of values.</summary>
        public int Count
        {
            get { return m_values.Length; }
        }

        /// <summary>Enumerates the values.</summary>
        public IEnumerator GetEnumerator()
        {
            return m_values.GetEnumerator();
        }
    }
}
