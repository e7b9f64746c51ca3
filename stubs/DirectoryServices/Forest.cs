// Stand-in for Windows' System.DirectoryServices.ActiveDirectory (Forest, Domain, trusts, contexts,
// exceptions) over Novell.Directory.Ldap: answers from the directory through DirectoryEntry and
// DirectorySearcher; only the members the connector library calls.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Authentication;

namespace System.DirectoryServices.ActiveDirectory
{
    /// <summary>What a DirectoryContext names.</summary>
    public enum DirectoryContextType
    {
        /// <summary>A domain by DNS name.</summary>
        Domain = 0,
        /// <summary>A forest by DNS name.</summary>
        Forest = 1,
        /// <summary>A directory server by DNS name.</summary>
        DirectoryServer = 2
    }

    /// <summary>Direction of a trust.</summary>
    public enum TrustDirection
    {
        /// <summary>The other side trusts this one.</summary>
        Inbound = 1,
        /// <summary>This side trusts the other one.</summary>
        Outbound = 2,
        /// <summary>Both ways.</summary>
        Bidirectional = 3
    }

    /// <summary>Kind of a trust.</summary>
    public enum TrustType
    {
        /// <summary>Between the forest root and a tree root.</summary>
        TreeRoot = 0,
        /// <summary>Between a parent and a child domain.</summary>
        ParentChild = 1,
        /// <summary>A shortcut inside the forest.</summary>
        CrossLink = 2,
        /// <summary>To a domain outside the forest.</summary>
        External = 3,
        /// <summary>Between two forests.</summary>
        Forest = 4,
        /// <summary>To a Kerberos realm.</summary>
        Kerberos = 5,
        /// <summary>Not known.</summary>
        Unknown = 6
    }

    /// <summary>Functional level of a forest (msDS-Behavior-Version of CN=Partitions).</summary>
    public enum ForestMode
    {
        /// <summary>Not known.</summary>
        Unknown = -1,
        /// <summary>Windows 2000.</summary>
        Windows2000Forest = 0,
        /// <summary>Windows Server 2003 interim.</summary>
        Windows2003InterimForest = 1,
        /// <summary>Windows Server 2003.</summary>
        Windows2003Forest = 2,
        /// <summary>Windows Server 2008.</summary>
        Windows2008Forest = 3,
        /// <summary>Windows Server 2008 R2.</summary>
        Windows2008R2Forest = 4,
        /// <summary>Windows Server 2012.</summary>
        Windows8Forest = 5,
        /// <summary>Windows Server 2012 R2.</summary>
        Windows2012R2Forest = 6,
        /// <summary>Windows Server 2016.</summary>
        Windows2016Forest = 7
    }

    /// <summary>Functional level of a domain (msDS-Behavior-Version and nTMixedDomain of the domain head).</summary>
    public enum DomainMode
    {
        /// <summary>Not known.</summary>
        Unknown = -1,
        /// <summary>Windows 2000 mixed.</summary>
        Windows2000MixedDomain = 0,
        /// <summary>Windows 2000 native.</summary>
        Windows2000NativeDomain = 1,
        /// <summary>Windows Server 2003 interim.</summary>
        Windows2003InterimDomain = 2,
        /// <summary>Windows Server 2003.</summary>
        Windows2003Domain = 3,
        /// <summary>Windows Server 2008.</summary>
        Windows2008Domain = 4,
        /// <summary>Windows Server 2008 R2.</summary>
        Windows2008R2Domain = 5,
        /// <summary>Windows Server 2012.</summary>
        Windows8Domain = 6,
        /// <summary>Windows Server 2012 R2.</summary>
        Windows2012R2Domain = 7,
        /// <summary>Windows Server 2016.</summary>
        Windows2016Domain = 8
    }

    /// <summary>A directory object (forest, domain, server, site) could not be found or contacted.</summary>
    public class ActiveDirectoryObjectNotFoundException : Exception
    {
        internal ActiveDirectoryObjectNotFoundException(string message, Exception inner = null)
            : base(message, inner)
        {
        }
    }

    /// <summary>A directory operation failed.</summary>
    public class ActiveDirectoryOperationException : Exception
    {
        internal ActiveDirectoryOperationException(string message, Exception inner = null)
            : base(message, inner)
        {
        }
    }

    /// <summary>The directory server is not operational.</summary>
    public class ActiveDirectoryServerDownException : Exception
    {
        internal ActiveDirectoryServerDownException(string message, Exception inner = null)
            : base(message, inner)
        {
        }
    }

    /// <summary>Names a forest, domain or directory server to bind to.</summary>
    public class DirectoryContext
    {
        /// <summary>A context of the given type and DNS name (current credentials).</summary>
        public DirectoryContext(DirectoryContextType contextType, string name)
        {
            ContextType = contextType;
            Name = name;
        }

