using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using ZENMEZO.Core.Helpers.Log4net;
using TaldaNo.Connector.Core.Data;
using TaldaNo.Connector.Core.Interfaces;
using log4net;
using Newtonsoft.Json;

namespace TaldaNo.Connector.Core.Library {
    /// <summary>
    /// Caches the discovered topology (forests, domains, domain controllers and site links)
    /// and provides methods for enumerating and locating them.
    /// </summary>
    internal class ADTopologyCache {
        private static readonly ILog s_logger = LogManager.GetLogger("ADTopologyCache");

        /// <summary>
        /// Used to deliberately set a DC to offline state
        /// </summary>
        private const string c_forceOfflineDCExceptionMessagePrefix = "Force offline DC: ";

        private const int COMPARE_RESULT_PREFER_X = -1;
        private const int COMPARE_RESULT_PREFER_Y = 1;
        private const int COMPARE_RESULT_NO_PREFERENCE = 0;

        /// <summary>
        /// Whether the most recently connected controller should always be preferred
        /// </summary>
        private static readonly bool s_alwaysPreferMostRecentDC = Settings.GetBool("DC.AlwaysPreferMostRecent", false);

        #region Fields

        /// <summary>
        /// Used to signal cancellation of the operation
        /// </summary>
        private readonly CancellationToken m_cancellationToken;

        /// <summary>
        /// The current forest's DNS name, from <see cref="EnvironmentInfo"/>
        /// </summary>
        private readonly string m_currentForestName;

        /// <summary>
        /// Cached forests, keyed by forest name, from <see cref="EnvironmentInfo"/>
        /// </summary>
        private readonly ConcurrentDictionary<string, DataEntity> m_forestCache = new ConcurrentDictionary<string, DataEntity>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The current domain's DNS name, from <see cref="EnvironmentInfo"/>
        /// </summary>
        private readonly string m_currentDomainName;

        /// <summary>
        /// Cached domains, keyed by FQDN, from <see cref="EnvironmentInfo"/>
        /// </summary>
        private readonly ConcurrentDictionary<string, DataEntity> m_domainCache = new ConcurrentDictionary<string, DataEntity>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Cached domain controllers, keyed by DNS name, from <see cref="EnvironmentInfo"/>
        /// </summary>
        private readonly ConcurrentDictionary<string, DataEntity> m_domainControllerCache = new ConcurrentDictionary<string, DataEntity>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Cached site links, keyed by forest name, then by site name, from <see cref="EnvironmentInfo"/>
        /// </summary>
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, DataEntity>> m_siteLinkCache = new ConcurrentDictionary<string, ConcurrentDictionary<string, DataEntity>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The current Site's name where this service is running, from <see cref="EnvironmentInfo"/>
        /// </summary>
        private readonly string m_currentSiteName;

        /// <summary>
        /// The SID of this machine, from <see cref="EnvironmentInfo"/>
        /// </summary>
        private readonly string m_machineSid;

        /// <summary>
        /// Time that the topology was cached, useful for debugging timing problems path
        /// </summary>
        private readonly DateTime m_created;

        /// <summary>
        /// Explicitly configured offline controllers
        /// </summary>
        private HashSet<string> m_forcedOfflineControllers;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Create a new AD Topology cache
        /// </summary>
        /// <param name="environmentInfo">The environment info that we're basing off of</param>
        /// <param name="cancellationToken">Token used to decide when to cancel operation</param>
        public ADTopologyCache(EnvironmentInfo environmentInfo,
            CancellationToken cancellationToken) {
            m_cancellationToken = cancellationToken;

            // Gather some basic info about the machine we're running on
            m_currentForestName = environmentInfo.CurrentForest;
            m_currentDomainName = environmentInfo.CurrentDomain;
            m_currentSiteName = environmentInfo.CurrentSite;
            m_machineSid = environmentInfo.MachineSid;

            // Figure out which controllers we are forcefully taking offline...
            GetForcedOfflineControllers();

            // Calculate timing for startup structure building
            Stopwatch timer = Stopwatch.StartNew();

            // Do the hard work - get topology cached up
            ProcessEnvironmentInfo(environmentInfo);

            // Store for debugging the timeliness of the capturing of the NetR data
            m_created = DateTime.UtcNow;

            s_logger.DebugFormat("Created in {0} ms at {1} UTC", timer.ElapsedMilliseconds, m_created);
        }

        #endregion Constructors

        #region

        /// <summary>
        /// Helper function to perform the cost calculation. For more information, see MS-ADTS 7.1.1.5.2 Choosing a DC
        /// Site Coverage
        /// </summary>
        /// <param name="dcInfo">Entity used to calculate the DC cost for</param>
        /// <returns>The calculated cost</returns>
        private int CalculateCostForDomainController(DataEntity dcInfo) {
            // Retrieve our current site name
            string currentSiteName = ADUtility.GetCurrentSiteName();

            // Retrieve DC site name
            var dcSiteName = dcInfo.Get<string>(DomainControllerFields.SiteName, null);

            if (currentSiteName == null || dcSiteName == null) {
                return int.MaxValue;
            }

            // Ensure we're working with lower case strings for better comparison
            currentSiteName = currentSiteName.ToLowerInvariant();
            dcSiteName = dcSiteName.ToLowerInvariant();

            // No need to traverse a link if we're in the same site as the DC
            if (currentSiteName == dcSiteName) {
                return 0;
            }

            var dcForestName = dcInfo.Get<string>(DomainControllerFields.ForestName, null);

            if (dcForestName == null) {
                return int.MaxValue;
            }

            dcForestName = dcForestName.ToLowerInvariant();

            var dcName = dcInfo.Get<string>(DomainControllerFields.Name, null);

            s_logger.VerboseDebugFormat("Calculating cost for {0} to {1} traversal given DC {2} and forest: {3}", currentSiteName, dcSiteName, dcName, dcForestName);

            // Given the forest add the site and link costs
            ConcurrentDictionary<string, DataEntity> forestSiteLinks = null;

            // Return max if no links specified for the given forest
            if (!m_siteLinkCache.TryGetValue(dcForestName, out forestSiteLinks)) {
                s_logger.VerboseDebugFormat("Forest not in cache, returning max cost for now");
                dcInfo.Set(DomainControllerFields.LastCostCalculated, int.MaxValue);
                return int.MaxValue;
            }

            // Calculate the lowest link cost
            var calculatedCost = int.MaxValue;
            foreach (var link in forestSiteLinks.Values) {
                var sites = link.Get<List<string>>(SiteLinkFields.Sites, null);
                var cost = link.Get<int>(SiteLinkFields.Cost, int.MaxValue);

                // Only take the lowest link cost if the link covers the given sites...
                if (sites != null &&
                    sites.Contains(dcSiteName, StringComparer.OrdinalIgnoreCase) &&
                    sites.Contains(currentSiteName, StringComparer.OrdinalIgnoreCase)) {
                    calculatedCost = Math.Min(calculatedCost, cost);

                    s_logger.VerboseDebugFormat(
                        "Found link {0} cost: {1} current calculated cost: {2}", link.Get(SiteLinkFields.Name), cost, calculatedCost);
                }
            }

            s_logger.VerboseDebugFormat("Final cost for {0} to {1} traversal given DC {2} and forest {3} is: {4}", currentSiteName, dcSiteName, dcName, dcForestName, calculatedCost);

            dcInfo.Set(DomainControllerFields.LastCostCalculated, calculatedCost);

            return calculatedCost;
        }

