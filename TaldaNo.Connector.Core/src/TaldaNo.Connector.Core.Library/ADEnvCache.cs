using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using ZENMEZO.Core.Helpers.Log4net;
using ZENMEZO.Core.Helpers.Quartz;
using TaldaNo.Connector.Core.Data;
using log4net;
using System.Diagnostics.CodeAnalysis;
namespace TaldaNo.Connector.Core.Library
{
    /// <summary>
    /// A class that caches AD environment info (forests, domains, controllers, sites, links, etc)
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
    public class ADEnvCache : IADEnvManager
    {
        /// <summary>
        /// Logger for this class
        /// </summary>
        private static readonly ILog s_logger = LogManager.GetLogger("ADEnvCache");

        /// <summary>
        /// Cached forest-to-sitelink cache.
        /// </summary>
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, DataEntity>> m_siteLinkCache = new ConcurrentDictionary<string, ConcurrentDictionary<string, DataEntity>>();

        /// <summary>
        /// Cache of DC info
        /// </summary>
        private readonly ConcurrentDictionary<string, DataEntity> m_domainControllerCache = new ConcurrentDictionary<string, DataEntity>();

        /// <summary>
        /// Cache of domain info
        /// </summary>
        private readonly ConcurrentDictionary<string, DataEntity> m_domainCache = new ConcurrentDictionary<string, DataEntity>();

        /// <summary>
        /// Cache of forest info
        /// </summary>
        private readonly ConcurrentDictionary<string, DataEntity> m_forestCache = new ConcurrentDictionary<string, DataEntity>();

        /// <summary>
        /// Contains the name of forest which current host has joined.
        /// </summary>
        private string m_currentForestName;

        /// <summary>
        /// Contains the name of domain which current host has joined.
        /// </summary>
        private string m_currentDomainName;

        /// <summary>
        /// Cache of domain names and if they were discovered
        /// </summary>
        private ConcurrentDictionary<string, bool> m_discoveredDomains = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// Cache of domain controller root DSE connections.
        /// </summary>
        /// <remarks>
        /// Keyed by DC LDAP path
        /// Can be replaced with a generic cache if needed.
        /// </remarks>
        private readonly KeyedObjectCache<string, GenericKeyedObjectCacheEntry<System.DirectoryServices.DirectoryEntry>> m_domainControllerConnectionCache =
            new KeyedObjectCache<string, GenericKeyedObjectCacheEntry<System.DirectoryServices.DirectoryEntry>>(
                TimeSpan.FromMinutes(
                Settings.GetInt("AD.CachedADConnection.SweepTime", 5)),
                    Settings.GetInt("AD.CachedADConnection.SizeLimit", int.MaxValue),
                    Settings.GetBool("AD.CachedADConnection.UpdateTimestampOnRead", true)
                    );

        /// <summary>
        /// An event that gets triggered when the cache is fully initialized.
        /// </summary>
        /// <remarks>
        /// Always check <see cref="CheckInitialized"/> before accessing any value in the cache,
        /// Or after moving from the <see cref="m_initializedEvent"/>.
        /// This way we make sure that the cache is fully initialized, and didn't get intialized in only partial manner.
        /// </remarks>
        private readonly ManualResetEvent m_initializedEvent = new ManualResetEvent(false);

        /// <summary>
        /// A lock that syncs updates of the cache.
        /// Basically it ensures that only one Update() can run at a time.
        /// </summary>
        private readonly object m_updateLock = new object();

        /// <summary>
        /// A lock that syncs updates of site info (see <see cref="UpdateSiteInfo"/>).
        /// </summary>
        private readonly object m_updateSiteInfoLock = new object();

        /// <summary>
        /// Compare results for when the "X" object should be returned before "Y"
        /// </summary>
        private const int COMPARE_RESULT_PREFER_X = -1;

        /// <summary>
        /// Compare results for when the "Y" object should be returned before "X"
        /// </summary>
        private const int COMPARE_RESULT_PREFER_Y = 1;

        /// <summary>
        /// Compare results for when there is no inherent preference about which comes first
        /// </summary>
        private const int COMPARE_RESULT_NO_PREFERENCE = 0;

        /// <summary>
        /// If true, always return the DC that was most recently successfully connected-to, regardless of site affinity as a factor in the sort order
        /// </summary>
        /// <remarks>
        /// Constant from app settings.
        /// </remarks>
        private static readonly bool s_alwaysPreferMostRecentDC = Settings.GetBool("DC.AlwaysPreferMostRecent", false);

        /// <summary>
        /// Create a new instance of the <see cref="ADEnvCache"/> class.
        /// </summary>
        public ADEnvCache()
        {
            ADUtility.ObtainCurrentSiteName();
        }

        /// <summary>
        /// Connects to the specified server's RootDSE and caches the connection.
        /// </summary>
        private void CacheDomainControllerConnection(string server, System.DirectoryServices.DirectoryEntry rootDSE)
        {
            if (string.IsNullOrEmpty(server))
            {
                return;
            }

            string cacheKeyLdapNoAuthType;
            string cacheKeyGc;
            GenericKeyedObjectCacheEntry<System.DirectoryServices.DirectoryEntry> cacheEntry;
            System.DirectoryServices.DirectoryEntry gcDirectoryEntry = null;

            bool createdLdapcn = (rootDSE == null);
            bool cachedLdapcn = false;
            bool cachedGc = false;

            try
            {
                if (!createdLdapcn)
                {
                    // We have been passed a valid ldapcn.  Discover the LDAP signing options and cache the CN.
                    int authType = (int)rootDSE.AuthenticationType;
                    cacheKeyLdapNoAuthType = rootDSE.Path + ":" + authType;
                    cacheKeyGc = rootDSE.Path.Replace("LDAP://", "GC://") + ":" + authType;
                }
                else
                {
                    // Note: Can't use GSSAPI unless we resolve DNS name for specified host string, so don't try to do it.
                    // This will end up using default ADSI sealing and signing options, instead of GSSAPI.
                    rootDSE = ADUtility.NewDirectoryEntry("LDAP://" + server + "/RootDSE");

                    int authType = (int)rootDSE.AuthenticationType;
                    cacheKeyLdapNoAuthType = rootDSE.Path + ":" + authType;
                    cacheKeyGc = rootDSE.Path.Replace("LDAP://", "GC://") + ":" + authType;

                    // Already cached?
                    if (m_domainControllerConnectionCache.TryGetValue(cacheKeyLdapNoAuthType, out cacheEntry))
                    {
                        return;
                    }
                }

                try
                {
                    s_logger.VerboseDebug("Caching connection to " + server + ": " + (string)rootDSE.Properties["serverName"].Value);

                    TimeSpan ttl = TimeSpan.FromSeconds(Settings.GetInt("AD.CachedADConnection.TTL", int.MaxValue));

                    // Add a cache entry for ldap.
                    var cacheEntryLdap = new GenericKeyedObjectCacheEntry<System.DirectoryServices.DirectoryEntry>(rootDSE, ttl);
                    m_domainControllerConnectionCache.Add(cacheKeyLdapNoAuthType, cacheEntryLdap, true);
                    cachedLdapcn = true;

                    bool useServerBind = ((rootDSE.AuthenticationType & System.DirectoryServices.AuthenticationTypes.ServerBind) == System.DirectoryServices.AuthenticationTypes.ServerBind);

                    // replace ldap.* with gc.* and/or gc port
                    if (!useServerBind || ADUtility.IsGCReady(rootDSE))
                    {
                        string defaultNamingContext = (string)rootDSE.Properties["rootDomainNamingContext"].Value;

                        // Cache the GC connection as well
                        string s = "GC://" + rootDSE.Path.Substring("LDAP://".Length, rootDSE.Path.Length - "LDAP://RootDSE".Length) + defaultNamingContext;
                        gcDirectoryEntry = useServerBind ?
                            ADUtility.NewDirectoryEntry(s) :
                            ADUtility.NewDirectoryEntryWithoutServerBind(s);

                        try
                        {
                            gcDirectoryEntry.RefreshCache(new string[] { "distinguishedName" });

                            // Add a cache entry for gc, so we don't have to bind again later.
                            var cacheEntryGc = new GenericKeyedObjectCacheEntry<System.DirectoryServices.DirectoryEntry>(gcDirectoryEntry, ttl);
                            m_domainControllerConnectionCache.Add(cacheKeyGc, cacheEntryGc, true);
                            cachedGc = true;
                        }
                        catch (COMException e)
                        {
                            s_logger.DebugFormat("Cannot bind to GC by {0}: {1}", s, e);
                        }
                    }
                }
                catch (Exception ex)
                {
                    s_logger.WarnFormat("Failed to cache connection to {0}: {1}", rootDSE.Path, ex);
                }
            }
            finally
            {
                // The call will dispose of the ldapcn that has been passed to us, if it wasn't saved in the cache.
                if (createdLdapcn && rootDSE != null && !cachedLdapcn)
                {
                    // We created it, and failed to save in the cache.  Dispose it.
                    SafeDispose(rootDSE);
                }

                if (gcDirectoryEntry != null && !cachedGc)
                {
                    SafeDispose(gcDirectoryEntry);
                }
            }
        }

