// Stand-in for Windows' System.DirectoryServices.ActiveDirectory (domain controllers, sites, site links,
// subnets and their collections) over Novell.Directory.Ldap: answers from CN=Sites of the configuration
// partition through DirectoryEntry and DirectorySearcher; only the members the connector library calls.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace System.DirectoryServices.ActiveDirectory
{
    /// <summary>FSMO roles.</summary>
    public enum ActiveDirectoryRole
    {
        /// <summary>Schema master.</summary>
        SchemaRole = 0,
        /// <summary>Domain naming master.</summary>
        NamingRole = 1,
        /// <summary>PDC emulator.</summary>
        PdcRole = 2,
        /// <summary>RID master.</summary>
        RidRole = 3,
        /// <summary>Infrastructure master.</summary>
        InfrastructureRole = 4
    }

    /// <summary>Options of a site (options of its NTDS Site Settings).</summary>
    [Flags]
    public enum ActiveDirectorySiteOptions
    {
        /// <summary>No options.</summary>
        None = 0,
        /// <summary>Intra-site topology generation is off.</summary>
        AutoTopologyDisabled = 1,
        /// <summary>Topology cleanup is off.</summary>
        TopologyCleanupDisabled = 2,
        /// <summary>Minimum hop connections are off.</summary>
        AutoMinimumHopDisabled = 4,
        /// <summary>Stale server detection is off.</summary>
        StaleServerDetectDisabled = 8,
        /// <summary>Inter-site topology generation is off.</summary>
        AutoInterSiteTopologyDisabled = 16,
        /// <summary>Universal group membership caching is on.</summary>
        GroupMembershipCachingEnabled = 32,
        /// <summary>The KCC behaves as on Windows Server 2003.</summary>
        ForceKccWindows2003Behavior = 64,
        /// <summary>Windows 2000 ISTG election.</summary>
        UseWindows2000IstgElection = 128,
        /// <summary>Random bridgehead selection is off.</summary>
        RandomBridgeHeaderServerSelectionDisabled = 256,
        /// <summary>Hashing for the replication schedule.</summary>
        UseHashingForReplicationSchedule = 512,
        /// <summary>Redundant server topology.</summary>
        RedundantServerTopologyEnabled = 1024
    }

    /// <summary>A directory server.</summary>
    public abstract class DirectoryServer : IDisposable
    {
        internal DirectoryServer(string name)
        {
            Name = name;
        }

        /// <summary>The server's DNS name.</summary>
        public string Name { get; }

        /// <summary>The site the server is in.</summary>
        public abstract string SiteName { get; }

        /// <summary>The server's IP address.</summary>
        public abstract string IPAddress { get; }

        /// <summary>Releases the server (nothing is held open).</summary>
        public void Dispose()
        {
        }
    }

    /// <summary>A domain controller, from its server and NTDS Settings objects.</summary>
    public class DomainController : DirectoryServer
    {
        private readonly AdContext m_context;
        private readonly string m_siteName;
        private readonly string m_ntdsDn;
        private readonly string m_serverReference;
        private readonly string m_domainNc;
        private readonly bool m_isGlobalCatalog;

        private DomainController(AdContext context, string name, string siteName, string ntdsDn, string serverReference, string domainNc, bool isGlobalCatalog)
            : base(name)
        {
            m_context = context.OnServer(name);
            m_siteName = siteName;
            m_ntdsDn = ntdsDn;
            m_serverReference = serverReference;
            m_domainNc = domainNc;
            m_isGlobalCatalog = isGlobalCatalog;
        }

        /// <summary>The site of the DC (the site its server object is under).</summary>
        public override string SiteName
        {
            get { return m_siteName; }
        }

        /// <summary>The DC's IPv4 address, from DNS.</summary>
        public override string IPAddress
        {
            get
            {
                try
                {
                    System.Net.IPAddress[] addresses = Dns.GetHostAddresses(Name);
                    return (addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.First()).ToString();
                }
                catch (Exception e) when (e is SocketException || e is InvalidOperationException)
                {
                    throw new ActiveDirectoryOperationException("Cannot resolve the IP address of " + Name + ".", e);
                }
            }
        }

        /// <summary>The operatingSystem of the DC's computer object.</summary>
        public string OSVersion
        {
            get { return m_serverReference == null ? null : AdContext.Text(m_context.Read(m_serverReference, "operatingSystem"), "operatingSystem"); }
        }

        /// <summary>The FSMO roles the DC holds (fSMORoleOwner of the role objects).</summary>
        public ActiveDirectoryRoleCollection Roles
        {
            get
            {
                // in ActiveDirectoryRole order: schema, naming, PDC, RID, infrastructure
                string[] roleObjects =
                {
                    m_context.SchemaNc, "CN=Partitions," + m_context.ConfigNc, m_domainNc,
                    "CN=RID Manager$,CN=System," + m_domainNc, "CN=Infrastructure," + m_domainNc
                };
                return new ActiveDirectoryRoleCollection(Enumerable.Range(0, roleObjects.Length)
                    .Where(i => (i < 2 || m_domainNc != null) && string.Equals(
                        AdContext.Text(m_context.Read(roleObjects[i], "fSMORoleOwner"), "fSMORoleOwner"), m_ntdsDn, StringComparison.OrdinalIgnoreCase))
                    .Select(i => (object)(ActiveDirectoryRole)i));
            }
        }

        /// <summary>The DC's clock (currentTime of its RootDSE), in UTC.</summary>
        public DateTime CurrentTime
        {
            get
            {
                try
                {
                    using (var rootDse = new DirectoryEntry("LDAP://" + Name + "/RootDSE", null, null, AuthenticationTypes.Secure))
                    {
                        string time = (string)rootDse.Properties["currentTime"].Value;
                        return DateTime.ParseExact(time.Substring(0, 14), "yyyyMMddHHmmss", Globalization.CultureInfo.InvariantCulture,
                            Globalization.DateTimeStyles.AssumeUniversal | Globalization.DateTimeStyles.AdjustToUniversal);
                    }
                }
                catch (COMException e)
                {
                    throw AdContext.Translate(e);
                }
            }
        }

        /// <summary>Whether the DC is a Global Catalog (NTDS Settings options bit 1).</summary>
        public bool IsGlobalCatalog()
        {
            return m_isGlobalCatalog;
        }

        // The DCs under searchBase: server objects (serverFilter) that have NTDS Settings (nTDSDSA, ntdsFilter).
        internal static List<DomainController> Find(AdContext context, string searchBase, string serverFilter, string ntdsFilter)
        {
            Dictionary<string, SearchResult> servers = context.Search(searchBase, SearchScope.Subtree, serverFilter, "dNSHostName", "serverReference")
                .ToDictionary(AdContext.Dn, StringComparer.OrdinalIgnoreCase);
            var controllers = new List<DomainController>();
            string filter = "(&(objectClass=nTDSDSA)" + ntdsFilter + ")";
            foreach (SearchResult ntds in context.Search(searchBase, SearchScope.Subtree, filter, "options", "hasMasterNCs", "msDS-hasMasterNCs"))
            {
                SearchResult server;
                string ntdsDn = AdContext.Dn(ntds);
                if (!servers.TryGetValue(AdContext.ParentDn(ntdsDn), out server) || AdContext.Text(server, "dNSHostName") == null)
                {
                    continue;
                }

                string domainNc = AdContext.Texts(ntds, "hasMasterNCs").Concat(AdContext.Texts(ntds, "msDS-hasMasterNCs"))
                    .FirstOrDefault(nc => !string.Equals(nc, context.ConfigNc, StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(nc, context.SchemaNc, StringComparison.OrdinalIgnoreCase));
                string siteName = AdContext.RdnValue(AdContext.ParentDn(AdContext.ParentDn(AdContext.Dn(server))));
                controllers.Add(new DomainController(context, AdContext.Text(server, "dNSHostName"), siteName, ntdsDn,
                    AdContext.Text(server, "serverReference"), domainNc, (AdContext.Int(ntds, "options", 0) & 1) != 0));
            }

            return controllers.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    /// <summary>An Active Directory site, from CN=Sites of the configuration partition.</summary>
    public class ActiveDirectorySite : IDisposable
    {
        private readonly AdContext m_context;
        private readonly string m_dn;

        internal ActiveDirectorySite(AdContext context, string name, string dn)
        {
            m_context = context;
            Name = name;
            m_dn = dn;
        }

        /// <summary>The site's name.</summary>
        public string Name { get; }

        /// <summary>The site's options.</summary>
        public ActiveDirectorySiteOptions Options
        {
            get { return (ActiveDirectorySiteOptions)AdContext.Int(m_context.Read("CN=NTDS Site Settings," + m_dn, "options"), "options", 0); }
        }

        /// <summary>The DCs in the site.</summary>
        public ReadOnlyDirectoryServerCollection Servers
        {
            get { return new ReadOnlyDirectoryServerCollection(DomainController.Find(m_context, "CN=Servers," + m_dn, "(objectClass=server)", null)); }
        }

        /// <summary>The site links that include the site.</summary>
        public ReadOnlySiteLinkCollection SiteLinks
        {
            get
            {
                string filter = "(&(objectClass=siteLink)(siteList=" + AdContext.Escape(m_dn) + "))";
                return new ReadOnlySiteLinkCollection(m_context.Search("CN=Inter-Site Transports,CN=Sites," + m_context.ConfigNc, SearchScope.Subtree,
                    filter, "cn", "cost", "replInterval", "siteList").Select(r => new ActiveDirectorySiteLink(m_context, r)));
            }
        }

        /// <summary>The subnets of the site.</summary>
        public ActiveDirectorySubnetCollection Subnets
        {
            get
            {
                string filter = "(&(objectClass=subnet)(siteObject=" + AdContext.Escape(m_dn) + "))";
                return new ActiveDirectorySubnetCollection(m_context.Search("CN=Subnets,CN=Sites," + m_context.ConfigNc, SearchScope.OneLevel,
                    filter, "cn", "location", "siteObject").Select(r => new ActiveDirectorySubnet(m_context, r)));
            }
        }

        /// <summary>The preferred bridgehead DCs of the site (servers with a bridgeheadTransportList).</summary>
        public ReadOnlyDirectoryServerCollection BridgeheadServers
        {
            get
            {
                return new ReadOnlyDirectoryServerCollection(DomainController.Find(m_context, "CN=Servers," + m_dn,
                    "(&(objectClass=server)(bridgeheadTransportList=*))", null));
            }
        }

        /// <summary>This computer's site: the site of the subnet holding one of its IPv4 addresses (loopback included).</summary>
        public static ActiveDirectorySite GetComputerSite()
        {
            AdContext context = AdContext.Locate(AdContext.CurrentDomain(), null);
            var addresses = new List<IPAddress> { System.Net.IPAddress.Loopback };
            try
            {
                addresses.AddRange(NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Select(a => a.Address).Where(a => a.AddressFamily == AddressFamily.InterNetwork));
            }
            catch (NetworkInformationException)
            {
                // the loopback address only
            }

            string siteDn = null;
            int bestPrefix = -1;
            foreach (SearchResult subnet in context.Search("CN=Subnets,CN=Sites," + context.ConfigNc, SearchScope.OneLevel, "(objectClass=subnet)", "cn", "siteObject"))
            {
                string[] cidr = (AdContext.Text(subnet, "cn") ?? string.Empty).Split('/');
                IPAddress network;
                int prefix;
                if (cidr.Length != 2 || !System.Net.IPAddress.TryParse(cidr[0], out network) || network.AddressFamily != AddressFamily.InterNetwork
                    || !int.TryParse(cidr[1], out prefix) || prefix < 0 || prefix > 32 || prefix <= bestPrefix || AdContext.Text(subnet, "siteObject") == null)
                {
                    continue;
                }

                uint mask = prefix == 0 ? 0 : uint.MaxValue << (32 - prefix);
                if (addresses.Any(a => (ToUInt(a) & mask) == (ToUInt(network) & mask)))
                {
                    siteDn = AdContext.Text(subnet, "siteObject");
                    bestPrefix = prefix;
                }
            }

            if (siteDn == null)
            {
                throw new ActiveDirectoryObjectNotFoundException("The computer is not in a site.");
            }

            return new ActiveDirectorySite(context, AdContext.RdnValue(siteDn), siteDn);
        }

        /// <summary>Releases the site (nothing is held open).</summary>
        public void Dispose()
        {
        }

        private static uint ToUInt(IPAddress address)
        {
            byte[] b = address.GetAddressBytes();
            return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
        }
    }

    /// <summary>A site link of the IP (or SMTP) transport.</summary>
    public class ActiveDirectorySiteLink : IDisposable
    {
        private readonly AdContext m_context;
        private readonly List<string> m_sites;

        internal ActiveDirectorySiteLink(AdContext context, SearchResult link)
        {
            m_context = context;
            Name = AdContext.Text(link, "cn");
            Cost = AdContext.Int(link, "cost", 100);
            ReplicationInterval = TimeSpan.FromMinutes(AdContext.Int(link, "replInterval", 180));
            m_sites = AdContext.Texts(link, "siteList").ToList();
        }

        /// <summary>The link's name.</summary>
        public string Name { get; }

        /// <summary>The link's cost.</summary>
        public int Cost { get; }

        /// <summary>The replication interval (replInterval minutes).</summary>
        public TimeSpan ReplicationInterval { get; }

        /// <summary>The sites the link joins.</summary>
        public ActiveDirectorySiteCollection Sites
        {
            get { return new ActiveDirectorySiteCollection(m_sites.Select(dn => new ActiveDirectorySite(m_context, AdContext.RdnValue(dn), dn))); }
        }

        /// <summary>Releases the link (nothing is held open).</summary>
        public void Dispose()
        {
        }
    }

    /// <summary>A subnet (CN=a.b.c.d/n under CN=Subnets).</summary>
    public class ActiveDirectorySubnet : IDisposable
    {
        private readonly AdContext m_context;
        private readonly string m_siteDn;

        internal ActiveDirectorySubnet(AdContext context, SearchResult subnet)
        {
            m_context = context;
            Name = AdContext.Text(subnet, "cn");
            Location = AdContext.Text(subnet, "location");
            m_siteDn = AdContext.Text(subnet, "siteObject");
        }

        /// <summary>The subnet, as a.b.c.d/n.</summary>
        public string Name { get; }

        /// <summary>The location text.</summary>
        public string Location { get; }

        /// <summary>The site of the subnet, or null.</summary>
        public ActiveDirectorySite Site
        {
            get { return m_siteDn == null ? null : new ActiveDirectorySite(m_context, AdContext.RdnValue(m_siteDn), m_siteDn); }
        }

        /// <summary>Releases the subnet (nothing is held open).</summary>
        public void Dispose()
        {
        }
    }

    /// <summary>Domain controllers.</summary>
    public class DomainControllerCollection : ReadOnlyCollectionBase
    {
        internal DomainControllerCollection(IEnumerable items)
        {
            InnerList.AddRange(items.Cast<object>().ToList());
        }
    }

    /// <summary>Directory servers.</summary>
    public class ReadOnlyDirectoryServerCollection : ReadOnlyCollectionBase
    {
        internal ReadOnlyDirectoryServerCollection(IEnumerable items)
        {
            InnerList.AddRange(items.Cast<object>().ToList());
        }
    }

    /// <summary>FSMO roles.</summary>
    public class ActiveDirectoryRoleCollection : ReadOnlyCollectionBase
    {
        internal ActiveDirectoryRoleCollection(IEnumerable items)
        {
            InnerList.AddRange(items.Cast<object>().ToList());
        }
    }

    /// <summary>Sites of a forest.</summary>
    public class ReadOnlySiteCollection : ReadOnlyCollectionBase
    {
        internal ReadOnlySiteCollection(IEnumerable items)
        {
            InnerList.AddRange(items.Cast<object>().ToList());
        }
    }

    /// <summary>Sites of a site link.</summary>
    public class ActiveDirectorySiteCollection : ReadOnlyCollectionBase
    {
        internal ActiveDirectorySiteCollection(IEnumerable items)
        {
            InnerList.AddRange(items.Cast<object>().ToList());
        }
    }

    /// <summary>Site links.</summary>
    public class ReadOnlySiteLinkCollection : ReadOnlyCollectionBase
    {
        internal ReadOnlySiteLinkCollection(IEnumerable items)
        {
            InnerList.AddRange(items.Cast<object>().ToList());
        }
    }

    /// <summary>Subnets.</summary>
    public class ActiveDirectorySubnetCollection : ReadOnlyCollectionBase
    {
        internal ActiveDirectorySubnetCollection(IEnumerable items)
        {
            InnerList.AddRange(items.Cast<object>().ToList());
        }
    }
}