        /// <summary>
        /// Compares two domain controllers including their online state, putting an online one first. Uses the
        /// configured preference for the most recently connected controller.
        /// </summary>
        /// <param name="x">First object to compare</param>
        /// <param name="y">Second object to compare</param>
        /// <returns></returns>
        private int CompareDomainControllers(DataEntity x, DataEntity y) {
            return CompareDomainControllers(x, y, true, s_alwaysPreferMostRecentDC);
        }

        /// <summary>
        /// Compares two domain controllers for priority. This also takes into account online state. After
        /// comparing sites, link costs are taken into account if the AD.IncludeSiteCostInDcSelect setting
        /// enables this
        /// </summary>
        /// <param name="x">First object to compare</param>
        /// <param name="y">Second object to compare</param>
        /// <param name="includeOnlineStatus">Should the domain controller online state be included in the comparison</param>
        /// <param name="preferMostRecent">Flag to sort most recently connection controllers based on timestamp first</param>
        /// <returns></returns>
        private int CompareDomainControllers(DataEntity x, DataEntity y, bool includeOnlineStatus, bool preferMostRecent) {
            // Race condition or whatnot with Linq.OrderBy, just test this quick...
            if (x == y) {
                return 0;
            }

            if (x == null) {
                return COMPARE_RESULT_PREFER_Y;
            }

            if (y == null) {
                return COMPARE_RESULT_PREFER_X;
            }

            if (includeOnlineStatus) {
                // Get the comparison between online and offline states
                var xIsOnline = x.Get<bool>(DomainControllerFields.IsOnline, false);
                var yIsOnline = y.Get<bool>(DomainControllerFields.IsOnline, false);

                if (xIsOnline && !yIsOnline) {
                    return COMPARE_RESULT_PREFER_X;
                }

                if (yIsOnline && !xIsOnline) {
                    return COMPARE_RESULT_PREFER_Y;
                }
            }

            // Check for site comparisons
            var currentSiteName = ADUtility.GetCurrentSiteName();

            // Pull out the sites for each controller
            var xSite = x.Get<string>(DomainControllerFields.SiteName, null);
            var ySite = y.Get<string>(DomainControllerFields.SiteName, null);

            if (xSite != ySite) {
                if (string.Equals(xSite, currentSiteName, StringComparison.OrdinalIgnoreCase)) {
                    return COMPARE_RESULT_PREFER_X;
                }

                if (string.Equals(ySite, currentSiteName, StringComparison.OrdinalIgnoreCase)) {
                    return COMPARE_RESULT_PREFER_Y;
                }
            }

            // Check to see if we should include the link costs in the site comparison
            if (Settings.GetBool("AD.IncludeSiteCostInDcSelect", true)) {
                var xLinkCost = GetLinkCostForDomainController(x);
                var yLinkCost = GetLinkCostForDomainController(y);

                // Lower cost is first
                if (xLinkCost < yLinkCost) {
                    return COMPARE_RESULT_PREFER_X;
                }

                if (yLinkCost < xLinkCost) {
                    return COMPARE_RESULT_PREFER_Y;
                }
            }

            // Now pull out the timestamp from the controller to see if one seems 'better' than the other
            var xTime = x.Get<DateTime>(DomainControllerFields.LastConnected, DateTime.MinValue);
            var yTime = y.Get<DateTime>(DomainControllerFields.LastConnected, DateTime.MinValue);

            // Just return most recent or least recent based on the caller
            if (preferMostRecent) {
                return COMPARE_RESULT_PREFER_X * (xTime.CompareTo(yTime));
            }

            if (xTime < yTime) {
                return COMPARE_RESULT_PREFER_X;
            }

            if (yTime < xTime) {
                return COMPARE_RESULT_PREFER_Y;
            }

            // If the times are identical, randomly choose one to make sure we don't always
            // choose the same controller first
            return Random.Instance.Next(COMPARE_RESULT_PREFER_X, COMPARE_RESULT_PREFER_Y + 1);
        }

        /// <summary>
        /// Sort order used to sort available controllers in AD.GetAvailableDomainControllers. Allows for
        /// putting a 'preferred' domain controller forward when calling the function by unrolling
        /// the comparison hierarchy. If there is a preferred controller it will always sort to the top.
        /// </summary>
        /// <param name="x">First object to compare</param>
        /// <param name="y">Second object to compare</param>
        /// <param name="isPreferredDC">Is either of the objects the preferred domain controller</param>
        /// <returns></returns>
        private int CompareDomainControllersWithPreference(DataEntity x, DataEntity y, Func<DataEntity, bool> isPreferredDC) {
            var xIsPreferredDC = isPreferredDC != null && isPreferredDC(x);
            var yIsPreferredDC = isPreferredDC != null && isPreferredDC(y);

            // If one of the controllers is the preferred DC, put it first!
            if (xIsPreferredDC != yIsPreferredDC) {
                if (xIsPreferredDC) {
                    return COMPARE_RESULT_PREFER_X;
                }

                if (yIsPreferredDC) {
                    return COMPARE_RESULT_PREFER_Y;
                }
            }

            return CompareDomainControllers(x, y);
        }