        internal DirectoryContextType ContextType { get; }

        internal string Name { get; }
    }

    /// <summary>One trust of a forest, from a trustedDomain object.</summary>
    public class TrustRelationshipInformation
    {
        internal TrustRelationshipInformation(string sourceName, string targetName, TrustDirection direction, TrustType type)
        {
            SourceName = sourceName;
            TargetName = targetName;
            TrustDirection = direction;
            TrustType = type;
        }

        /// <summary>The trusting side (this forest).</summary>
        public string SourceName { get; }

        /// <summary>The other side (trustPartner).</summary>
        public string TargetName { get; }

        /// <summary>The trust direction.</summary>
        public TrustDirection TrustDirection { get; }

        /// <summary>The trust type.</summary>
        public TrustType TrustType { get; }
    }

    /// <summary>The trusts of a forest.</summary>
    public class TrustRelationshipInformationCollection : ReadOnlyCollectionBase
    {
        internal TrustRelationshipInformationCollection(IEnumerable items)
        {
            InnerList.AddRange(items.Cast<object>().ToList());
        }
    }

    /// <summary>Domains.</summary>
    public class DomainCollection : ReadOnlyCollectionBase
    {
        internal DomainCollection(IEnumerable items)
        {
            InnerList.AddRange(items.Cast<object>().ToList());
        }
    }

    /// <summary>An Active Directory forest.</summary>
    public class Forest : IDisposable
    {
        private readonly AdContext m_context;

        private Forest(AdContext context)
        {
            m_context = context;
        }

        /// <summary>The forest's DNS name.</summary>
        public string Name
        {
            get { return m_context.ForestName; }
        }

        /// <summary>The forest root domain.</summary>
        public Domain RootDomain
        {
            get { return Domain.FromNamingContext(m_context, m_context.RootNc); }
        }

        /// <summary>All domains of the forest (crossRef objects of domain partitions).</summary>
        public DomainCollection Domains
        {
            get { return new DomainCollection(Domain.All(m_context, null)); }
        }

        /// <summary>All sites of the forest.</summary>
        public ReadOnlySiteCollection Sites
        {
            get
            {
                var sites = m_context.Search("CN=Sites," + m_context.ConfigNc, SearchScope.OneLevel, "(objectClass=site)", "cn")
                    .Select(r => new ActiveDirectorySite(m_context, AdContext.Text(r, "cn"), AdContext.Dn(r)));
                return new ReadOnlySiteCollection(sites);
            }
        }

        /// <summary>The forest functional level.</summary>
        public ForestMode ForestMode
        {
            get
            {
                SearchResult partitions = m_context.Read("CN=Partitions," + m_context.ConfigNc, "msDS-Behavior-Version");
                int level = AdContext.Int(partitions, "msDS-Behavior-Version", 0);
                return Enum.IsDefined(typeof(ForestMode), level) ? (ForestMode)level : ForestMode.Unknown;
            }
        }

        /// <summary>The current forest: the one of the domain in USERDNSDOMAIN, as on a Windows domain logon.</summary>
        public static Forest GetCurrentForest()
        {
            return new Forest(AdContext.Locate(AdContext.CurrentDomain(), "The specified forest does not exist or cannot be contacted."));
        }

        /// <summary>The forest named by a Forest context, or the forest of a DirectoryServer context's server.</summary>
        public static Forest GetForest(DirectoryContext context)
        {
            if (context.ContextType == DirectoryContextType.Forest)
            {
                return new Forest(AdContext.Locate(context.Name, "The specified forest does not exist or cannot be contacted."));
            }

            if (context.ContextType == DirectoryContextType.DirectoryServer)
            {
                return new Forest(AdContext.Locate(context.Name, "The specified directory server \"" + context.Name + "\" does not exist or cannot be contacted."));
            }

            throw new ArgumentException("The context type must be Forest or DirectoryServer.", nameof(context));
        }

        /// <summary>The forest trusts of the forest root domain (trustedDomain objects with FOREST_TRANSITIVE).</summary>
        public TrustRelationshipInformationCollection GetAllTrustRelationships()
        {
            AdContext root = m_context.ForDomain(Name);
            var trusts = root.Search("CN=System," + root.RootNc, SearchScope.OneLevel, "(objectClass=trustedDomain)",
                    "trustPartner", "trustDirection", "trustAttributes")
                .Where(r => (AdContext.Int(r, "trustAttributes", 0) & 8) != 0)
                .Select(r => new TrustRelationshipInformation(Name, AdContext.Text(r, "trustPartner"),
                    (TrustDirection)AdContext.Int(r, "trustDirection", 3), TrustType.Forest));
            return new TrustRelationshipInformationCollection(trusts.ToList());
        }