        /// <summary>
        /// Calculates the cost for this DC, based on the site link costs dictated by the current forest.
        /// </summary>
        /// <returns>
        /// The lowest cost between the home site and the DC's site, based on the link lists in the current forest,
        /// or int.MaxValue if no link was found.
        /// </returns>
        private int CalculateCostForDomainController(DataEntity dcInfo)
        {
            string mySite = ADUtility.GetCurrentSiteName();
            string tgtSite = dcInfo.Get(DomainControllerFields.SiteName, (string)null);

            if (mySite == null || tgtSite == null)
            {
                return int.MaxValue;
            }

            mySite = mySite.ToLowerInvariant();
            tgtSite = tgtSite.ToLowerInvariant();

            if (mySite == tgtSite)
            {
                return 0;
            }

            // We always use current forest to calculate cost
            string tgtForestName = dcInfo.Get(DomainControllerFields.ForestName, (string)null);

            if (tgtForestName == null)
            {
                return int.MaxValue;
            }

            tgtForestName = tgtForestName.ToLowerInvariant();
            string tgtDcName = dcInfo.Get(DomainControllerFields.Name, (string)null);

            s_logger.VerboseDebugFormat("Calculating cost for {0} to {1} traversal given DC {2} and forest: {3}", mySite, tgtSite, tgtDcName, tgtForestName);

            // Get site/link list in that forest in cache
            ConcurrentDictionary<string, DataEntity> link2Info = null;

            // We have to know the site links of current (home) forest in order to calculate cost.
            // If we cannot retrieve site link of a certain forest, return a max cost.
            if (!m_siteLinkCache.TryGetValue(tgtForestName, out link2Info))
            {
                s_logger.VerboseDebugFormat("Forest not in cache, returning max cost for now");
                dcInfo.Set(DomainControllerFields.LastCostCalculated, int.MaxValue);
                return int.MaxValue;
            }

            int minCost = int.MaxValue;

            // Find the intersection of sites with both current site and DC's site. The cost is the lowest one in the intersections.
            foreach (var link in link2Info.Values)
            {
                // site name list in link info
                List<string> sites = link.Get<List<string>>(SiteLinkFields.Sites, null);
                int cost = link.Get(SiteLinkFields.Cost, int.MaxValue);

                if (sites != null
                    && sites.Contains(tgtSite)
                    && sites.Contains(mySite))
                {
                    minCost = Math.Min(minCost, cost);

                    s_logger.VerboseDebugFormat("Found link {0} cost: {1} current calculated cost: {2}", link.Get(SiteLinkFields.Name), cost, minCost);
                }
            }

            s_logger.VerboseDebugFormat("Final cost for {0} to {1} traversal given DC {2} and forest {3} is: {4}", mySite, tgtSite, tgtDcName, tgtForestName, minCost);

            // Save last cost calculated value
            dcInfo.Set(DomainControllerFields.LastCostCalculated, minCost);

            return minCost;
        }

        /// <summary>
        /// Checks whether the cache was initialized, if not waits until initialized or the init timeout elapses.
        /// </summary>
        private void CheckInitialized()
        {
            if (!m_initializedEvent.WaitOne(0))
            {
                int initTimeoutMs = Settings.GetInt("AD.InitTimeoutMS", 120000);
                CancellationToken token = new CancellationTokenSource(initTimeoutMs).Token;
                ProxyOperationContext.StartTask(() =>
                {
                    // Notice - In the foreign domain scenario, we might hang a thread for the entire operation timeout in this call.
                    Update(token, false /* no force */, "CheckInitialized");

                }, token);

                s_logger.DebugFormat("Wait in CheckInitialized with {0} ms timeout", initTimeoutMs);
                WaitHandle.WaitAny(new WaitHandle[] {
                    m_initializedEvent,
                    token.WaitHandle});
                s_logger.DebugFormat("Wait completed in CheckInitialized");
            }
        }

        /// <summary>
        /// Compares two DCs as part of a sort.
        /// </summary>
        private int CompareDomainControllers(DataEntity x, DataEntity y)
        {
            return CompareDomainControllers(x, y, includeOnlineStatus: true, preferMostRecent: s_alwaysPreferMostRecentDC);
        }

        /// <summary>
        /// Compares two DCs as part of a sort.  Callers can optionally exclude the influence of the online status when sorting.
        /// </summary>
        private int CompareDomainControllers(DataEntity x, DataEntity y, bool includeOnlineStatus, bool preferMostRecent)
        {
            if (x == y)
            {
                // Same object instance, or both null, so these are equal
                return COMPARE_RESULT_NO_PREFERENCE;
            }
            else if (x == null)
            {
                // Object y should come before object x for the sort
                return COMPARE_RESULT_PREFER_Y;
            }
            else if (y == null)
            {
                // Object x should come before object y for the sort
                return COMPARE_RESULT_PREFER_X;
            }

            if (includeOnlineStatus)
            {
                var xIsOnline = x.Get(DomainControllerFields.IsOnline, false);
                var yIsOnline = y.Get(DomainControllerFields.IsOnline, false);

                if (xIsOnline && !yIsOnline)
                {
                    return COMPARE_RESULT_PREFER_X;
                }
                else if (yIsOnline && !xIsOnline)
                {
                    return COMPARE_RESULT_PREFER_Y;
                }
            }

            var mySiteName = ADUtility.GetCurrentSiteName();
            var xSiteName = x.Get(DomainControllerFields.SiteName, (string)null);
            var ySiteName = y.Get(DomainControllerFields.SiteName, (string)null);

            // Close first: prefer DCs in this site
            if (xSiteName != ySiteName) // (somewhat superfluous check just to avoid extra string comparisons)
            {
                if (string.Equals(xSiteName, mySiteName, StringComparison.OrdinalIgnoreCase))
                {
                    return COMPARE_RESULT_PREFER_X;
                }
                else if (string.Equals(ySiteName, mySiteName, StringComparison.OrdinalIgnoreCase))
                {
                    return COMPARE_RESULT_PREFER_Y;
                }
            }

            // Close second: save unnecessary WAN traffic if not too onerous
            // (use cost, not site name, because only cost respects transitive site link relationships and forest trust relationships)
            if (Settings.GetBool("AD.IncludeSiteCostInDcSelect", true))
            {
                int xCost = GetLinkCostForDomainController(x);
                int yCost = GetLinkCostForDomainController(y);
                if (xCost < yCost)
                {
                    return COMPARE_RESULT_PREFER_X;
                }
                else if (yCost < xCost)
                {
                    return COMPARE_RESULT_PREFER_Y;
                }
            }

            // Far third: prefer to balance connections among DCs
            DateTime xLastConnected = x.Get(DomainControllerFields.LastConnected, DateTime.MinValue);
            DateTime yLastConnected = y.Get(DomainControllerFields.LastConnected, DateTime.MinValue);

            if (preferMostRecent)
            {
                return COMPARE_RESULT_PREFER_X * xLastConnected.CompareTo(yLastConnected);
            }
            else
            {
                if (xLastConnected < yLastConnected)
                {
                    return COMPARE_RESULT_PREFER_X;
                }
                else if (yLastConnected < xLastConnected)
                {
                    return COMPARE_RESULT_PREFER_Y;
                }
            }

            // no way to prefer one over the other - pick randomly
            // (this helps evenly balance connections among DCs)
            return Random.Instance.Next(COMPARE_RESULT_PREFER_X, COMPARE_RESULT_PREFER_Y + 1);
        }