        /// <summary>
        /// Sort order used to sort domains in AD.GetDomains
        /// </summary>
        /// <param name="x">First object to compare</param>
        /// <param name="y">Second object to compare</param>
        /// <returns></returns>
        private int CompareDomains(DataEntity x, DataEntity y) {
            // Race condition or whatnot with Linq.OrderBy, just test this quick...
            if (x == y) {
                return 0;
            }

            if (x == null) {
                return COMPARE_RESULT_PREFER_Y;
            }

            if (y == null) {
                return COMPARE_RESULT_PREFER_X;
            }

            var xIsCurrentForest = x.Get<bool>(DomainFields.IsCurrentForest, false);
            var yIsCurrentForest = y.Get<bool>(DomainFields.IsCurrentForest, false);

            if (xIsCurrentForest && !yIsCurrentForest) {
                return COMPARE_RESULT_PREFER_X;
            }

            if (yIsCurrentForest && !xIsCurrentForest) {
                return COMPARE_RESULT_PREFER_Y;
            }

            return 0;
        }

        /// <summary>
        /// Sort order used to sort forests in AD.GetForests
        /// </summary>
        /// <param name="x">First object to compare</param>
        /// <param name="y">Second object to compare</param>
        /// <returns></returns>
        private int CompareForests(DataEntity x, DataEntity y) {
            // Race condition or whatnot with Linq.OrderBy, just test this quick...
            if (x == y) {
                return 0;
            }

            if (x == null) {
                return COMPARE_RESULT_PREFER_Y;
            }

            if (y == null) {
                return COMPARE_RESULT_PREFER_X;
            }

            var xIsCurrentForest = x.Get<bool>(ForestFields.IsCurrentForest, false);
            var yIsCurrentForest = y.Get<bool>(ForestFields.IsCurrentForest, false);

            if (xIsCurrentForest && !yIsCurrentForest) {
                return COMPARE_RESULT_PREFER_X;
            }

            if (yIsCurrentForest && !xIsCurrentForest) {
                return COMPARE_RESULT_PREFER_Y;
            }

            return 0;
        }