        /// <summary>Releases the forest (nothing is held open).</summary>
        public void Dispose()
        {
        }
    }

    /// <summary>An Active Directory domain, from its crossRef object.</summary>
    public class Domain : IDisposable
    {
        private readonly AdContext m_context;
        private readonly string m_namingContext;
        private readonly string m_crossRef;
        private readonly string m_parentCrossRef;

        private Domain(AdContext context, string name, string namingContext, string crossRef, string parentCrossRef)
        {
            m_context = context;
            Name = name;
            m_namingContext = namingContext;
            m_crossRef = crossRef;
            m_parentCrossRef = parentCrossRef;
        }

        /// <summary>The domain's DNS name.</summary>
        public string Name { get; }

        /// <summary>The parent domain, or null for a tree root.</summary>
        public Domain Parent
        {
            get { return m_parentCrossRef == null ? null : All(m_context, "(distinguishedName=" + AdContext.Escape(m_parentCrossRef) + ")").FirstOrDefault(); }
        }

        /// <summary>The child domains.</summary>
        public DomainCollection Children
        {
            get { return new DomainCollection(m_crossRef == null ? new List<Domain>() : All(m_context, "(trustParent=" + AdContext.Escape(m_crossRef) + ")")); }
        }

        /// <summary>The domain's DCs (NTDS Settings objects holding the domain partition).</summary>
        public DomainControllerCollection DomainControllers
        {
            get
            {
                string nc = AdContext.Escape(m_namingContext);
                return new DomainControllerCollection(DomainController.Find(m_context, "CN=Sites," + m_context.ConfigNc,
                    "(objectClass=server)", "(|(hasMasterNCs=" + nc + ")(msDS-hasMasterNCs=" + nc + "))"));
            }
        }

        /// <summary>The domain functional level.</summary>
        public DomainMode DomainMode
        {
            get
            {
                SearchResult head = m_context.ForDomain(Name).Read(m_namingContext, "msDS-Behavior-Version", "nTMixedDomain");
                int level = AdContext.Int(head, "msDS-Behavior-Version", 0);
                if (level == 0)
                {
                    return AdContext.Int(head, "nTMixedDomain", 0) == 1 ? DomainMode.Windows2000MixedDomain : DomainMode.Windows2000NativeDomain;
                }

                return Enum.IsDefined(typeof(DomainMode), level + 1) ? (DomainMode)(level + 1) : DomainMode.Unknown;
            }
        }

        /// <summary>The domain in USERDNSDOMAIN, as on a Windows domain logon.</summary>
        public static Domain GetCurrentDomain()
        {
            AdContext context = AdContext.Locate(AdContext.CurrentDomain(), "The specified domain does not exist or cannot be contacted.");
            return FromNamingContext(context, context.DefaultNc);
        }

        /// <summary>Releases the domain (nothing is held open).</summary>
        public void Dispose()
        {
        }

        internal static Domain FromNamingContext(AdContext context, string namingContext)
        {
            return All(context, "(nCName=" + AdContext.Escape(namingContext) + ")").FirstOrDefault()
                ?? new Domain(context, AdContext.DnsName(namingContext), namingContext, null, null);
        }

        internal static List<Domain> All(AdContext context, string filter)
        {
            string crossRefs = "(&(objectClass=crossRef)(systemFlags:1.2.840.113556.1.4.803:=3)(nETBIOSName=*)" + filter + ")";
            return context.Search("CN=Partitions," + context.ConfigNc, SearchScope.OneLevel, crossRefs, "dnsRoot", "nCName", "trustParent")
                .Select(r => new Domain(context, AdContext.Text(r, "dnsRoot"), AdContext.Text(r, "nCName"), AdContext.Dn(r), AdContext.Text(r, "trustParent")))
                .ToList();
        }
    }

    /// <summary>Where the ActiveDirectory classes read: a DC found through its RootDSE, and its naming contexts.</summary>
    internal sealed class AdContext
    {
        private AdContext()
        {
        }

        public string Server { get; private set; }

        public string ForestName { get; private set; }

        public string DefaultNc { get; private set; }

        public string RootNc { get; private set; }

        public string ConfigNc { get; private set; }

        public string SchemaNc { get; private set; }

        /// <summary>USERDNSDOMAIN, or the ActiveDirectoryOperationException of a machine outside a domain.</summary>
        public static string CurrentDomain()
        {
            string domain = Ldap.CurrentDomain();
            if (domain == null)
            {
                throw new ActiveDirectoryOperationException("Current security context is not associated with an Active Directory domain or forest.");
            }

            return domain;
        }