        /// <summary>
        /// Compares two DCs as part of a sort, putting the DCs the caller prefers first.
        /// </summary>
        private int CompareDomainControllersWithPreference(DataEntity x, DataEntity y, Func<DataEntity, bool> isPreferredDC)
        {
            bool xIsPreferred = isPreferredDC != null && isPreferredDC(x);
            bool yIsPreferred = isPreferredDC != null && isPreferredDC(y);

            if (xIsPreferred != yIsPreferred)
            {
                if (xIsPreferred)
                {
                    return COMPARE_RESULT_PREFER_X;
                }
                else if (yIsPreferred)
                {
                    return COMPARE_RESULT_PREFER_Y;
                }
            }

            return CompareDomainControllers(x, y);
        }

        /// <summary>
        /// Compares two domains as part of a sort, putting domains of the current forest first.
        /// </summary>
        private int CompareDomains(DataEntity x, DataEntity y)
        {
            if (x == y)
            {
                return COMPARE_RESULT_NO_PREFERENCE;
            }
            else if (x == null)
            {
                return COMPARE_RESULT_PREFER_Y;
            }
            else if (y == null)
            {
                return COMPARE_RESULT_PREFER_X;
            }

            var xIsCurrentForest = x.Get(DomainFields.IsCurrentForest, false);
            var yIsCurrentForest = y.Get(DomainFields.IsCurrentForest, false);

            if (xIsCurrentForest && !yIsCurrentForest)
            {
                return COMPARE_RESULT_PREFER_X;
            }
            else if (yIsCurrentForest && !xIsCurrentForest)
            {
                return COMPARE_RESULT_PREFER_Y;
            }

            return COMPARE_RESULT_NO_PREFERENCE;
        }

        /// <summary>
        /// Compares two forests as part of a sort, putting the current forest first.
        /// </summary>
        private int CompareForests(DataEntity x, DataEntity y)
        {
            if (x == y)
            {
                return COMPARE_RESULT_NO_PREFERENCE;
            }
            else if (x == null)
            {
                return COMPARE_RESULT_PREFER_Y;
            }
            else if (y == null)
            {
                return COMPARE_RESULT_PREFER_X;
            }

            var xIsCurrentForest = x.Get(ForestFields.IsCurrentForest, false);
            var yIsCurrentForest = y.Get(ForestFields.IsCurrentForest, false);

            if (xIsCurrentForest && !yIsCurrentForest)
            {
                return COMPARE_RESULT_PREFER_X;
            }
            else if (yIsCurrentForest && !xIsCurrentForest)
            {
                return COMPARE_RESULT_PREFER_Y;
            }

            return COMPARE_RESULT_NO_PREFERENCE;
        }

        private static bool FindSitesFromForeignForests()
        {
            return Settings.ActiveDirectoryFindSiteInfoFromForeignForests && Settings.ActiveDirectoryDiscoverForeignForests;
        }

        /// <summary>
        /// Filters DCs which this service can attempt to connect to now.
        /// </summary>
        private bool GetAvailableDomainControllerFilter(DataEntity dcInfo)
        {
            // DC is online, so it is available from this filter's perspective
            if (dcInfo.Get<bool>(DomainControllerFields.IsOnline, false))
            {
                return true;
            }

            // DC is offline, so determine how much time has elapsed
            // since the last connection attempt.
            DateTime lastConnectedUtc = dcInfo.Get<DateTime>(DomainControllerFields.LastConnected, DateTime.MinValue);
            TimeSpan timeSinceLastConnect = DateTime.UtcNow - lastConnectedUtc;

            TimeSpan retryInterval = TimeSpan.FromSeconds(Settings.GetInt("AD.DcOfflineRetrySeconds", 1800));

            // The DC is only available if the time since the last connect is less than the retry interval
            return timeSinceLastConnect < retryInterval;
        }

        /// <inheritdoc/>
        public IEnumerable<DataEntity> GetAvailableDomainControllers(Func<DataEntity, bool> predicate, Func<DataEntity, bool> isPreferredDC)
        {
            // trace every DC and the values for properties we care about when sifting and ordering for caller use
            var dumpDC = new Func<DataEntity, string>(dc => $"{dc.Get(DomainControllerFields.Name, string.Empty)}, " +
                                                            $"Forest: {dc.Get(DomainControllerFields.ForestName, string.Empty)}, " +
                                                            $"Domain: {dc.Get(DomainControllerFields.DomainName, string.Empty)}, " +
                                                            $"Site: {dc.Get(DomainControllerFields.SiteName, string.Empty)}, " +
                                                            $"Online: {dc.Get(DomainControllerFields.IsOnline, false)}, " +
                                                            $"Cost: {dc.Get(DomainControllerFields.LastCostCalculated, int.MaxValue)}");

            CheckInitialized();
            s_logger.VerboseDebugFormat("GetAvailableDomainControllers - base list:\n  {0}", m_domainControllerCache.Values.DumpToString($"\n  ", dumpDC));

            // Our goal is to get back a list of DCs for the caller which contains:
            // * any online DCs, in order of preference to connect to them
            // * some number of offline DCs, in order of preference to retry them

            var onlineDCs = m_domainControllerCache.
                Values.
                Where(dcInfo => GetAvailableDomainControllerFilter(dcInfo) && predicate(dcInfo)).
                OrderBy(v => v, Comparer<DataEntity>.Create((x, y) => CompareDomainControllersWithPreference(x, y, isPreferredDC))).ToArray();

            s_logger.VerboseDebugFormat("GetAvailableDomainControllers - online list:\n  {0}", onlineDCs.DumpToString($"\n  ", dumpDC));

            // Sort & select all the offline DCs which match the criteria, returning the configured number of them
            var offlineDCs = m_domainControllerCache.
                Values.
                Where(dcInfo => (dcInfo.Get(DomainControllerFields.IsOnline, false) == false) && predicate(dcInfo)).
                OrderBy(v => v, Comparer<DataEntity>.Create((x, y) => CompareDomainControllers(x, y, includeOnlineStatus: false, preferMostRecent: true))).
                Take(Settings.GetInt("AD.DcOfflineRetryCount", 1)).ToArray();

            s_logger.VerboseDebugFormat("GetAvailableDomainControllers - offline list:\n  {0}", offlineDCs.DumpToString($"\n  ", dumpDC));

            // Combine the list of online and offline DCs for the caller, and pull associated properties if necessary
            var allDCs = onlineDCs.Concat(offlineDCs).Distinct().ToArray();

            if (Settings.GetBool("AD.DumpResultControllerList", false))
            {
                s_logger.DebugFormat("GetAvailableDomainControllers - result list:\n  {0}", allDCs.DumpToString($"\n  ", dumpDC));
            }

            return allDCs.Select(GetDomainControllerInfo);
        }

