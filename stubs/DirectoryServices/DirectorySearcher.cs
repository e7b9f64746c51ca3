// Stand-in for Windows' ADSI System.DirectoryServices (DirectorySearcher and its results)
// over Novell.Directory.Ldap: only the members the connector library calls.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace System.DirectoryServices
{
    /// <summary>How deep a search goes.</summary>
    public enum SearchScope
    {
        /// <summary>The search root only.</summary>
        Base = 0,
        /// <summary>The children of the search root.</summary>
        OneLevel = 1,
        /// <summary>The search root and everything below it.</summary>
        Subtree = 2
    }

    /// <summary>Sort order of a server-side sort.</summary>
    public enum SortDirection
    {
        /// <summary>Lowest first.</summary>
        Ascending = 0,
        /// <summary>Highest first.</summary>
        Descending = 1
    }

    /// <summary>A server-side sort (control 1.2.840.113556.1.4.473) on one property.</summary>
    public class SortOption
    {
        /// <summary>Sorts on the property in the given direction.</summary>
        public SortOption(string propertyName, SortDirection direction)
        {
            PropertyName = propertyName;
            Direction = direction;
        }

        /// <summary>The property sorted on.</summary>
        public string PropertyName { get; }

        /// <summary>The sort direction.</summary>
        public SortDirection Direction { get; }
    }

    /// <summary>An LDAP search under a DirectoryEntry.</summary>
    public class DirectorySearcher : IDisposable
    {
        private string m_filter = "(objectClass=*)";

        /// <summary>Searches under the given entry.</summary>
        public DirectorySearcher(DirectoryEntry searchRoot)
        {
            SearchRoot = searchRoot;
        }

        /// <summary>Where the search starts (its server, scheme and credentials are used).</summary>
        public DirectoryEntry SearchRoot { get; set; }

        /// <summary>The LDAP filter; "(objectClass=*)" by default.</summary>
        public string Filter
        {
            get
            {
                return m_filter;
            }

            set
            {
                string filter = string.IsNullOrWhiteSpace(value) ? "(objectClass=*)" : value.Trim();
                m_filter = filter.StartsWith("(", StringComparison.Ordinal) ? filter : "(" + filter + ")";
            }
        }

        /// <summary>The search scope; Subtree by default.</summary>
        public SearchScope SearchScope { get; set; } = SearchScope.Subtree;

        /// <summary>The properties to return; all when empty.</summary>
        public StringCollection PropertiesToLoad { get; } = new StringCollection();

        /// <summary>The most results to return; 0 for the server's limit.</summary>
        public int SizeLimit { get; set; }

        /// <summary>The page size of a paged search; 0 for no paging.</summary>
        public int PageSize { get; set; }

        /// <summary>Whether deleted objects are returned too (show-deleted control).</summary>
        public bool Tombstone { get; set; }

        /// <summary>The server-side sort; none when null.</summary>
        public SortOption Sort { get; set; }

        /// <summary>How long the client waits; negative for no limit.</summary>
        public TimeSpan ClientTimeout { get; set; } = TimeSpan.FromSeconds(-1);

        /// <summary>The first result, or null when nothing matches.</summary>
        public SearchResult FindOne()
        {
            List<SearchResult> results = Run(1);
            return results.Count == 0 ? null : results[0];
        }

        /// <summary>All results.</summary>
        public SearchResultCollection FindAll()
        {
            return new SearchResultCollection(Run(SizeLimit));
        }

        /// <summary>Releases the searcher (not its SearchRoot).</summary>
        public void Dispose()
        {
        }

        private List<SearchResult> Run(int sizeLimit)
        {
            DirectoryEntry root = SearchRoot ?? new DirectoryEntry("LDAP://" + Ldap.CurrentDomain(), null, null, AuthenticationTypes.Secure);
            AdsPath target = root.Target;
            var attributes = new string[PropertiesToLoad.Count];
            PropertiesToLoad.CopyTo(attributes, 0);
            var query = new LdapQuery
            {
                Base = root.BaseDn(),
                Scope = (int)SearchScope,
                Filter = Filter,
                Attributes = attributes.Length == 0 ? null : attributes,
                SizeLimit = sizeLimit,
                PageSize = PageSize,
                Tombstone = Tombstone,
                SortKey = Sort == null ? null : Sort.PropertyName,
                SortDescending = Sort != null && Sort.Direction == SortDirection.Descending,
                TimeoutMs = ClientTimeout < TimeSpan.Zero ? 0 : (int)Math.Min(ClientTimeout.TotalMilliseconds, int.MaxValue)
            };
            var results = new List<SearchResult>();
            foreach (LdapItem item in Ldap.Search(target, root.Username, root.Password, query))
            {
                string path = target.Build(item.Dn);
                item.Values["adspath"] = new object[] { path };
                results.Add(new SearchResult(path, item.Values, root));
            }

            return results;
        }
    }

    /// <summary>One search result: its path and the returned properties.</summary>
    public class SearchResult
    {
        private readonly DirectoryEntry m_root;

        internal SearchResult(string path, Dictionary<string, object[]> values, DirectoryEntry root)
        {
            Path = path;
            Properties = new ResultPropertyCollection(values);
            m_root = root;
        }

        /// <summary>LDAP://server/DN or GC://server/DN, as the search was made.</summary>
        public string Path { get; }

        /// <summary>The returned properties, by lower-case name (looked up case-insensitively).</summary>
        public ResultPropertyCollection Properties { get; }

        /// <summary>A DirectoryEntry for the result, with the search root's credentials.</summary>
        public DirectoryEntry GetDirectoryEntry()
        {
            return new DirectoryEntry(Path, m_root.Username, m_root.Password, m_root.AuthenticationType);
        }
    }

    /// <summary>The properties of a search result.</summary>
    public class ResultPropertyCollection
    {
        private readonly Dictionary<string, ResultPropertyValueCollection> m_values =
            new Dictionary<string, ResultPropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        internal ResultPropertyCollection(Dictionary<string, object[]> values)
        {
            foreach (KeyValuePair<string, object[]> pair in values)
            {
                m_values[pair.Key.ToLowerInvariant()] = new ResultPropertyValueCollection(pair.Value);
            }
        }

        /// <summary>The values of a property; empty when it was not returned.</summary>
        public ResultPropertyValueCollection this[string name]
        {
            get
            {
                ResultPropertyValueCollection values;
                return m_values.TryGetValue(name, out values) ? values : new ResultPropertyValueCollection(new object[0]);
            }
        }

        /// <summary>Whether the property was returned.</summary>
        public bool Contains(string propertyName)
        {
            return m_values.ContainsKey(propertyName);
        }
    }

    /// <summary>The values of one property of a search result.</summary>
    public class ResultPropertyValueCollection : ReadOnlyCollectionBase
    {
        internal ResultPropertyValueCollection(object[] values)
        {
            InnerList.AddRange(values);
        }

        /// <summary>The value at the index.</summary>
        public object this[int index]
        {
            get { return InnerList[index]; }
        }
    }

    /// <summary>The results of FindAll.</summary>
    public class SearchResultCollection : IEnumerable, IDisposable
    {
        private readonly List<SearchResult> m_results;

        internal SearchResultCollection(List<SearchResult> results)
        {
            m_results = results;
        }

        /// <summary>Enumerates the results.</summary>
        public IEnumerator GetEnumerator()
        {
            return m_results.GetEnumerator();
        }

        /// <summary>Releases the results.</summary>
        public void Dispose()
        {
        }
    }
}