        /// <summary>Binds LDAP://target/RootDSE; an unreachable target is ActiveDirectoryObjectNotFoundException(notFound).</summary>
        public static AdContext Locate(string target, string notFound)
        {
            try
            {
                using (var rootDse = new DirectoryEntry("LDAP://" + target + "/RootDSE", null, null, AuthenticationTypes.Secure))
                {
                    var context = new AdContext
                    {
                        Server = (string)rootDse.Properties["dnsHostName"].Value ?? target,
                        DefaultNc = (string)rootDse.Properties["defaultNamingContext"].Value,
                        RootNc = (string)rootDse.Properties["rootDomainNamingContext"].Value,
                        ConfigNc = (string)rootDse.Properties["configurationNamingContext"].Value,
                        SchemaNc = (string)rootDse.Properties["schemaNamingContext"].Value
                    };
                    context.ForestName = DnsName(context.RootNc);
                    return context;
                }
            }
            catch (COMException e) when (e.ErrorCode == Ldap.ServerDown && notFound != null)
            {
                throw new ActiveDirectoryObjectNotFoundException(notFound, e);
            }
            catch (COMException e)
            {
                throw Translate(e);
            }
        }

        /// <summary>This context when its DC holds the domain, else a DC of that domain.</summary>
        public AdContext ForDomain(string domainName)
        {
            return string.Equals(DnsName(DefaultNc), domainName, StringComparison.OrdinalIgnoreCase)
                ? this
                : Locate(domainName, "The specified domain does not exist or cannot be contacted.");
        }

        /// <summary>A context for reads on one server (its RootDSE is not read).</summary>
        public AdContext OnServer(string server)
        {
            var context = (AdContext)MemberwiseClone();
            context.Server = server;
            return context;
        }

        public List<SearchResult> Search(string baseDn, SearchScope scope, string filter, params string[] properties)
        {
            try
            {
                using (var root = new DirectoryEntry("LDAP://" + Server + "/" + baseDn.Replace("/", "\\/"), null, null, AuthenticationTypes.Secure))
                using (var searcher = new DirectorySearcher(root) { Filter = filter, SearchScope = scope, PageSize = 500 })
                {
                    searcher.PropertiesToLoad.Add("distinguishedName");
                    searcher.PropertiesToLoad.AddRange(properties);
                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        return results.Cast<SearchResult>().ToList();
                    }
                }
            }
            catch (COMException e)
            {
                throw Translate(e);
            }
        }

        /// <summary>Reads one object; null when there is no such object.</summary>
        public SearchResult Read(string dn, params string[] properties)
        {
            try
            {
                return Search(dn, SearchScope.Base, "(objectClass=*)", properties).FirstOrDefault();
            }
            catch (ActiveDirectoryOperationException e) when ((e.InnerException as COMException)?.ErrorCode == Ldap.NoSuchObject)
            {
                return null;
            }
        }

        public static Exception Translate(COMException e)
        {
            switch (e.ErrorCode)
            {
                case Ldap.ServerDown:
                    return new ActiveDirectoryServerDownException(e.Message, e);
                case Ldap.LogonFailure:
                    return new AuthenticationException(e.Message, e);
                case unchecked((int)0x80070005):
                    return new UnauthorizedAccessException(e.Message, e);
                default:
                    return new ActiveDirectoryOperationException(e.Message, e);
            }
        }

        public static string Text(SearchResult result, string name)
        {
            return result == null || result.Properties[name].Count == 0 ? null : result.Properties[name][0] as string;
        }

        public static IEnumerable<string> Texts(SearchResult result, string name)
        {
            return result == null ? Enumerable.Empty<string>() : result.Properties[name].OfType<string>();
        }

        public static int Int(SearchResult result, string name, int defaultValue)
        {
            return result == null || result.Properties[name].Count == 0 ? defaultValue : Convert.ToInt32(result.Properties[name][0]);
        }

        public static string Dn(SearchResult result)
        {
            return Text(result, "distinguishedName");
        }

        /// <summary>DC=a,DC=b → a.b</summary>
        public static string DnsName(string dn)
        {
            return string.Join(".", (dn ?? string.Empty).Split(',').Select(p => p.Trim())
                .Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(p => p.Substring(3))).ToLowerInvariant();
        }

        /// <summary>The value of a DN's first RDN (CN=Site,CN=Sites,... → Site).</summary>
        public static string RdnValue(string dn)
        {
            int comma = dn.IndexOf(',');
            string rdn = comma < 0 ? dn : dn.Substring(0, comma);
            return rdn.Substring(rdn.IndexOf('=') + 1).Replace("\\", string.Empty);
        }

        /// <summary>The DN after the first RDN.</summary>
        public static string ParentDn(string dn)
        {
            int comma = dn.IndexOf(',');
            return comma < 0 ? string.Empty : dn.Substring(comma + 1);
        }

        /// <summary>Escapes a value for an LDAP filter.</summary>
        public static string Escape(string value)
        {
            return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29");
        }
    }
}