        /// <inheritdoc/>
        public DataEntity GetDomain(string domainName)
        {
            return GetDomains(
                domainInfo =>
                {
                    var fqdn = domainInfo.Get(DomainFields.Fqdn, (string)null);
                    var netbiosName = domainInfo.Get(DomainFields.NetBiosName, (string)null);

                    if (string.Equals(domainName, fqdn, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }

                    if (string.Equals(domainName, netbiosName, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }

                    return false;
                }).SingleOrDefault();
        }

        /// <inheritdoc/>
        public DataEntity GetDomainController(string serverName)
        {
            return GetDomainControllers(
                dcInfo =>
                {
                    var name = dcInfo.Get(DomainControllerFields.Name, (string)null);

                    return string.Equals(serverName, name, StringComparison.OrdinalIgnoreCase);
                }).SingleOrDefault();
        }

        /// <summary>
        /// Gets a snapshot of the information about the given domain controller, by retrieving updated site/cost if available,
        /// and connection info that may have been cached.
        /// </summary>
        private DataEntity GetDomainControllerInfo(DataEntity dcInfo)
        {
            var name = dcInfo.Get(DomainControllerFields.Name, (string)null);

            // ensure connection cached (always)
            if (name != null)
            {
                // we don't have root DSE for this controller or its connection, so we simply create the connection
                CacheDomainControllerConnection(name, null);
            }

            // return clone of cache item to give caller consistent info
            return new DataEntity(dcInfo);
        }

        /// <summary>
        /// Provides key to use for dict indexed on name
        /// </summary>
        private string GetDomainControllerKey(DataEntity dcInfo)
        {
            if (!dcInfo.TryGet(DomainControllerFields.Name, out string val) || val == null)
            {
                return null;
            }

            return val.ToLower();
        }

        /// <inheritdoc/>
        public IEnumerable<DataEntity> GetDomainControllers(Func<DataEntity, bool> predicate)
        {
            CheckInitialized();

            return m_domainControllerCache.
                Values.
                Where(predicate).
                Select(GetDomainControllerInfo).
                OrderBy(v => v, Comparer<DataEntity>.Create(CompareDomainControllers));
        }

        /// <summary>
        /// Provides key to use for dict indexed on FQDN
        /// </summary>
        private string GetDomainKey(DataEntity domainInfo)
        {
            if (!domainInfo.TryGet(DomainFields.Fqdn, out string val) || val == null)
            {
                return null;
            }

            return val.ToLower();
        }

        /// <inheritdoc/>
        public string GetDomainNameFromUserOrComputerSid(SecurityIdentifier principalSid)
        {
            CheckInitialized();

            var matchingDomain = m_domainCache.Values.SingleOrDefault(
                entity =>
                {
                    var domainSid = entity.Get<SecurityIdentifier>(DomainFields.Sid, null);

                    if (domainSid == null)
                    {
                        return false;
                    }

                    return principalSid.IsEqualDomainSid(domainSid);
                });

            if (matchingDomain == null)
            {
                return null;
            }

            return matchingDomain.Get<string>(DomainFields.Fqdn);
        }

        /// <inheritdoc/>
        public List<DataEntity> GetDomains(Func<DataEntity, bool> predicate)
        {
            CheckInitialized();

            return m_domainCache.Values.
                Where(predicate).
                Select(v => new DataEntity(v)).
                OrderBy(v => v, Comparer<DataEntity>.Create(CompareDomains)).
                ToList();
        }

        /// <summary>
        /// Provides key to use for dict indexed on name
        /// </summary>
        private string GetForestKey(DataEntity forestInfo)
        {
            if (!forestInfo.TryGet(ForestFields.Name, out string val) || val == null)
            {
                return null;
            }

            return val.ToLower();
        }

        /// <inheritdoc/>
        public string GetForestNameFromUserOrComputerSid(SecurityIdentifier principalSid)
        {
            CheckInitialized();

            // Since every domain in the forest will have the same SID prefix, it is sufficient to look through the domain info
            var matchingDomain = m_domainCache.Values.SingleOrDefault(
                entity =>
                {
                    var domainSid = entity.Get<SecurityIdentifier>(DomainFields.Sid, null);

                    if (domainSid == null)
                    {
                        return false;
                    }

                    return principalSid.IsEqualDomainSid(domainSid);
                });

            if (matchingDomain == null)
            {
                return null;
            }

            return matchingDomain.Get<string>(DomainFields.ForestName);
        }

        /// <inheritdoc/>
        public List<DataEntity> GetForests(Func<DataEntity, bool> predicate)
        {
            CheckInitialized();

            return m_forestCache.Values.
                Where(predicate).
                Select(v => new DataEntity(v)).
                OrderBy(v => v, Comparer<DataEntity>.Create(CompareForests)).
                ToList();
        }

        /// <summary>
        /// Gets the cost of communication between the current host and the DC specified by <paramref name="dcInfo"/>.
        /// </summary>
        /// <returns>
        /// The cost of communication.
        /// </returns>
        private int GetLinkCostForDomainController(DataEntity dcInfo)
        {
            if (m_siteLinkCache.Count == 0)
            {
                s_logger.VerboseDebugFormat("Site link topology not yet known, or empty, cannot calculate cost to {0}", dcInfo.Get(DomainControllerFields.Name, "<Unknown>"));
                return int.MaxValue;
            }

            return CalculateCostForDomainController(dcInfo);
        }

        /// <inheritdoc/>
        public void MarkDomainControllerOffline(DataEntity dcInfo)
        {
            UpdateDomainControllerInfo(dcInfo, false, DateTime.UtcNow);
        }

        /// <inheritdoc/>
        public void MarkDomainControllerOnline(DataEntity dcInfo)
        {
            UpdateDomainControllerInfo(dcInfo, true, DateTime.UtcNow);
        }

        /// <summary>
        /// Marks that a certain domain is already enumerated.
        /// </summary>
        private void MarkDomainDiscovered(string domainName)
        {
            if (string.IsNullOrEmpty(domainName))
            {
                return;
            }

            if (m_discoveredDomains.TryUpdate(domainName, true, false))
            {
                // Not initialized yet, we need to check all domains are discovered
                if (!m_initializedEvent.WaitOne(0))
                {
                    // If every domain is discovered, then the initialization is completed.
                    if (m_discoveredDomains.All(d => d.Value))
                    {
                        s_logger.Debug("All current forest domains have been discovered.");

                        m_initializedEvent.Set();
                    }
                }
            }
        }

        /// <summary>
        /// Disposes AD object safely
        /// </summary>
        private static void SafeDispose(System.DirectoryServices.DirectoryEntry directoryEntry)
        {
            try
            {
                directoryEntry?.Dispose();
            }
            catch (Exception ex)
            {
                s_logger.WarnFormat("Unexpected exception caught in SafeDispose: {0}", ex);
            }
        }

        /// <inheritdoc/>
        public void Update(CancellationToken cancelToken, bool force, string tag)
        {
            if (!m_initializedEvent.WaitOne(0))
            {
                // Not initialized
                if (!Monitor.TryEnter(m_updateLock, 0))
                {
                    // Lock is owned by another thread, wait for it
                    s_logger.Debug("Waiting for AD cache initialization complete");

                    // Wait until either the cache is initialized or the current operation is cancelled.
                    WaitHandle.WaitAny(new WaitHandle[] {
                        m_initializedEvent,
                        cancelToken.WaitHandle});

                    s_logger.Debug("AD cache initialized");

                    return;
                }
            }
            else if (!Monitor.TryEnter(m_updateLock, 0))
            {
                // Initialized, but update is in progress in another thread.
                s_logger.Debug("Skip updating since it is being updated in another thread");

                return;
            }

            s_logger.DebugFormat("Start updating AD cache, tag={0}", tag);
            s_logger.DebugFormat("All settings:\n{0}", Settings.DumpAllSetttings());
            try
            {
                string[] desiredServers = Settings.ActiveDirectoryWhiteListedDomainControllers;

                // If we're given a explicit list of DCs to whitelist, don't discover
                if (desiredServers.Length > 0)
                {
                    s_logger.DebugFormat("Updating using desired server list");
                    UpdateUserSpecifiedDomainControllerInfo(desiredServers, cancelToken);
                }
                else
                {
                    s_logger.DebugFormat("Updating by discovery");
                    UpdateByDiscovery(cancelToken);
                }
            }
            finally
            {
                s_logger.DebugFormat("Finished updating AD cache, tag={0}", tag);

                // Notice: If the operation is cancelled during above procedures, the cache might not be completely filled.
                // We still mark "Initialized" to release waiting thread.
                // There might be concurrency issue here. If we mark "Initialized" before LDAP call finishes, it might leave some 
                // important values unfilled (e.g. Sid in cache of domain could be null)
                if (!cancelToken.IsCancellationRequested)
                {
                    m_initializedEvent.Set();
                }

                Monitor.Exit(m_updateLock);
            }
        }

        /// <summary>
        /// Gets the AD environment information by using newly discovered domain controllers.
        /// </summary>
        private void UpdateByDiscovery(CancellationToken cancelToken)
        {
            try
            {
                using (var forest = Forest.GetCurrentForest())
                {
                    if (!cancelToken.IsCancellationRequested)
                    {
                        m_currentForestName = forest.Name;
                        var domains = forest.Domains.OfType<Domain>().Select(d => new KeyValuePair<string, bool>(d.Name, false));
                        m_discoveredDomains = new ConcurrentDictionary<string, bool>(domains);

                        FindFromForest(forest, cancelToken);

                        bool shouldDiscoverFromTrustedForests = Settings.ActiveDirectoryDiscoverForeignForests;
                        s_logger.DebugFormat("shouldDiscoverFromTrustedForests={0}", shouldDiscoverFromTrustedForests);

                        if (shouldDiscoverFromTrustedForests)
                        {
                            FindFromTrustedForests(forest, cancelToken);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                s_logger.ErrorFormat("Failed to bind to current forest: {0}", e);
            }
        }

        /// <summary>
        /// Updates the domain cache for given domain controller object and root DSE pair.
        /// </summary>
        private void UpdateDomainControllerInfo(System.DirectoryServices.DirectoryEntry rootDSE, CancellationToken cancelToken)
        {
            string server = (string)rootDSE.Properties["dnsHostName"].Value;
            string domainName = ADUtility.DomainFromDN((string)rootDSE.Properties["defaultNamingContext"].Value);
            string forestName = ADUtility.DomainFromDN((string)rootDSE.Properties["rootDomainNamingContext"].Value);
            string serverParentDN = ADUtility.GetParentDN(ADUtility.GetParentDN((string)rootDSE.Properties["serverName"].Value));

            string siteName;
            using (System.DirectoryServices.DirectoryEntry siteDirectoryEntry = ADUtility.NewDirectoryEntry("LDAP://" + server + "/" + ADUtility.EscapeForLdapPath(serverParentDN)))
            {
                siteName = (string)siteDirectoryEntry.Properties["name"].Value;
            }

            bool isGC = ADUtility.IsGCReady(rootDSE);

            DataEntity dcInfo = new DataEntity();
            dcInfo.Set(DomainControllerFields.ForestName, forestName);
            dcInfo.Set(DomainControllerFields.DomainName, domainName);
            dcInfo.Set(DomainControllerFields.Name, server);
            dcInfo.Set(DomainControllerFields.SiteName, siteName);
            dcInfo.Set(DomainControllerFields.IsGC, isGC);
            UpdateDomainControllerInfo(dcInfo, rootDSE, cancelToken);
        }

        /// <summary>
        /// Updates the domain cache for given domain controller.
        /// </summary>
        private void UpdateDomainControllerInfo(DomainController dc, Domain domain, Forest forest, CancellationToken cancelToken)
        {
            string dcName = null;
            DataEntity dcInfo = new DataEntity();
            System.DirectoryServices.DirectoryEntry rootDSE = null;
            try
            {
                dcName = dc.Name;
                dcInfo.Set(DomainControllerFields.Name, dcName);
                dcInfo.Set(DomainControllerFields.DomainName, domain.Name);
                dcInfo.Set(DomainControllerFields.ForestName, forest.Name);
                dcInfo.Set(DomainControllerFields.SiteName, dc.SiteName);
                dcInfo.Set(DomainControllerFields.IsGC, dc.IsGlobalCatalog());

                rootDSE = ADUtility.NewDirectoryEntry("LDAP://" + dcName + "/" + "RootDSE");
                UpdateDomainControllerInfo(dcInfo, rootDSE, cancelToken);
            }
            catch (COMException e)
            {
                s_logger.InfoFormat("Cannot bind to domain controller {0}: {1}", dcName, e);
                SafeDispose(rootDSE);
                MarkDomainControllerOffline(dcInfo);
            }
            catch (ActiveDirectoryServerDownException e)
            {
                s_logger.InfoFormat("Domain controller {0} is down: {1}", dcName, e);
                SafeDispose(rootDSE);
                MarkDomainControllerOffline(dcInfo);
            }
            catch (Exception ex)
            {
                s_logger.WarnFormat("Failed to update information from domain controller {0}: {1}", dcName, ex);
                SafeDispose(rootDSE);
                MarkDomainControllerOffline(dcInfo);
            }
        }

        /// <summary>
        /// Updates the domain controller cache using given ldap root DSE.
        /// Will delegate to more functions here based on what it has got.
        /// </summary>
        private void UpdateDomainControllerInfo(DataEntity dcInfo, System.DirectoryServices.DirectoryEntry rootDSE, CancellationToken cancelToken)
        {
            string server = dcInfo.Get(DomainControllerFields.Name, (string)null);
            string forestName = dcInfo.Get(DomainControllerFields.ForestName, (string)null);

            if (m_currentForestName == null)
            {
                m_currentForestName = Settings.GetString("AD.ForestName", null) ?? Forest.GetCurrentForest().Name;
            }

            dcInfo.Set(DomainControllerFields.IsCurrentForest, string.Equals(forestName, m_currentForestName, StringComparison.OrdinalIgnoreCase));

            object[] capabilities = rootDSE.Properties["supportedCapabilities"].Value as object[];
            bool isReadOnly = capabilities != null && capabilities.Contains("1.2.840.113556.1.4.1920");

            dcInfo.Set(DomainControllerFields.IsReadOnly, isReadOnly);

            string strFuncLevel = rootDSE.Properties["domainControllerFunctionality"].Value as string;

            if (strFuncLevel != null)
            {
                DomainControllerFunctionalLevel dcFuncLevel = (DomainControllerFunctionalLevel)int.Parse(strFuncLevel);
                dcInfo.Set(DomainControllerFields.FunctionalityLevel, dcFuncLevel);
            }

            object[] supportedControl = rootDSE.Properties["supportedControl"].Value as object[];

            if (supportedControl != null)
            {
                dcInfo.Set(DomainControllerFields.SupportedControl, supportedControl.Cast<string>().ToArray());
            }

            try
            {
                UpdateDomainInfo(dcInfo, rootDSE, cancelToken);
            }
            catch (COMException e)
            {
                s_logger.WarnFormat("Failed to get domain information from {0}: {1}", server, e);
            }
            catch (Exception e)
            {
                s_logger.ErrorFormat("Unexpected error getting domain information from {0}: {1}", server, e);
            }

            try
            {
                UpdateForestInfo(dcInfo, rootDSE, cancelToken);
            }
            catch (COMException e)
            {
                s_logger.WarnFormat("Failed to get forest information from {0}: {1}", server, e);
            }
            catch (Exception e)
            {
                s_logger.ErrorFormat("Unexpected error getting forest information from {0}: {1}", server, e);
            }

            // we succeeded in getting information for this DC - we will allow it to be used right away.
            CacheDomainControllerConnection(server, rootDSE);
            UpdateDomainControllerInfo(dcInfo, true /* online */, DateTime.MinValue /* unknown */);
        }

        /// <summary>
        /// Updates information for a domain controller
        /// </summary>
        /// <remarks>
        /// online indicates whether the DC is online.
        /// If online and we have a valid (non mindate) time to specify, also update the DC's LastConnected value
        /// </remarks>
        private void UpdateDomainControllerInfo(DataEntity dcInfo, bool online, DateTime lastConnected)
        {

            string key = GetDomainControllerKey(dcInfo);
            if (key == null)
            {
                s_logger.Error("Marking domain controller without a name as online");
                return;
            }

            string name = dcInfo.Get(DomainControllerFields.Name, "unknown");
            if (online == false)
            {
                s_logger.DebugFormat("Domain controller is offline: {0}", name);
                dcInfo.Set(DomainControllerFields.IsOnline, false);
            }
            else
            {
                s_logger.DebugFormat("Domain controller is online: {0}", name);
                dcInfo.Set(DomainControllerFields.LastConnected, lastConnected);
                dcInfo.Set(DomainControllerFields.IsOnline, true);
            }

            if (m_currentForestName == null)
            {
                m_currentForestName = Settings.GetString("AD.ForestName", null) ?? Forest.GetCurrentForest().Name;
            }

            dcInfo.Set(DomainControllerFields.IsCurrentForest, string.Equals(dcInfo.Get(DomainControllerFields.ForestName, ""), m_currentForestName, StringComparison.OrdinalIgnoreCase));

            m_domainControllerCache.AddOrUpdate(key, dcInfo, (k, stored) =>
            {
                // special handling: unless this DC update came with a useful connection time stamp, replace with current stored timestamp
                // note: this check is done with no lock held, so it is still possible for update coll to be calling this with stale time stamp
                var newLastConnected = dcInfo.Get(DomainControllerFields.LastConnected, DateTime.MinValue);
                var storedLastConnected = stored.Get(DomainControllerFields.LastConnected, DateTime.MinValue);
                if (newLastConnected == DateTime.MinValue)
                {
                    dcInfo.Set(DomainControllerFields.LastConnected, storedLastConnected);
                }

                return dcInfo;
            });

            if (online == true)
            {
                // if the DC came back online, mark the domain discovered so we exit initialization
                MarkDomainDiscovered(dcInfo.Get(DomainControllerFields.DomainName, (string)null));
            }
        }

        /// <summary>
        /// Updates the domain cache with information from the given root DSE.
        /// </summary>
        /// <remarks>
        /// See https://msdn.microsoft.com/en-us/library/ms684290(v=vs.85).aspx for specifics on root DSE properties.
        /// </remarks>
        private void UpdateDomainInfo(DataEntity dcInfo, System.DirectoryServices.DirectoryEntry rootDSE, CancellationToken cancelToken)
        {
            var forestName = dcInfo.Get(DomainControllerFields.ForestName, (string)null);
            var domainName = dcInfo.Get(DomainControllerFields.DomainName, (string)null);
            var dcName = dcInfo.Get(DomainControllerFields.Name, (string)null);
            DataEntity domainInfo;

            if (domainName == null)
            {
                s_logger.ErrorFormat("Missing domain info for update - forestName:{0} server:{1} rootDSE:{2}", forestName, dcName, rootDSE?.Path);
                return;
            }

            // Already got everything just in case, we do not need to proceed
            if (m_domainCache.TryGetValue(domainName, out domainInfo)
                && domainInfo.Has(DomainFields.NamingContext)
                && domainInfo.Has(DomainFields.Sid)
                && domainInfo.Has(DomainFields.ForeignSecurityPrincipalsContainerDN)
                && domainInfo.Has(DomainFields.NetBiosName))
            {
                // Domain controller might be offline for a while
                return;
            }
            else
            {
                if (m_currentDomainName == null)
                {
                    m_currentDomainName = Settings.GetString("AD.DomainName", null) ?? Domain.GetCurrentDomain().Name;
                }

                var configurationContext = (string)rootDSE.Properties["configurationNamingContext"].Value;
                var namingContext = (string)rootDSE.Properties["defaultNamingContext"].Value;

                domainInfo = new DataEntity();
                domainInfo.Set(DomainFields.Fqdn, domainName);
                domainInfo.Set(DomainFields.ForestName, forestName);
                domainInfo.Set(DomainFields.IsCurrentForest, string.Equals(forestName, m_currentForestName, StringComparison.OrdinalIgnoreCase));
                domainInfo.Set(DomainFields.IsCurrentDomain, string.Equals(domainName, m_currentDomainName, StringComparison.OrdinalIgnoreCase));
                domainInfo.Set(DomainFields.NamingContext, namingContext);

                // Need to bind to DC to get domain Guid and SID
                if (dcName != null)
                {
                    using (var dse = ADUtility.NewDirectoryEntry($"LDAP://{dcName}"))
                    {
                        try
                        {
                            domainInfo.Set(DomainFields.Guid, dse.Guid);

                            var domainSid = dse.Properties["objectSid"].OfType<byte[]>().Select(bytes => new SecurityIdentifier(bytes, 0)).FirstOrDefault();
                            domainInfo.Set(DomainFields.Sid, domainSid);
                        }
                        catch (COMException ex)
                        {
                            s_logger.WarnFormat("Cannot get domain SID from {0}: {1}", dse.Path, ex);
                            // Don't return here, try to get other information
                        }
                        catch (Exception ex)
                        {
                            s_logger.ErrorFormat("Unexpected error getting domain SID from {0}: {1}", dse.Path, ex);
                            // Don't return here, try to get other information
                        }
                    }

                    try
                    {
                        // OBJ_GUID_FOREIGN_SECURITY_PRINCIPALS_CONTAINER
                        // [MS-ADTS] Section 7.2.6
                        // FSPs are added under this WKGUID under the forest's base DN
                        const string foreignSecurityPrincipalsWkguid = "22B70C67D56E4EFB91E9300FCA3DC1AA";

                        // This queries the domain controller for a well-known object within the domain that it is bound to
                        using (var dse = ADUtility.NewDirectoryEntry($"LDAP://{dcName}/<WKGUID={foreignSecurityPrincipalsWkguid},{ADUtility.EscapeForLdapPath(namingContext)}>"))
                        {
                            var foreignSecurityPrincipalsContainerDN = (string)dse.Properties["distinguishedName"].Value;

                            domainInfo.Set(DomainFields.ForeignSecurityPrincipalsContainerDN, foreignSecurityPrincipalsContainerDN);
                        }
                    }
                    catch (COMException ex)
                    {
                        s_logger.WarnFormat("Cannot get ForeignSecurityPrincipal container from {0}: {1}", dcName, ex);
                        // Don't return here, try to get other information
                    }
                    catch (Exception ex)
                    {
                        s_logger.ErrorFormat("Unexpected error getting ForeignSecurityPrincipal container from {0}: {1}", dcName, ex);
                        // Don't return here, try to get other information
                    }

                    // Domain NETBIOS name
                    using (var partitionsContainerDirectoryEntry = ADUtility.NewDirectoryEntry(string.Format("LDAP://{0}/CN=Partitions,{1}", dcName, ADUtility.EscapeForLdapPath(configurationContext))))
                    {
                        using (var ds = ADUtility.GetDirectorySearcher(partitionsContainerDirectoryEntry))
                        {
                            // Partitions under the "CN=Partitions,..." are crossRef entries, each has a ncName (property) which will 
                            // match the defaultNamingContext for the given domain.
                            ds.Filter = string.Format("(&(objectCategory=crossRef)(ncName={0}))", namingContext);
                            ds.SearchScope = System.DirectoryServices.SearchScope.Subtree;
                            ds.PropertiesToLoad.Add("nETBIOSName");

                            try
                            {
                                var result = ds.FindOne();

                                if (result != null)
                                {
                                    string netBiosName = result.Properties["nETBIOSName"].OfType<string>().FirstOrDefault();
                                    domainInfo.Set(DomainFields.NetBiosName, netBiosName);
                                }
                            }
                            catch (COMException ex)
                            {
                                s_logger.WarnFormat("Cannot get NETBIOS name for DC {0} {1}: {2}", partitionsContainerDirectoryEntry.Path, ds.Filter, ex);
                            }
                            catch (Exception ex)
                            {
                                s_logger.ErrorFormat("Unexpected error getting NETBIOS name for DC {0} {1}: {2}", partitionsContainerDirectoryEntry.Path, ds.Filter, ex);
                            }
                        }
                    }
                }

                UpdateDomainInfo(domainInfo);
            }
        }

        /// <summary>
        /// Updates the domain info cache by upserting the given domain info to it.
        /// </summary>
        private void UpdateDomainInfo(DataEntity domainInfo)
        {
            string key = GetDomainKey(domainInfo);

            if (key == null)
            {
                return;
            }

            m_domainCache.AddOrUpdate(key, domainInfo, (k, stored) => domainInfo);
        }

        /// <summary>
        /// Updates the forest info cache using given ldap root DSE.
        /// </summary>
        private void UpdateForestInfo(DataEntity dcInfo, System.DirectoryServices.DirectoryEntry rootDSE, CancellationToken cancelToken)
        {
            string forestName = dcInfo.Get(DomainControllerFields.ForestName, (string)null);

            if (forestName == null)
            {
                s_logger.ErrorFormat("Missing forest info for update - rootDSE:{0}", rootDSE?.Path);
                return;
            }

            DataEntity forestInfo;

            // Already got everything just in case, we do not need to proceed
            if (m_forestCache.TryGetValue(forestName, out forestInfo)
                && forestInfo.Has(ForestFields.SchemaNamingContext)
                && forestInfo.Has(ForestFields.HasSiteInfo))
            {
                return;
            }

            if (m_forestCache.ContainsKey(forestName))
            {
                return;
            }
            else
            {
                forestInfo = new DataEntity();
                forestInfo.Set(ForestFields.Name, forestName);
                forestInfo.Set(ForestFields.IsCurrentForest, string.Equals(forestName, m_currentForestName, StringComparison.OrdinalIgnoreCase));
                forestInfo.Set(ForestFields.ConfigurationNamingContext, (string)rootDSE.Properties["configurationNamingContext"].Value);
                forestInfo.Set(ForestFields.SchemaNamingContext, (string)rootDSE.Properties["schemaNamingContext"].Value);
                UpdateForestInfo(forestInfo);

                if (!string.Equals(forestName, m_currentForestName, StringComparison.OrdinalIgnoreCase) && !FindSitesFromForeignForests())
                {
                    // Site info is not gathered for foreign forests unless configured.
                    forestInfo.Set(ForestFields.HasSiteInfo, false);
                    UpdateForestInfo(forestInfo);
                    return;
                }

                // We only need site info for current forest, or we should, since it is all about connectivity.
                string dcName = dcInfo.Get(DomainControllerFields.Name, (string)null);
                if (dcName != null)
                {
                    using (var forest = Forest.GetForest(new DirectoryContext(DirectoryContextType.DirectoryServer, dcName)))
                    {
                        UpdateSiteInfo(forest, cancelToken);
                    }
                }

                forestInfo.Set(ForestFields.HasSiteInfo, true);
                UpdateForestInfo(forestInfo);
            }
        }

        /// <summary>
        /// Updates the forest info cache by upserting the given forest info to it.
        /// </summary>
        private void UpdateForestInfo(DataEntity forestInfo)
        {
            string key = GetForestKey(forestInfo);

            if (key == null)
            {
                return;
            }

            m_forestCache.AddOrUpdate(key, forestInfo, (k, stored) => forestInfo);
        }

        /// <summary>
        /// Updates cached site link properties and per-forest sets of site links.
        /// </summary>
        /// <remarks>
        /// Uses AD replication properties available via ADSI API, rather than
        /// NRPC's DsGetSiteNameAndSiteLinks function which often over estimates
        /// intra-site costs for smaller sites.
        /// </remarks>
        private void UpdateSiteInfo(Forest forest, CancellationToken cancelToken)
        {
            if (!Monitor.TryEnter(m_updateSiteInfoLock, 0))
            {
                s_logger.Debug("Skipping UpdateSiteInfo since it is already being updated");
                return;
            }

            try
            {
                var mySite = ADUtility.GetCurrentSiteName();

                if (!string.IsNullOrWhiteSpace(mySite))
                {
                    mySite = mySite.ToLowerInvariant();

                    s_logger.DebugFormat("Updating site info, mySite = {0}", mySite);

                    if (!cancelToken.IsCancellationRequested)
                    {
                        var linkCache = m_siteLinkCache.GetOrAdd(forest.Name.ToLowerInvariant(), new ConcurrentDictionary<string, DataEntity>());

                        var linksBeforeUpdate = new List<string>();
                        var discoveredLinks = new HashSet<string>();

                        foreach (ActiveDirectorySite site in forest.Sites)
                        {
                            using (site)
                            {
                                s_logger.DebugFormat("Examining links in forest {0} site {1}", forest.Name, site.Name);
                                foreach (ActiveDirectorySiteLink link in site.SiteLinks)
                                {
                                    using (link)
                                    {
                                        if (cancelToken.IsCancellationRequested)
                                        {
                                            // save time not enumerating the rest of the sites if we've been cancelled
                                            return;
                                        }

                                        // Need to prevent duplicates since any given link
                                        // should appear in each site's link enumeration
                                        if (!discoveredLinks.Contains(link.Name.ToLowerInvariant()))
                                        {
                                            s_logger.DebugFormat("Link {0} found", link.Name);
                                            linksBeforeUpdate.Add(link.Name);
                                            var linkInfo = new DataEntity();
                                            linkInfo.Set(SiteLinkFields.Name, link.Name);
                                            linkInfo.Set(SiteLinkFields.Cost, link.Cost);

                                            var linkSites = new List<string>();

                                            foreach (ActiveDirectorySite linkSite in link.Sites)
                                            {
                                                using (linkSite)
                                                {
                                                    linkSites.Add(linkSite.Name.ToLowerInvariant());
                                                }
                                            }

                                            linkInfo.Set(SiteLinkFields.Sites, linkSites);
                                            s_logger.DebugFormat("Link {0} cost: {1} sites: {2}", link.Name, link.Cost, linkSites.DumpToString());

                                            if (linkSites.Contains(mySite))
                                            {
                                                linkCache.AddOrUpdate(link.Name, linkInfo, (s, o) => linkInfo);
                                            }
                                            else
                                            {
                                                DataEntity removedLink = null;
                                                linkCache.TryRemove(link.Name, out removedLink);

                                                s_logger.DebugFormat("Link {0} being discarded, doesn't include our site ({1})", link.Name, mySite);
                                            }

                                            discoveredLinks.Add(link.Name.ToLowerInvariant());
                                        }
                                    }
                                }
                            }
                        }

                        // We do not want to cache last site status because site may be merged and cost may be changed
                        // Prune all links not there anymore.
                        foreach (var linkName in linkCache.Keys.ToList().Except(linksBeforeUpdate))
                        {
                            s_logger.DebugFormat("Pruning link which was removed: {0}", linkName);
                            DataEntity removedLink = null;
                            linkCache.TryRemove(linkName, out removedLink);
                        }

                        s_logger.DebugFormat("UpdateSiteInfo complete");
                    }
                }
                else
                {
                    s_logger.WarnFormat("Current Site Name not set, no point checking sites/links");
                }
            }
            catch (Exception e)
            {
                s_logger.ErrorFormat("Failed while enumerating site links in forest {0}: {1}", forest.Name, e);
            }
            finally
            {
                Monitor.Exit(m_updateSiteInfoLock);
            }
        }

        /// <summary>
        /// Query information for the DCs listed in registry, and add to cache.
        /// </summary>
        private void UpdateUserSpecifiedDomainControllerInfo(string[] desiredServers, CancellationToken cancelToken)
        {
            try
            {
                foreach (var server in desiredServers)
                {
                    s_logger.DebugFormat("Including desiredDomainController: {0}", server);

                    System.DirectoryServices.DirectoryEntry rootDSE = null;
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(server))
                        {
                            rootDSE = ADUtility.NewDirectoryEntry("LDAP://" + server + "/RootDSE");
                            UpdateDomainControllerInfo(rootDSE, cancelToken);
                        }
                    }
                    catch (Exception ex)
                    {
                        s_logger.WarnFormat("Failed to update DC '{0}' from registry: {1}", server, ex);
                        SafeDispose(rootDSE);
                    }
                }
            }
            catch (Exception e)
            {
                s_logger.WarnFormat("Failed to update information from registry: {0}", e);
            }
        }

        /// <summary>
        /// Query information for DCs in a certain domain trusted to current domain.
        /// </summary>
        private void FindFromDomain(Domain domain, Forest forest, CancellationToken cancelToken)
        {
            s_logger.DebugFormat("Retrieving information of domain '{0}'", domain.Name);

            try
            {
                FindFromDomainByServerlessBinding(domain, cancelToken);

                // This call queries DNS - and that also needs RPC with NSI - ... so its possible that
                // this function will hang sometimes, if RPC / clientcore service is hung. 
                ProxyOperationContext.ParallelForEach(
                    domain.DomainControllers.OfType<DomainController>(),
                    Settings.GetInt("AD.DcInfoThreadLimit", 1),
                    cancelToken,
                    (dc) => UpdateDomainControllerInfo(dc, domain, forest, cancelToken)
                );
            }
            catch (Exception e)
            {
                s_logger.WarnFormat("Failed to enumerate domain controllers in domain '{0}': {1}", domain.Name, e);
            }

            MarkDomainDiscovered(domain.Name);
        }

        private void FindFromDomainByServerlessBinding(Domain domain, CancellationToken cancelToken)
        {
            s_logger.DebugFormat("Retrieving information of domain '{0}' using LDAP binding", domain.Name);

            System.DirectoryServices.DirectoryEntry directoryEntry = null;
            try
            {
                directoryEntry = ADUtility.NewDirectoryEntryWithoutServerBind("LDAP://" + domain.Name + "/RootDSE");
                UpdateDomainControllerInfo(directoryEntry, cancelToken);
            }
            catch (COMException e)
            {
                SafeDispose(directoryEntry);
                if (!ADUtility.IsServerDown(e))
                {
                    s_logger.ErrorFormat("Failed to find domain controller by LDAP bind to domain '{0}': {1}", domain.Name, e);
                }
                else
                {
                    s_logger.InfoFormat("Found domain controller down by LDAP bind to domain '{0}': {1}", domain.Name, e);
                }
            }
            catch (Exception e)
            {
                s_logger.ErrorFormat("Failed to find domain controller by LDAP bind to domain '{0}': {1}", domain.Name, e);
                SafeDispose(directoryEntry);
            }
        }

        /// <summary>
        /// Find information for all domain controllers in a forest with the given forest name.
        /// </summary>
        private void FindFromForest(string forestName, CancellationToken cancelToken)
        {
            var forestContext = new DirectoryContext(DirectoryContextType.Forest, forestName);

            try
            {
                using (var forest = Forest.GetForest(forestContext))
                {
                    if (!cancelToken.IsCancellationRequested)
                    {
                        FindFromForest(forest, cancelToken);
                    }
                }
            }
            catch (ActiveDirectoryObjectNotFoundException e)
            {
                // This trust might have been explicitly denied.
                // We should not stop here
                s_logger.WarnFormat("Failed to resolve '{0}': {1}", forestName, e);
            }
            catch (Exception e)
            {
                // Some unexpected error occurs, we need to look closer.
                s_logger.ErrorFormat("Failed to resolve '{0}': {1}", forestName, e);
            }
        }

        /// <summary>
        /// Query information for all domain controllers in a forest.
        /// </summary>
        private void FindFromForest(Forest forest, CancellationToken cancelToken)
        {
            s_logger.DebugFormat("Retrieving information of forest: {0}", forest.Name);

            try
            {
                // Get all DCs in a domain
                ProxyOperationContext.ParallelForEach(
                    forest.Domains.OfType<Domain>(),
                    Settings.GetInt("AD.DomainInfoThreadLimit", -1),
                    cancelToken,
                    (domain) => FindFromDomain(domain, forest, cancelToken)
                );
            }
            catch (Exception e)
            {
                s_logger.ErrorFormat("Failed to enumerate domains in forest '{0}': {1}", forest.Name, e);
            }
        }

        /// <summary>
        /// Query information for DCs in the trusted forest from current (origination) forest.
        /// </summary>
        /// <remarks>
        /// Only forests with a bidirectional forest trust to the originating forest are queried.
        /// </remarks>
        private void FindFromTrustedForests(Forest originateForest, CancellationToken cancelToken)
        {
            try
            {
                // Get a list of all trust relationships of the current forest

                TrustRelationshipInformationCollection relationships = originateForest.GetAllTrustRelationships();

                foreach (TrustRelationshipInformation relationship in relationships)
                {
                    s_logger.DebugFormat("TrustRelationshipInformation: SourceName={0}, TargetName={1}, TrustDirection={2}, TrustType={3}",
                        relationship.SourceName, relationship.TargetName, relationship.TrustDirection, relationship.TrustType);

                    if (cancelToken.IsCancellationRequested)
                    {
                        break;
                    }

                    if (relationship.TrustDirection == TrustDirection.Bidirectional && relationship.TrustType == TrustType.Forest)
                    {
                        FindFromForest(relationship.TargetName, cancelToken);
                    }
                }
            }
            catch (Exception e)
            {
                s_logger.ErrorFormat("Failed to enumerate trusted relationships: {0}", e);
            }
        }
    }
}