        /// <summary>
        /// Escapes a value for use inside an LDAP search filter (RFC 4515)
        /// </summary>
        /// <param name="value">Value to escape</param>
        /// <returns>Escaped value</returns>
        private static string EscapeLdapFilterValue(string value) {
            if (string.IsNullOrEmpty(value)) {
                return value;
            }

            var builder = new StringBuilder(value.Length);

            foreach (char c in value) {
                switch (c) {
                    case '\\':
                        builder.Append("\\5c");
                        break;
                    case '*':
                        builder.Append("\\2a");
                        break;
                    case '(':
                        builder.Append("\\28");
                        break;
                    case ')':
                        builder.Append("\\29");
                        break;
                    case '\0':
                        builder.Append("\\00");
                        break;
                    default:
                        builder.Append(c);
                        break;
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Determines if NetR Hints should be used to find site information from DCs belonging to forests other
        /// than our own.
        /// </summary>
        /// <returns></returns>
        private static bool FindSitesFromForeignForests() {
            return Settings.ActiveDirectoryFindSiteInfoFromForeignForests &&
                   Settings.ActiveDirectoryDiscoverForeignForests;
        }

        /// <summary>
        /// Checks to see if a DC is a valid one to return in the GetAvailableDomainControllers loop. This
        /// includes checking to see if it's online or offline. If it's offline the time since the last
        /// connection is compared with the AD.DcOfflineRetrySeconds setting.
        /// </summary>
        /// <param name="dcInfo"></param>
        /// <returns></returns>
        private bool GetAvailableDomainControllerFilter(DataEntity dcInfo) {
            var isOnline = dcInfo.Get<bool>(DomainControllerFields.IsOnline, false);

            if (isOnline) {
                // If online, then we're OK to return it
                return true;
            }

            // Check to see how long ago the DC was marked offline
            var lastConnected = dcInfo.Get<DateTime>(DomainControllerFields.LastConnected, DateTime.MinValue);
            var offlineDelta = DateTime.UtcNow - lastConnected;
            var checkOfflineDelta = TimeSpan.FromSeconds(Settings.GetInt("AD.DcOfflineRetrySeconds", 1800));

            return offlineDelta < checkOfflineDelta;
        }

        /// <summary>
        /// Returns list of domain controllers that match the predicate given, sorted so that preferred and
        /// online controllers come first, followed by a limited number of offline ones.
        /// </summary>
        /// <param name="predicate">Predicate used to match domain controllers to return</param>
        /// <param name="isPreferredDC">Given a <see cref="DataEntity"/> returns whether it is a preferred DC, used for sorting</param>
        /// <returns>List of domain controllers, empty if no controllers match</returns>
        public DataEntity[] GetAvailableDomainControllers(Func<DataEntity, bool> predicate, Func<DataEntity, bool> isPreferredDC) {
            s_logger.VerboseDebugFormat("GetAvailableDomainControllers - base list:\n  {0}", m_domainControllerCache.Values.DumpToString("\n  ", dc => $"{dc.Get<string>(DomainControllerFields.Name, string.Empty)}, Forest: {dc.Get<string>(DomainControllerFields.ForestName, string.Empty)}, Domain: {dc.Get<string>(DomainControllerFields.DomainName, string.Empty)}, Site: {dc.Get<string>(DomainControllerFields.SiteName, string.Empty)}, Online: {dc.Get<bool>(DomainControllerFields.IsOnline, false)}, Cost: {dc.Get<int>(DomainControllerFields.LastCostCalculated, int.MaxValue)}"));

            // First grab up all the online ones, that match the predicate, and sort them
            var onlineResult = m_domainControllerCache.Values
                .Where(dcInfo => GetAvailableDomainControllerFilter(dcInfo) && predicate(dcInfo))
                .OrderBy(v => v, Comparer<DataEntity>.Create((x, y) => CompareDomainControllersWithPreference(x, y, isPreferredDC)))
                .ToArray();

            s_logger.VerboseDebugFormat("GetAvailableDomainControllers - online list:\n  {0}", onlineResult.DumpToString("\n  ", dc => $"{dc.Get<string>(DomainControllerFields.Name, string.Empty)}, Forest: {dc.Get<string>(DomainControllerFields.ForestName, string.Empty)}, Domain: {dc.Get<string>(DomainControllerFields.DomainName, string.Empty)}, Site: {dc.Get<string>(DomainControllerFields.SiteName, string.Empty)}, Online: {dc.Get<bool>(DomainControllerFields.IsOnline, false)}, Cost: {dc.Get<int>(DomainControllerFields.LastCostCalculated, int.MaxValue)}"));

            // Then the offline ones that match the predicate, sorted by last connected
            var offlineResult = m_domainControllerCache.Values
                .Where(dcInfo => !dcInfo.Get<bool>(DomainControllerFields.IsOnline, false) && predicate(dcInfo))
                .OrderBy(v => v, Comparer<DataEntity>.Create((x, y) => CompareDomainControllers(x, y, false, true)))
                .Take(Settings.GetInt("AD.DcOfflineRetryCount", 1))
                .ToArray();

            s_logger.VerboseDebugFormat("GetAvailableDomainControllers - offline list:\n  {0}", offlineResult.DumpToString("\n  ", dc => $"{dc.Get<string>(DomainControllerFields.Name, string.Empty)}, Forest: {dc.Get<string>(DomainControllerFields.ForestName, string.Empty)}, Domain: {dc.Get<string>(DomainControllerFields.DomainName, string.Empty)}, Site: {dc.Get<string>(DomainControllerFields.SiteName, string.Empty)}, Online: {dc.Get<bool>(DomainControllerFields.IsOnline, false)}, Cost: {dc.Get<int>(DomainControllerFields.LastCostCalculated, int.MaxValue)}"));

            // Then enumerate the results into a clone list for the caller to consume safely (synchronously)
            var result = onlineResult
                .Concat(offlineResult)
                .Distinct()
                .Select(v => new DataEntity(v))
                .ToArray();

            if (Settings.GetBool("AD.DumpResultControllerList", false)) {
                s_logger.DebugFormat("GetAvailableDomainControllers - result list:\n  {0}", result.DumpToString("\n  ", dc => $"{dc.Get<string>(DomainControllerFields.Name, string.Empty)}, Forest: {dc.Get<string>(DomainControllerFields.ForestName, string.Empty)}, Domain: {dc.Get<string>(DomainControllerFields.DomainName, string.Empty)}, Site: {dc.Get<string>(DomainControllerFields.SiteName, string.Empty)}, Online: {dc.Get<bool>(DomainControllerFields.IsOnline, false)}, Cost: {dc.Get<int>(DomainControllerFields.LastCostCalculated, int.MaxValue)}"));
            }

            return result;
        }

        /// <summary>
        /// Locates a <see cref="DataEntity"/> for a given domain name, or null it not found
        /// </summary>
        /// <param name="domainName">DNS domain name to find</param>
        /// <returns>Location of domain, or null if not found</returns>
        public DataEntity GetDomain(string domainName) {
            return GetDomains(
                    domainInfo => {
                        var dnsDomainName = domainInfo.Get<string>(DomainFields.Fqdn, null);
                        var netbiosDomainName = domainInfo.Get<string>(DomainFields.NetBiosName, null);

                        if (string.Equals(domainName, dnsDomainName, StringComparison.OrdinalIgnoreCase)) {
                            return true;
                        }

                        return string.Equals(domainName, netbiosDomainName, StringComparison.OrdinalIgnoreCase);
                    })
                .SingleOrDefault();
        }

        /// <summary>
        /// Gets a domain controller entity by the server name (domain controller DNS name) or if none exist, returns null
        /// </summary>
        /// <param name="serverName">DC DNS name to retrieve</param>
        /// <returns>Domain Controller entity or null</returns>
        public DataEntity GetDomainController(string serverName) {
            var dcs = GetDomainControllers(dcInfo => {
                var name = dcInfo.Get<string>(DomainControllerFields.Name, null);

                return string.Equals(serverName, name, StringComparison.OrdinalIgnoreCase);
            });

            if (dcs.Length == 0) {
                return null;
            }

            return dcs[0];
        }

        /// <summary>
        /// Gets all available domain controllers
        /// </summary>
        /// <param name="predicate">Predicate used to filter down returned list</param>
        /// <returns>List of all matching controllers, empty if there are none</returns>
        public DataEntity[] GetDomainControllers(Func<DataEntity, bool> predicate) {
            // Return readonly to protect from change
            // Also mark as ToArray() to allow consistent, threadsafe iteration of the data
            return m_domainControllerCache.Values
                .Where(predicate)
                .Select(v => new DataEntity(v))
                .OrderBy(v => v, Comparer<DataEntity>.Create(CompareDomainControllers))
                .ToArray();
        }

        /// <summary>
        /// Attempts to locate a domain from a user or computer SID
        /// </summary>
        /// <param name="principalSid">Principal to look up based on their domain SID</param>
        /// <returns>Name of the domain, or null if one was not found</returns>
        public string GetDomainNameFromUserOrComputerSid(SecurityIdentifier principalSid) {
            DataEntity matchingDomain = m_domainCache.Values
                .SingleOrDefault(entity => {
                    var domSid = entity.Get<SecurityIdentifier>(DomainFields.Sid, null);

                    if (domSid == null) {
                        return false;
                    }

                    return principalSid.IsEqualDomainSid(domSid);
                });

            return matchingDomain?.Get<string>(DomainFields.Fqdn);
        }

        /// <summary>
        /// Retrieves all the discovered domains
        /// </summary>
        /// <param name="predicate">Predicate used to filter down returned list</param>
        /// <returns>List of all matching domains, empty if there are none</returns>
        public List<DataEntity> GetDomains(Func<DataEntity, bool> predicate) {
            // Return readonly to protect from change
            // Also mark as ToArray() to allow consistent, threadsafe iteration of the data
            return m_domainCache.Values
                .Where(predicate)
                .Select(v => new DataEntity(v))
                .OrderBy(v => v, Comparer<DataEntity>.Create(CompareDomains))
                .ToList();
        }

        /// <summary>
        /// Parses the configured settings into the list of forcibly offline controllers
        /// </summary>
        /// <returns></returns>
        private void GetForcedOfflineControllers() {
            // Parse the strings
            m_forcedOfflineControllers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            string[] forcedOffline = Settings.GetStrings("AD.ForcedOfflineControllers", null);

            if (forcedOffline != null) {
                foreach (string controller in forcedOffline) {
                    m_forcedOfflineControllers.Add(controller);
                }
            }
        }

        /// <summary>
        /// Attempts to locate a forest from a user or computer SID
        /// </summary>
        /// <param name="principalSid">Principal to look up based on their forest SID</param>
        /// <returns>Name of the forest, or null if one was not found</returns>
        public string GetForestNameFromUserOrComputerSid(SecurityIdentifier principalSid) {
            DataEntity matchingDomain = m_domainCache.Values
                .SingleOrDefault(entity => {
                    var domSid = entity.Get<SecurityIdentifier>(DomainFields.Sid, null);

                    if (domSid == null) {
                        return false;
                    }

                    return principalSid.IsEqualDomainSid(domSid);
                });

            return matchingDomain?.Get<string>(DomainFields.ForestName);
        }

        /// <summary>
        /// Retrieves all the discovered forests
        /// </summary>
        /// <param name="predicate">Predicate used to filter down returned list</param>
        /// <returns>List of all matching forests, empty if there are none</returns>
        public List<DataEntity> GetForests(Func<DataEntity, bool> predicate) {
            // Return readonly to protect from change
            // Also mark as ToArray() to allow consistent, threadsafe iteration of the data
            return m_forestCache.Values
                .Where(predicate)
                .Select(v => new DataEntity(v))
                .OrderBy(v => v, Comparer<DataEntity>.Create(CompareForests))
                .ToList();
        }

        /// <summary>
        /// If it is known, returns the Links cost between the domain controller site and current site, else returns max for that cost.
        /// </summary>
        /// <param name="dcInfo">Entity used to calculate the DC cost for</param>
        /// <returns>Link Cost</returns>
        private int GetLinkCostForDomainController(DataEntity dcInfo) {
            if (m_siteLinkCache.Count != 0) {
                return CalculateCostForDomainController(dcInfo);
            }

            s_logger.VerboseDebugFormat(
                "Site link topology not yet known, or empty, cannot calculate cost to {0}", dcInfo.Get<string>(DomainControllerFields.Name, "<Unknown>"));

            return int.MaxValue;
        }

        /// <summary>
        /// Get all online controllers for a given domain, filtered for forest association.
        /// </summary>
        /// <param name="domain"></param>
        /// <returns></returns>
        public List<DataEntity> GetOrderedOnlineDomainControllers(string domain) {
            return m_domainControllerCache.Values
                .Where(dcInfo => ADUtility.IsDomainControllerInDomain(dcInfo, domain) && dcInfo.Get<bool>(DomainControllerFields.IsOnline, false))
                .OrderBy(v => v, Comparer<DataEntity>.Create((x, y) => CompareDomainControllersWithPreference(x, y, null)))
                .ToList();
        }

        /// <summary>
        /// Marks a domain controller as offline
        /// </summary>
        /// <param name="dcInfo">Entity to mark offline</param>
        public void MarkDomainControllerOffline(DataEntity dcInfo) => MarkDomainControllerOffline(dcInfo, false);

        private void MarkDomainControllerOffline(DataEntity dcInfo, bool logDetails) {
            StoreDomainControllerEntity(dcInfo, false, DateTime.UtcNow, logDetails);
        }

        /// <summary>
        /// Marks a DC as online (and tags a time for last used)
        /// </summary>
        /// <param name="dcInfo">Entity to mark online</param>
        public void MarkDomainControllerOnline(DataEntity dcInfo) => MarkDomainControllerOnline(dcInfo, false);

        private void MarkDomainControllerOnline(DataEntity dcInfo, bool logDetails) {
            StoreDomainControllerEntity(dcInfo, true, DateTime.UtcNow, logDetails);
        }

        /// <summary>
        /// Process the controller information
        /// </summary>
        /// <param name="forestInfo">Forest the controller belongs to</param>
        /// <param name="domainInfo">Domain the controller belongs to</param>
        /// <param name="controllerInfo">Controller to derive topology information for</param>
        /// <param name="configurationNamingContext">Naming context for configuration</param>
        /// <param name="defaultNamingContext">Naming context for the domain</param>
        /// <param name="domainGuid">GUID for the domain (might be null)</param>
        /// <param name="domainSid">SID of the domain (might be null)</param>
        /// <param name="foreignSecurityPrincipalsContainerDN">DN for the ForeignSecurityPrincipals container (might be null)</param>
        /// <param name="netBiosName">Legacy NetBIOS name for the domain (might be null)</param>
        /// <returns></returns>
        private void ProcessControllerInfo(ForestInfo forestInfo, DomainInfo domainInfo,
            ControllerInfo controllerInfo,
            string configurationNamingContext, string defaultNamingContext,
            ref Guid? domainGuid, ref SecurityIdentifier domainSid,
            ref string foreignSecurityPrincipalsContainerDN, ref string netBiosName) {
            var controllerName = controllerInfo.Name;

            var controllerEntity = new DataEntity();
            controllerEntity.Set(DomainControllerFields.Name, controllerName);
            controllerEntity.Set(DomainControllerFields.ForestName, forestInfo.Name);
            controllerEntity.Set(DomainControllerFields.DomainName, domainInfo.Name);
            controllerEntity.Set(DomainControllerFields.SiteName, controllerInfo.SiteName);
            controllerEntity.Set(DomainControllerFields.IsGC, controllerInfo.GC);
            controllerEntity.Set(DomainControllerFields.IsCurrentForest, string.Equals(forestInfo.Name, m_currentForestName, StringComparison.OrdinalIgnoreCase));

            try {
                using (var rootDSE = ADUtility.NewDirectoryEntry($"LDAP://{controllerName}/RootDSE")) {
                    var supportedCapabilities = rootDSE.Properties["supportedCapabilities"].Value as object[];
                    var isReadOnly = supportedCapabilities != null && supportedCapabilities.Contains("1.2.840.113556.1.4.1920");
                    controllerEntity.Set(DomainControllerFields.IsReadOnly, isReadOnly);

                    var functionalityLevel = rootDSE.Properties["domainControllerFunctionality"].Value as string;

                    if (functionalityLevel != null) {
                        var typedFunctionalityLevel = (DomainControllerFunctionalLevel) int.Parse(functionalityLevel);
                        controllerEntity.Set(DomainControllerFields.FunctionalityLevel, typedFunctionalityLevel);
                    }

                    var supportedControls = rootDSE.Properties["supportedControl"].Value as object[];

                    if (supportedControls != null) {
                        controllerEntity.Set(DomainControllerFields.SupportedControl, supportedControls.Cast<string>().ToArray());
                    }
                }

                using (var domainConnection = ADUtility.NewDirectoryEntry($"LDAP://{controllerName}")) {
                    if (!domainGuid.HasValue) {
                        try {
                            domainGuid = domainConnection.Guid;
                            domainSid = domainConnection.Properties["objectSid"].OfType<byte[]>()
                                .Select(bytes => new SecurityIdentifier(bytes, 0))
                                .FirstOrDefault();
                        } catch (COMException e) {
                            s_logger.WarnFormat("Cannot get domain GUID and/or SID from server {0}: {1}", controllerName, e);
                        } catch (Exception e) {
                            s_logger.ErrorFormat("Unexpected error getting domain GUID and/or SID from server {0}: {1}", controllerName, e);
                        }
                    }

                    if (foreignSecurityPrincipalsContainerDN == null) {
                        try {
                            using (var foreignSecurityPrincipalsContainer =
                                ADUtility.NewDirectoryEntry(
                                    $"LDAP://{controllerName}/<WKGUID=22B70C67D56E4EFB91E9300FCA3DC1AA,{ADUtility.EscapeForLdapPath(defaultNamingContext)}>")) {
                                foreignSecurityPrincipalsContainerDN =
                                    (string) foreignSecurityPrincipalsContainer.Properties["distinguishedName"].Value;
                            }
                        } catch (COMException e) {
                            s_logger.WarnFormat(
                                "Cannot get ForeignSecurityPrincipal container from server {0}: {1}", controllerName, e);
                        } catch (Exception e) {
                            s_logger.ErrorFormat(
                                "Unexpected error getting ForeignSecurityPrincipal container from server {0}: {1}", controllerName, e);
                        }
                    }

                    if (netBiosName == null) {
                        using (var partitionsContainer =
                            ADUtility.NewDirectoryEntry(
                                $"LDAP://{controllerName}/CN=Partitions,{ADUtility.EscapeForLdapPath(configurationNamingContext)}")) {
                            using (var directorySearcher = ADUtility.GetDirectorySearcher(partitionsContainer)) {
                                directorySearcher.Filter =
                                    $"(&(objectCategory=crossRef)(ncName={EscapeLdapFilterValue(defaultNamingContext)}))";
                                directorySearcher.SearchScope = SearchScope.Subtree;
                                directorySearcher.PropertiesToLoad.Add("nETBIOSName");

                                try {
                                    var searchResult = directorySearcher.FindOne();

                                    if (searchResult != null) {
                                        netBiosName = searchResult.Properties["nETBIOSName"].OfType<string>()
                                            .FirstOrDefault();
                                    }
                                } catch (COMException e) {
                                    s_logger.WarnFormat(
                                        "Cannot get NETBIOS name for DC {0} {1}: {2}", partitionsContainer.Path, directorySearcher.Filter, e);
                                } catch (Exception e) {
                                    s_logger.ErrorFormat(
                                        "Unexpected error getting NETBIOS name for DC {0} {1}: {2}", partitionsContainer.Path, directorySearcher.Filter, e);
                                }
                            }
                        }
                    }

                    // Make sure we're not totally skipping the addition of all DCs by throwing an exception if one
                    // is in the 'always offline' list
                    if (m_forcedOfflineControllers.Contains(controllerName)) {
                        throw new ApplicationException($"{c_forceOfflineDCExceptionMessagePrefix}{controllerName}");
                    }

                    MarkDomainControllerOnline(controllerEntity, logDetails: true);

                    controllerInfo.IsOnline = true;
                }
            } catch (Exception e) {
                if (!(e is ApplicationException) || !e.Message.StartsWith(c_forceOfflineDCExceptionMessagePrefix)) {
                    s_logger.WarnFormat(
                        "Exception caught and swallowed when processing ControllerInfo, forestInfo.Name={0}, domainInfo.Name={1}, controllerInfo.Name={2}: {3}", forestInfo.Name, domainInfo.Name, controllerInfo.Name, e);
                }
                else {
                    s_logger.DebugFormat("Force DC {0} offline", controllerName);
                }

                MarkDomainControllerOffline(controllerEntity, logDetails: true);

                controllerInfo.IsOnline = false;
            }
        }

        /// <summary>
        /// Process the domain information
        /// </summary>
        /// <param name="forestInfo">Forest the domain belongs to</param>
        /// <param name="domainInfo">Domain information to process</param>
        /// <returns></returns>
        private void ProcessDomainInfo(ForestInfo forestInfo, DomainInfo domainInfo) {
            try {
                using (var rootDSE = ADUtility.NewDirectoryEntryWithoutServerBind($"LDAP://{domainInfo.Name}/RootDSE")) {
                    string configurationNamingContext = (string) rootDSE.Properties["configurationNamingContext"].Value;
                    string defaultNamingContext = (string) rootDSE.Properties["defaultNamingContext"].Value;

                    Guid? domainGuid = null;
                    SecurityIdentifier domainSid = null;
                    string foreignSecurityPrincipalsContainerDN = null;
                    string netBiosName = null;

                    // Parallelize the server checks
                    ProxyOperationContext.ParallelForEach(domainInfo.Controllers.OfType<ControllerInfo>(), Settings.GetInt("AD.DcInfoThreadLimit", ADTopologyFinder.c_defaultMaxDegreeOfParallelism), m_cancellationToken,
                        controllerInfo => {
                            if (m_cancellationToken.IsCancellationRequested) {
                                s_logger.DebugFormat("Canceling AD topology caching due to cancellation token set");
                                return;
                            }

                            if (!controllerInfo.WhiteListed) {
                                return;
                            }

                            ProcessControllerInfo(forestInfo, domainInfo, controllerInfo, configurationNamingContext, defaultNamingContext, ref domainGuid, ref domainSid, ref foreignSecurityPrincipalsContainerDN, ref netBiosName);
                        });

                    // Persist the domain information
                    var domainEntity = new DataEntity();
                    domainEntity.Set(DomainFields.ForestName, forestInfo.Name);
                    domainEntity.Set(DomainFields.Fqdn, domainInfo.Name);
                    domainEntity.Set(DomainFields.IsCurrentForest, string.Equals(forestInfo.Name, m_currentForestName, StringComparison.OrdinalIgnoreCase));
                    domainEntity.Set(DomainFields.IsCurrentDomain, string.Equals(domainInfo.Name, m_currentDomainName, StringComparison.OrdinalIgnoreCase));
                    domainEntity.Set(DomainFields.NamingContext, (string) rootDSE.Properties["defaultNamingContext"].Value);

                    if (domainGuid != null) {
                        domainEntity.Set(DomainFields.Guid, domainGuid.Value);
                    }

                    if (domainSid != null) {
                        domainEntity.Set(DomainFields.Sid, domainSid);
                    }

                    if (foreignSecurityPrincipalsContainerDN != null) {
                        domainEntity.Set(DomainFields.ForeignSecurityPrincipalsContainerDN, foreignSecurityPrincipalsContainerDN);
                    }

                    if (netBiosName != null) {
                        domainEntity.Set(DomainFields.NetBiosName, netBiosName);
                    }

                    StoreDomainEntity(domainEntity);
                }
            } catch (Exception e) {
                s_logger.WarnFormat(
                    "Exception caught and swallowed when processing DomainInfo, forestInfo.Name={0}, domainInfo.Name={1}: {2}", forestInfo.Name, domainInfo.Name, e);
            }
        }

        /// <summary>
        /// Process <paramref name="environmentInfo"/>
        /// </summary>
        /// <param name="environmentInfo">Environment to process</param>
        private void ProcessEnvironmentInfo(EnvironmentInfo environmentInfo) {
            s_logger.DebugFormat(
                "Processing EnvironmentInfo: m_currentForestName={0}, m_currentDomainName={1}, m_currentSiteName={2}, m_machineSid={3} ", m_currentForestName, m_currentDomainName, m_currentSiteName, m_machineSid);

            foreach (ForestInfo forestInfo in environmentInfo.Forests) {
                try {
                    ProcessForestInfo(forestInfo);
                } catch (Exception e) {
                    s_logger.WarnFormat("Unexpected exception caught and swallowed in ProcessForestInfo for forest {0}: {1}", forestInfo.Name, e);
                }
            }
        }

        /// <summary>
        /// Process <paramref name="forestInfo"/>
        /// </summary>
        /// <param name="forestInfo">Forest to process</param>
        private void ProcessForestInfo(ForestInfo forestInfo) {
            // Parallelize the domain checks
            ProxyOperationContext.ParallelForEach(forestInfo.Domains.OfType<DomainInfo>(), Settings.GetInt("AD.DomainInfoThreadLimit", ADTopologyFinder.c_defaultMaxDegreeOfParallelism), m_cancellationToken,
                domainInfo => {
                    if (m_cancellationToken.IsCancellationRequested) {
                        s_logger.DebugFormat("Canceling AD topology caching due to cancellation token set");
                        return;
                    }

                    if (!domainInfo.WhiteListed) {
                        return;
                    }

                    ProcessDomainInfo(forestInfo, domainInfo);
                });

            // Gather the forest information
            string configurationNamingContext;
            string schemaNamingContext;

            using (var rootDSE = ADUtility.NewDirectoryEntryWithoutServerBind($"LDAP://{forestInfo.RootDomainName}/RootDSE")) {
                configurationNamingContext = (string) rootDSE.Properties["configurationNamingContext"].Value;
                schemaNamingContext = (string) rootDSE.Properties["schemaNamingContext"].Value;
            }

            // Persist the forest information
            var forestEntity = new DataEntity();
            forestEntity.Set(ForestFields.Name, forestInfo.Name);
            forestEntity.Set(ForestFields.IsCurrentForest, string.Equals(forestInfo.Name, m_currentForestName, StringComparison.OrdinalIgnoreCase));
            forestEntity.Set(ForestFields.ConfigurationNamingContext, configurationNamingContext);
            forestEntity.Set(ForestFields.SchemaNamingContext, schemaNamingContext);

            // Do site and site link processing only on the current forest or if configured to go after foreign forests too
            if (forestInfo.Name == m_currentForestName || FindSitesFromForeignForests()) {
                ProcessSiteLinks(forestInfo);

                forestEntity.Set(ForestFields.HasSiteInfo, true);
            }
            else {
                forestEntity.Set(ForestFields.HasSiteInfo, false);
            }

            StoreForestEntity(forestEntity);
        }

        /// <summary>
        /// Processes all the site links
        /// </summary>
        /// <param name="forestInfo">Forest to process site links for</param>
        private void ProcessSiteLinks(ForestInfo forestInfo) {
            // If we don't know what site we're using, logically there would not have been any linkInfo for the site
            // returned from the EnvironmentInfo collection process based on SRV record discoveries for 389 TCP
            if (string.IsNullOrWhiteSpace(m_currentSiteName)) {
                s_logger.WarnFormat("Current Site Name not set, no point checking sites/links");
                return;
            }

            try {
                s_logger.DebugFormat("Processing site links for forest {0}", forestInfo.Name);

                // Create the mapping for the forest's site links by site
                var forestSiteLinks = new ConcurrentDictionary<string, DataEntity>();

                foreach (var link in forestInfo.Links) {
                    if (!link.SiteNames.Contains(m_currentSiteName, StringComparer.OrdinalIgnoreCase)) {
                        // If the sites in the link don't contain the current site name, move on
                        continue;
                    }

                    var linkEntity = new DataEntity();

                    linkEntity.Set(SiteLinkFields.Name, link.Name);
                    linkEntity.Set(SiteLinkFields.Cost, link.Cost);
                    linkEntity.Set(SiteLinkFields.Sites, link.SiteNames);

                    forestSiteLinks.AddOrUpdate(link.Name, linkEntity, (k, stored) => linkEntity);
                }

                m_siteLinkCache.AddOrUpdate(forestInfo.Name, forestSiteLinks, (k, stored) => forestSiteLinks);

                s_logger.DebugFormat(
                    "Processed site links for forest {0}, # of links = {1}, link names : {2}", forestInfo.Name, forestSiteLinks.Keys.Count, string.Join(",", forestSiteLinks.Keys));
            } catch (Exception e) {
                s_logger.ErrorFormat("Unexpected exception caught and swallowed when processing site links for forest {0}: {1}", forestInfo.Name, e);
            }
        }

        /// <summary>
        /// Updates the stored information for a given domain controller instance
        /// </summary>
        /// <param name="dcInfo">Entity information to store</param>
        /// <param name="online">Is the domain controller currently online</param>
        /// <param name="lastConnected">Last time domain controller was connected to</param>
        /// <param name="logDetails">Should details about the controller entity be logged</param>
        private void StoreDomainControllerEntity(DataEntity dcInfo, bool online, DateTime lastConnected, bool logDetails) {
            string controllerName = dcInfo.Get<string>(DomainControllerFields.Name);

            if (!online) {
                s_logger.DebugFormat("Domain controller is offline: {0}", controllerName);

                // Capture and store a 'false' offline indicator to mark the controller as known offline
                dcInfo.Set(DomainControllerFields.IsOnline, false);
            }
            else {
                s_logger.DebugFormat("Domain controller is online: {0}", controllerName);

                // Capture timestamp that we're online for future DC comparisons
                dcInfo.Set(DomainControllerFields.LastConnected, lastConnected);
                dcInfo.Set(DomainControllerFields.IsOnline, true);
            }

            var forestName = dcInfo.Get(DomainControllerFields.ForestName, "");
            dcInfo.Set(DomainControllerFields.IsCurrentForest, string.Equals(forestName, m_currentForestName, StringComparison.OrdinalIgnoreCase));

            var entity = m_domainControllerCache.AddOrUpdate(controllerName, dcInfo,
                (k, stored) => {
                    var newLastConnected = dcInfo.Get<DateTime>(DomainControllerFields.LastConnected, DateTime.MinValue);
                    var oldLastConnected = stored.Get<DateTime>(DomainControllerFields.LastConnected, DateTime.MinValue);

                    if (newLastConnected == DateTime.MinValue) {
                        // Just keep the old value if that's the same result we're going to use
                        dcInfo.Set(DomainControllerFields.LastConnected, oldLastConnected);
                    }

                    return dcInfo;
                });

            if (logDetails) {
                var json = JsonConvert.SerializeObject(entity);
                s_logger.DebugFormat("Stored controller {0}: {1}", controllerName, json);
            }
        }

        /// <summary>
        /// Adds or updates the domain information
        /// </summary>
        /// <param name="domainInfo">Domain information to store</param>
        private void StoreDomainEntity(DataEntity domainInfo) {
            var fqdn = domainInfo.Get<string>(DomainFields.Fqdn);

            m_domainCache.AddOrUpdate(fqdn, domainInfo, (k, stored) => domainInfo);

            var sid = domainInfo.Get<SecurityIdentifier>(DomainFields.Sid, null);

            // Only detail logging is done as it's a considerable amount of data
            var domainlog = $"{{ \"Fqdn\": \"{domainInfo.Get<string>(DomainFields.Fqdn, null)}\", " +
                            $"\"NetBiosName\": \"{domainInfo.Get<string>(DomainFields.NetBiosName, null)}\", " +
                            $"\"ForestName\": \"{domainInfo.Get<string>(DomainFields.ForestName, null)}\", " +
                            $"\"IsCurrentForest\": {domainInfo.Get<bool>(DomainFields.IsCurrentForest).ToString().ToLower()}, " +
                            $"\"IsCurrentDomain\": {domainInfo.Get<bool>(DomainFields.IsCurrentDomain).ToString().ToLower()}, " +
                            $"\"Guid\": \"{domainInfo.Get<Guid>(DomainFields.Guid, Guid.Empty)}\", " +
                            $"\"Sid\": \"{sid?.ToString()}\", " +
                            $"\"NamingContext\": \"{domainInfo.Get<string>(DomainFields.NamingContext, null)}\", " +
                            $"\"ForeignSecurityPrincipalsContainerDN\": \"{domainInfo.Get<string>(DomainFields.ForeignSecurityPrincipalsContainerDN, null)}\" }}";

            s_logger.DebugFormat("Stored domain {0}: {1}", fqdn, domainlog);
        }

        /// <summary>
        /// Updates the cache with the relevant information for the forest entity
        /// </summary>
        /// <param name="forestInfo">Entity to store into the cache</param>
        private void StoreForestEntity(DataEntity forestInfo) {
            var name = forestInfo.Get<string>(ForestFields.Name);
            m_forestCache.AddOrUpdate(name, forestInfo, (k, stored) => forestInfo);

            var forestLog = JsonConvert.SerializeObject(forestInfo);

            s_logger.DebugFormat("Stored forest {0}: {1}", name, forestLog);
        }

        #endregion
    }
}
