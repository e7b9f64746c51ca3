/*
 * Walks Active Directory from the current forest outward and builds an EnvironmentInfo snapshot of
 * forests, domains, domain controllers, sites, site links and trusts, cached statically in memory
 * and in a JSON file. GetOrDiscoverTopology is the entry point: while a cached copy is fresh
 * enough it returns it, otherwise it creates a finder (whose constructor resolves the whitelist),
 * runs DiscoverTopology and saves the result. Discovery runs GetForests, then GetForestInfo for
 * each forest, which runs GetDomains and GetSites side by side and GetTrusts afterwards. GetTrusts
 * feeds new forest names back into the queue that GetForests drains. Most failures are stored as
 * exception text on the matching info object rather than thrown, so a partial snapshot still comes
 * back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PriveVik;
using TaldaNo.Connector.Core.Interfaces;
using log4net;
using Newtonsoft.Json;
using ZENMEZO.ServiceModel.Service;

namespace TaldaNo.Connector.Core.Library
{
    /// <summary>
    /// Finds forest topology information for the forest (and optionally its trusted forests) and saves it as JSON to an environment file.
    /// </summary>
    public class ADTopologyFinder
    {
        private static readonly ILog s_logger = LogManager.GetLogger("ADTopologyFinder");

        // The static EnvironmentInfo is used by the monitoring task online service
        private static DateTime s_lastInfoUpdateTime = DateTime.MinValue;
        /// <summary>
        /// One-way switch set by SkipEnvironmentInfoFileOperations; once true, LoadEnvironmentInfo
        /// returns null and SaveEnvironmentInfo writes nothing for the rest of the process.
        /// </summary>
        private static bool s_skipEnvironmentInfoFileOperations = false;
        /// <summary>
        /// Last snapshot, shared by all instances and callers; it is assigned only through the
        /// CurrentEnvironmentInfo setter, which also stamps s_lastInfoUpdateTime for the freshness
        /// check in GetOrDiscoverTopology.
        /// </summary>
        private static EnvironmentInfo s_lastEnvironmentInfo = null;

        /// <summary>
        /// Used as the default argument when reading the AD.DcInfoThreadLimit,
        /// AD.DomainInfoThreadLimit and AD.SiteInfoThreadLimit settings passed to ParallelForEach.
        /// </summary>
        internal const int c_defaultMaxDegreeOfParallelism = 4;

        #region Members

        /// <summary>
        /// Domains collected for the forest being processed; GetDomains resets it for each forest,
        /// and every add is locked because GetDomainInfo is called from ParallelForEach callbacks.
        /// </summary>
        private List<DomainInfo> m_domains = new List<DomainInfo>();
        /// <summary>
        /// Domains whose children still need visiting: GetDomainInfo enqueues each domain it
        /// records, and GetDomains dequeues it, walks its children and disposes it, so each domain
        /// tree is walked level by level.
        /// </summary>
        private ConcurrentQueue<Domain> m_pendingDomains = new ConcurrentQueue<Domain>();

        // the key of m_links is LinkInfo.Name
        private Dictionary<string, LinkInfo> m_links = new Dictionary<string, LinkInfo>(); 

        // white listed domains and DCs
        private readonly bool m_hasWhiteList;
        /// <summary>
        /// Case-insensitive domain names taken from the whitelisted controllers' default naming
        /// contexts; consulted only when m_hasWhiteList is true.
        /// </summary>
        private readonly HashSet<string> m_whitelistedDomains;
        /// <summary>
        /// Case-insensitive DNS host names of the whitelisted controllers, compared with
        /// DomainController.Name or with the RootDSE dnsHostName.
        /// </summary>
        private readonly HashSet<string> m_whitelistedDomainControllers;

        // for trust forest discovery
        private string m_currentForestname;
        /// <summary>
        /// Forest names already processed, compared case-insensitively, so a trust loop such as A
        /// trusting B and B trusting A processes each forest once.
        /// </summary>
        private HashSet<string> m_visitedForests;
        /// <summary>
        /// FIFO of forest names to process; GetForests seeds it with the current forest, and
        /// GetTrusts appends the targets of bidirectional forest trusts while the loop drains it.
        /// </summary>
        private Queue<string> m_pendingForestNames;
        private readonly bool m_shouldGetTrustedForestsInfo;

        // for site discovery
        private readonly bool m_shouldGetSiteInfo;
        /// <summary>
        /// When false, GetSiteInfo skips site options, servers and bridgehead servers but still
        /// gathers links and subnets.
        /// </summary>
        private readonly bool m_shouldGetSiteServers;
        /// <summary>
        /// When true, domains and controllers outside the whitelist still get their controller
        /// lists and controller details; otherwise an unlisted controller carries only Name and
        /// WhiteListed, and an unlisted domain carries only name, parent and mode.
        /// </summary>
        private readonly bool m_completeInfoForUnwhitelisted;
        /// <summary>
        /// Checked at the top of most loop bodies; cancellation stops further collection but keeps
        /// whatever was gathered so far in the result.
        /// </summary>
        private readonly CancellationToken m_cancellationToken;
        /// <summary>
        /// Guards folder creation and the reads and writes of the environment file within this
        /// process.
        /// </summary>
        private static readonly object s_environmentInfoFileLock = new object();

        #endregion Members

        #region Exposed

        /// <summary>
        /// In-memory cache read by GetOrDiscoverTopology; assigning null keeps the previous
        /// snapshot and its timestamp, and each non-null assignment restarts the freshness
        /// interval.
        /// </summary>
        public static EnvironmentInfo CurrentEnvironmentInfo
        {
            get
            {
                return s_lastEnvironmentInfo;
            }
            set
            {
                if(value != null)
                {
                    s_lastEnvironmentInfo = value;
                    // Stored in UTC because GetOrDiscoverTopology compares it against
                    // DateTime.UtcNow.
                    s_lastInfoUpdateTime = DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// Reads every discovery switch once into readonly fields, so a settings change affects
        /// only finders created afterwards.
        /// </summary>
        public ADTopologyFinder(CancellationToken cancellationToken)
        {
            // Assigned before the whitelist lookup, because that lookup checks the token between
            // entries.
            m_cancellationToken = cancellationToken;

            // white listed domains and DCs
            GetWhitelistedDomainsAndControllers(out m_hasWhiteList, out m_whitelistedDomains, out m_whitelistedDomainControllers);

            m_shouldGetTrustedForestsInfo = Settings.ActiveDirectoryDiscoverForeignForests;
            s_logger.DebugFormat("m_shouldGetTrustedForestsInfo={0}", m_shouldGetTrustedForestsInfo);
            
            m_shouldGetSiteInfo = Settings.ActiveDirectoryGetSiteInfo;
            s_logger.DebugFormat("m_shouldGetSiteInfo={0}", m_shouldGetSiteInfo);
            
            m_shouldGetSiteServers = Settings.ActiveDirectoryGetSiteServers;
            s_logger.DebugFormat("m_shouldGetSiteServers={0}", m_shouldGetSiteServers);
            
            m_completeInfoForUnwhitelisted = Settings.ActiveDirectoryCompleteInfoForUnwhitelisted;
            s_logger.DebugFormat("m_completeInfoForUnwhitelisted={0}", m_completeInfoForUnwhitelisted);
        }

        /// <summary>
        /// Fills an EnvironmentInfo with machine-level facts and then with the forest list. Any
        /// exception stops the remaining steps and is stored as text on the result instead of
        /// propagating, so the caller always gets an object back.
        /// </summary>
        public EnvironmentInfo DiscoverTopology()
        {
            s_logger.DebugFormat("Connector registry settings:\n{0}", Settings.DumpAllSetttings());

            var sw = Stopwatch.StartNew();
            var environmentInfo = new EnvironmentInfo();
            try
            {
                environmentInfo.CurrentDtUtc = DateTime.UtcNow;
                // Set to an empty list first, so that if a later step throws, the serialized
                // snapshot has an empty forest list rather than null.
                environmentInfo.Forests = new List<ForestInfo>();

                // Test AD Join, this could also throw an exception if connector does not have read permission to query the current forest.
                environmentInfo.Joined = ADHelper.IsADIntegrated;
                environmentInfo.CurrentUserDomain = Environment.UserDomainName;
                // The AD.ForestName and AD.DomainName settings, when present, take priority over
                // the running context; GetForests still starts its walk from
                // Forest.GetCurrentForest(), not from this value.
                environmentInfo.CurrentForest = Settings.GetString("AD.ForestName", null) ?? Forest.GetCurrentForest().Name;
                environmentInfo.CurrentDomain = Settings.GetString("AD.DomainName", null) ?? Domain.GetCurrentDomain().Name;
                environmentInfo.CurrentSite = ADUtility.ObtainCurrentSiteName();

                environmentInfo.MachineSid = Account.TryGetComputerSid();

                environmentInfo.Forests = GetForests();
            }
            catch (Exception ex)
            {
                environmentInfo.EnvironmentInfoException = ex.ToString();
                s_logger.WarnFormat("environmentInfo.EnvironmentInfoException={0}", environmentInfo.EnvironmentInfoException);
            }
            
            // Read after the catch, so the elapsed time is recorded on both the success and the
            // failure path.
            environmentInfo.MsSpentForDiscovery = sw.ElapsedMilliseconds;
            // Serialized here only for the debug log; the caller receives the object itself, and
            // SaveEnvironmentInfo serializes it again.
            var result = JsonConvert.SerializeObject(environmentInfo);
            s_logger.DebugFormat("EnvironmentInfo found in {0} ms: {1}", environmentInfo.MsSpentForDiscovery, result);

            return environmentInfo;
        }

        #endregion Exposed

        #region Internal

        /// <summary>
        /// Fallback for when enumerating a domain's controllers throws: it binds to a RootDSE path
        /// built from the domain name alone, with no server named, and records the one controller
        /// reached. Failures are only logged, so the domain keeps whatever controllers it already
        /// had.
        /// </summary>
        private void FindFromDomainByServerlessBinding(Domain domain, DomainInfo domainInfo)
        {
            s_logger.DebugFormat("FindFromDomainByServerlessBinding: domain '{0}'", domain.Name);
            try
            {
                using var rootDSE = ADUtility.NewDirectoryEntryWithoutServerBind("LDAP://" + domain.Name + "/RootDSE");
                var controllerInfo = GetControllerInfo(rootDSE);
                // Locked like the parallel adds in GetDomainInfo, since the same list object is
                // shared.
                lock (domainInfo.Controllers)
                {
                    domainInfo.Controllers.Add(controllerInfo);
                }
            }
            catch(COMException e)
            {
                // IsServerDown only changes the wording of the log message; both branches swallow
                // the error.
                if (!ADUtility.IsServerDown(e))
                    s_logger.WarnFormat("FindFromDomainByServerlessBinding: Failed to find domain controller: {0}", e);                    
                else
                    s_logger.WarnFormat("FindFromDomainByServerlessBinding: Domain controller is down: {0}", e);
                    
            }
            catch (Exception e)
            {
                s_logger.WarnFormat("FindFromDomainByServerlessBinding: Failed to find domain controller: {0}", e);                    

            }
        }

        /// <summary>
        /// Builds a ControllerInfo from an already bound RootDSE entry for the serverless fallback.
        /// Controllers outside the whitelist get only Name and WhiteListed unless
        /// m_completeInfoForUnwhitelisted is set.
        /// </summary>
        private ControllerInfo GetControllerInfo(DirectoryEntry rootDSE)
        {
            var serverName = (string)rootDSE.Properties["dnsHostName"].Value;
            s_logger.DebugFormat("GetControllerInfo: serverName={0}", serverName);
            var controllerInfo = new ControllerInfo
            {
                Name = serverName,
                WhiteListed = !m_hasWhiteList || m_whitelistedDomainControllers.Contains(serverName)
            };

            if (controllerInfo.WhiteListed || m_completeInfoForUnwhitelisted)
            {
                try
                {                   
                    // Every read below sits in one try, so any failure, including the site lookup
                    // or the time parse, leaves a partly filled object with ControllerException
                    // set.
                    var currentTimeStr = (string)rootDSE.Properties["currentTime"].Value;
                    var serverDNAsString = (string)rootDSE.Properties["serverName"].Value;
                    var siteName = string.Empty;

                    //this will get the site the DN is in
                    //based on http://msdn.microsoft.com/en-us/library/aa705985.aspx
                    var siteDN = ADUtility.GetParentDN(ADUtility.GetParentDN(serverDNAsString));
                    // The server object's DN sits two levels below its site object, so removing
                    // two components gives the site DN, whose name is then read back from the same
                    // server. For example, CN=DC1,CN=Servers,CN=Site1,CN=Sites,... becomes
                    // CN=Site1,CN=Sites,...
                    using (var siteEntry = ADUtility.NewDirectoryEntry("LDAP://" + serverName + "/" + ADUtility.EscapeForLdapPath(siteDN)))
                    {
                        siteName = (string)siteEntry.Properties["name"].Value;
                    }

                    // RootDSE gives no IP address, roles or OS version, so these fields get the
                    // literal "<unknown>".
                    controllerInfo.IPAddress = "<unknown>";
                    controllerInfo.SiteName = siteName;
                    controllerInfo.Roles = "<unknown>";
                    controllerInfo.OSVersion = "<unknown>";
                    controllerInfo.GC = ADUtility.IsGCReady(rootDSE);

                    // currentTime must match this pattern exactly: fourteen date-time digits, a
                    // dot, one fraction digit and a literal Z. Any other form throws
                    // FormatException, which ends up in ControllerException.
                    var currentTimeDt = DateTime.ParseExact(currentTimeStr, "yyyyMMddHHmmss.fZ", CultureInfo.InvariantCulture);
                    controllerInfo.CurrentTime = currentTimeDt.ToUniversalTime();
                }
                catch (Exception e)
                {
                    controllerInfo.ControllerException = e.ToString();
                    s_logger.WarnFormat("controllerInfo.ControllerException={0}", controllerInfo.ControllerException);
                }
            }
            return controllerInfo;
        }
        
        // Collects DC information of one domain including its name, IP address, roles, OS version and current time etc.
        private ControllerInfo GetControllerInfo(DomainController dc)
        {
            // Uses the same whitelist gate as the RootDSE overload, but here each detail comes
            // from a DomainController property. Any of these reads can throw, so one unreachable
            // controller gets a ControllerException instead of aborting its domain.
            s_logger.DebugFormat("GetControllerInfo: dc.Name={0}", dc.Name);
            var controllerInfo = new ControllerInfo
            {
                Name = dc.Name,
                WhiteListed = !m_hasWhiteList || m_whitelistedDomainControllers.Contains(dc.Name)
            };

            if (controllerInfo.WhiteListed || m_completeInfoForUnwhitelisted)
            {
                try
                {
                    controllerInfo.IPAddress = dc.IPAddress;
                    controllerInfo.SiteName = dc.SiteName;
                    controllerInfo.Roles = dc.Roles.Cast<ActiveDirectoryRole>().DumpToString();
                    controllerInfo.OSVersion = dc.OSVersion;
                    controllerInfo.GC = dc.IsGlobalCatalog();
                    controllerInfo.CurrentTime = dc.CurrentTime;

                }
                catch (Exception e)
                {
                    controllerInfo.ControllerException = e.ToString();
                    s_logger.WarnFormat("controllerInfo.ControllerException={0}", controllerInfo.ControllerException);
                }
            }

            return controllerInfo;
        }

        // build up one domain's basic information as well as all its DC information and add it into a synchronized list
        private void GetDomainInfo(Domain childDomain, Domain parentDomain)
        {
            // Records one domain and, when allowed, its controllers. It always adds the DomainInfo
            // to m_domains and queues the Domain for child traversal, even after an exception, so
            // a failing domain neither drops out of the result nor stops the walk below it. Forest
            // roots and tree roots are passed with a null parent.
            s_logger.DebugFormat("GetDomainInfo: childDomain: {0}, parentDomain: {1}", childDomain.Name, parentDomain?.Name);

            var domainInfo = new DomainInfo {Controllers = new List<ControllerInfo>()};
            try
            {
                domainInfo.Name = childDomain.Name;
                // With no whitelist every domain counts as whitelisted; names are compared
                // case-insensitively.
                domainInfo.WhiteListed = !m_hasWhiteList || m_whitelistedDomains.Contains(childDomain.Name);
                domainInfo.Parent = parentDomain?.Name;
                                
                try
                {
                    // A DomainMode failure is recorded but does not stop controller collection; a
                    // later failure in this method overwrites this DomainException text.
                    domainInfo.DomainMode = childDomain.DomainMode.ToString();
                    s_logger.DebugFormat("Domain - {0}'s DomainMode is {1}", childDomain.Name, childDomain.DomainMode.ToString());
                }
                catch (Exception e)
                {
                    domainInfo.DomainException = e.ToString();
                    s_logger.WarnFormat("Swallowing exception. Domain Mode is invalid for domain {0}: {1}", domainInfo.Name, e);
                }
              
                if (domainInfo.WhiteListed || m_completeInfoForUnwhitelisted)
                {
                    try
                    {
                        // Controllers go to ParallelForEach with the AD.DcInfoThreadLimit setting
                        // (default 4) and the cancellation token. Each callback disposes its
                        // DomainController and adds under a lock because the list is shared across
                        // callbacks.
                        childDomain.DomainControllers.OfType<DomainController>().ParallelForEach(Settings.GetInt("AD.DcInfoThreadLimit",
                            c_defaultMaxDegreeOfParallelism), m_cancellationToken, (dc) =>
                        {
                            using (dc)
                            {
                                if (m_cancellationToken.IsCancellationRequested)
                                {
                                    s_logger.DebugFormat("Canceling AD topology finding due to cancellation token set");
                                    return;
                                }

                                var controllerInfo = GetControllerInfo(dc);
                                lock (domainInfo.Controllers)
                                {
                                    domainInfo.Controllers.Add(controllerInfo);
                                }
                            }
                        });
                        
                    }
                    catch (Exception e)
                    {
                        domainInfo.DomainException = e.ToString();
                        s_logger.WarnFormat("Unexpected exception caught and swallowed when getting domain controllers for domain {0}: {1}",
                            domainInfo.Name, e);
                        // The serverless fallback runs only when enumeration throws, so the domain
                        // can still report the controller reached through its RootDSE, added after
                        // any controllers collected before the failure.
                        FindFromDomainByServerlessBinding(childDomain, domainInfo);
                    }
                    
                    // sort controllers by name
                    domainInfo.Controllers.Sort((x, y) => String.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase));
                }
            }
            catch (Exception e)
            {
                domainInfo.DomainException = e.ToString();
                s_logger.WarnFormat("domainInfo.DomainException={0}", domainInfo.DomainException);
            }

            // Locked because GetDomainInfo runs inside the ParallelForEach callbacks in
            // GetDomains.
            lock (m_domains)
            {
                m_domains.Add(domainInfo);
            }
            
            // Ownership of childDomain passes to m_pendingDomains; GetDomains disposes it after
            // walking its children.
            m_pendingDomains.Enqueue(childDomain);
        }

        // Collects all domains in this forest and give the root domain a special treatment
        private List<DomainInfo> GetDomains(Forest forest, ForestInfo forestInfo)
        {
            // Resets the per-forest collections; GetForestInfo calls GetDomains once per forest
            // and handles one forest at a time, so these fields can be reused from forest to
            // forest.
            m_domains = new List<DomainInfo>();
            m_pendingDomains = new ConcurrentQueue<Domain>();

            // The forest root is recorded first with no parent; all other domains except tree
            // roots are reached through the Children of queued domains.
            GetDomainInfo(forest.RootDomain, null);
            foreach (Domain domain in forest.Domains)
            {
                try
                {
                    // A domain with no parent that is not the forest root heads its own tree, so
                    // it is seeded as another root; the forest root is skipped so it is not
                    // recorded twice. For example, in a forest whose trees are corp.example and
                    // lab.example, lab.example is added here.
                    if (domain.Parent == null && string.Compare(domain.Name, forest.RootDomain.Name, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        GetDomainInfo(domain, null);
                    }
                }
                catch (Exception e)
                {
                    s_logger.WarnFormat("Unexpected exception caught and swallowed when adding additional root domain {0}: {1}", domain.Name, e);
                }
            }

            // we don't want to start many new threads for each iteration so we get the child domains of one parent domain for each iteration
            while (m_pendingDomains.Count > 0)
            {
                // On cancellation the loop stops, and the domains recorded so far are sorted and
                // returned.
                if (m_cancellationToken.IsCancellationRequested)
                {
                    s_logger.DebugFormat("Canceling AD topology finding due to cancellation token set");
                    break;
                }
                Domain parentDomain = null;
                // TryDequeue fails only if the queue is empty, and the loop then re-tests Count.
                if (m_pendingDomains.TryDequeue(out parentDomain))
                {
                    // The using block disposes the parent once ParallelForEach returns. Each child
                    // was enqueued by GetDomainInfo and is handled on a later pass, so the walk
                    // goes breadth-first through the domain tree.
                    using (parentDomain)
                    {
                        try
                        {
                            // Children of one parent go through ParallelForEach with
                            // AD.DomainInfoThreadLimit (default 4); GetDomainInfo locks its shared
                            // list and the pending queue is concurrent, so callbacks can add to
                            // both.
                            parentDomain.Children.OfType<Domain>().ParallelForEach(Settings.GetInt("AD.DomainInfoThreadLimit",
                                c_defaultMaxDegreeOfParallelism), m_cancellationToken, (childDomain) =>
                            {
                                if (m_cancellationToken.IsCancellationRequested)
                                {
                                    s_logger.DebugFormat("Canceling AD topology finding due to cancellation token set");
                                    return;
                                }
                                GetDomainInfo(childDomain, parentDomain);
                            });
                        }
                        catch (Exception e)
                        {
                            // This failure is stored on the forest, not on the parent domain;
                            // GetSites can write the same field, and whichever write comes last
                            // wins.
                            forestInfo.ForestException = e.ToString();
                            s_logger.WarnFormat("Unexpected exception caught and swallowed when getting children domain info for parentDomain {0}: {1}", parentDomain?.Name, e);
                        }
                    }
                }
            }

            // Sorted once at the end because parallel callbacks add domains in no fixed order.
            m_domains.Sort((x, y) => String.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase));
            return m_domains;
        }

        /// <summary>
        /// Builds the cache file path from the MonitorStoreFolderPath setting, or from the
        /// application data folder when that setting is blank, and creates the subfolder when it is
        /// missing. Load and Save both call it, so the folder exists before either touches the
        /// file.
        /// </summary>
        private static string GetEnvironmentInfoFilename()
        {
            var storePath = Settings.GetString("MonitorStoreFolderPath", null);
            if (string.IsNullOrWhiteSpace(storePath))
                storePath = EnvironmentConfig.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            // The parts are joined with a literal backslash, so the path uses Windows path syntax.
            var folderPath = string.Format(@"{0}\{1}", storePath, "Zalmevik.Cloud.Proxy.ADTopologyFinder");

            // Uses the same lock object as file reads and writes, so folder creation does not
            // interleave with them inside this process.
            lock (s_environmentInfoFileLock)
            {
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
            }

            return string.Format(@"{0}\{1}", folderPath, "EnvironmentInfo.txt");
        }

        // Builds the info for the forest with the given name. Enumerates the Domains and Sites and collects trust info for the forest.
        private ForestInfo GetForestInfo(string forestName)
        {
            // Builds the record for one forest. m_links is reset first because GetSiteInfo fills
            // it from every site of this forest, and the lists are preset to empty so a failed
            // bind still yields a serializable ForestInfo with ForestException set.
            s_logger.DebugFormat("GetForestInfo: forestName: {0}", forestName);

            m_links = new Dictionary<string, LinkInfo>();

            var forestInfo = new ForestInfo 
            {
                Name = forestName,
                IsCurrentForest = string.Compare(forestName, m_currentForestname, StringComparison.OrdinalIgnoreCase) == 0,
                ForestTrusts = new List<TrustInfo>(), 
                Domains = new List<DomainInfo>(), 
                Sites = new List<SiteInfo>(),
                Links = new List<LinkInfo>()
            };
            try
            {
                // Binding by forest name lets the same code serve both the current forest and the
                // trusted forests queued by GetTrusts.
                var forestContext = new DirectoryContext(DirectoryContextType.Forest, forestName);
                using (var forest = Forest.GetForest(forestContext))
                {
                    forestInfo.ForestMode = forest.ForestMode.ToString();
                    forestInfo.RootDomainName = forest.RootDomain.Name;

                    // Domains and sites are gathered on two tasks at once; WaitAll blocks until
                    // both finish and rethrows any task failure as an AggregateException into the
                    // catch below. Links are read only after this point, once GetSites has
                    // finished filling m_links.
                    Task.WaitAll(new List<Task>
                    {
                        Task.Factory.StartNew(() => forestInfo.Domains = GetDomains(forest, forestInfo)),
                        Task.Factory.StartNew(() => forestInfo.Sites = GetSites(forest, forestInfo))
                    }.ToArray());

                    // Trusts are read after the tasks finish; GetTrusts appends newly found
                    // forests to m_pendingForestNames for GetForests to pick up.
                    forestInfo.ForestTrusts = GetTrusts(forest, forestInfo);

                    // m_links keeps one entry per link name, so a link shared by several sites
                    // appears once in the list.
                    forestInfo.Links = m_links.Values.ToList();
                    forestInfo.Links.Sort((x, y) => String.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase));
                }
            }
            catch (Exception e)
            {
                forestInfo.ForestException = e.ToString();
                s_logger.WarnFormat("forestInfo.ForestException={0}", forestInfo.ForestException);
            }
            
            return forestInfo;
        }

        // Gets all forests involved by getting the current forest first and recursively adding those of which
        // the ones of the current forest are trusts (and that we have not already added)
        private List<ForestInfo> GetForests()
        {
            // Processes forests one at a time from a queue: first the current forest, then each
            // forest reached through a bidirectional forest trust, skipping names already visited.
            // With trusted-forest discovery off, GetTrusts adds nothing and only the current
            // forest is returned.
            var forestInfos = new List<ForestInfo>();
            m_currentForestname = Forest.GetCurrentForest().Name;

            m_visitedForests = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            m_pendingForestNames = new Queue<string>();
            m_pendingForestNames.Enqueue(m_currentForestname);

            // we don't want to start many new threads for each iteration so we get only one forest at each iteration
            while (m_pendingForestNames.Count > 0)
            {
                if (m_cancellationToken.IsCancellationRequested)
                {
                    s_logger.DebugFormat("Canceling AD topology finding due to cancellation token set");
                    break;
                }

                var forestName = m_pendingForestNames.Dequeue();
                // HashSet.Add returns false for a name already seen, ignoring case, so a forest
                // queued twice is processed once. For example, if A queues B and C and B queues C
                // again, C is still handled once.
                if (m_visitedForests.Add(forestName))
                {
                    forestInfos.Add(GetForestInfo(forestName));
                }
            }

            // sort forests; current forest always sort to the first
            forestInfos.Sort((x, y) => { return x.IsCurrentForest ? -1 : (y.IsCurrentForest ? 1 : (String.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase))); });
            
            return forestInfos;
        }

        // Given a cancellation token, a check if we should use cached information and go on to call DiscoverTopology
        public static EnvironmentInfo GetOrDiscoverTopology(CancellationToken cancelToken, bool forceTopologyDiscovery)
        {
            // Checks three sources in order: the in-memory snapshot, the JSON file, then a live
            // discovery. Passing forceTopologyDiscovery skips both caches.
            EnvironmentInfo environmentInfo = null;
            // With the default of 900 seconds, a snapshot set 600 seconds ago is returned as it
            // is, while one set 1200 seconds ago triggers a new discovery.
            var adTopologyDiscoveryMinimalIntervalInSeconds = Settings.GetInt("AD.TopologyDiscoveryMinimalIntervalInSeconds", 900);
            
            if (!forceTopologyDiscovery)
            {
                environmentInfo = CurrentEnvironmentInfo;
                if(environmentInfo == null)
                {
                    environmentInfo = LoadEnvironmentInfo();
                    if (environmentInfo != null)
                    {
                        // A snapshot from the file is returned at once, but because its timestamp
                        // is reset to MinValue, the next call that is not forced finds it expired
                        // and discovers again.
                        CurrentEnvironmentInfo = environmentInfo;
                        s_lastInfoUpdateTime = DateTime.MinValue; //to invalidate the saved topology
                        return CurrentEnvironmentInfo;
                    }
                }

                // Reached when an in-memory snapshot existed, or when neither memory nor the file
                // had one; in the second case environmentInfo is null and control falls through to
                // discovery.
                if (environmentInfo != null &&
                    DateTime.UtcNow - s_lastInfoUpdateTime < TimeSpan.FromSeconds(adTopologyDiscoveryMinimalIntervalInSeconds))
                {
                    return environmentInfo;
                }
            }

            s_logger.DebugFormat(
                "GetEnvironmentInfo: Will discover AD topology because environmentInfo={0}, s_lastInfoUpdateTime={1}, adTopologyDiscoveryMinimalIntervalInSeconds={2}, forceTopologyDiscovery={3}",
                environmentInfo,
                s_lastInfoUpdateTime,
                adTopologyDiscoveryMinimalIntervalInSeconds,
                forceTopologyDiscovery);

            // With Debug.NeverDiscoverTopology set, no discovery happens and only a cached
            // snapshot can be returned; on a forced call, or with nothing cached, environmentInfo
            // is null and the method throws.
            if (!Settings.GetBool("Debug.NeverDiscoverTopology", false))
            {
                environmentInfo = new ADTopologyFinder(cancelToken).DiscoverTopology();
                // Saved before it is published, so if the file write throws, the exception leaves
                // this method and the new snapshot is not stored in memory.
                SaveEnvironmentInfo(environmentInfo);
                CurrentEnvironmentInfo = environmentInfo;

                return CurrentEnvironmentInfo;
            }
            else
            {
                if (environmentInfo == null)
                    throw new ApplicationException("No saved topology to return. Does the EnvironmentInfo file exist?!");

                s_logger.DebugFormat("Always return the saved topology.");
                return environmentInfo;
            }
        }

        /// <summary>
        /// Collects a site's servers, links, subnets and bridgehead servers in four separate try
        /// blocks. A failure in one section is appended to a shared StringBuilder while the others
        /// still run, so SiteException can list several failures, and a failed section leaves its
        /// list empty.
        /// </summary>
        private SiteInfo GetSiteInfo(ActiveDirectorySite site)
        {
            var siteInfo = new SiteInfo
                               {
                                   Name = site.Name,
                                   Servers = new List<ServerInfo>(),
                                   LinkNames = new List<string>(),
                                   Subnets = new List<SubnetInfo>(),
                                   BridgeheadServers = new List<BridgeheadServerInfo>(),
                               };

            var sb = new StringBuilder();
            try
            {
                if (m_shouldGetSiteServers)
                {
                    // Options is read only together with the servers, so when
                    // m_shouldGetSiteServers is false it stays unset.
                    siteInfo.Options = site.Options.ToString();

                    foreach (DirectoryServer server in site.Servers)
                    {
                        // Each enumerated DirectoryServer is disposed after its fields are copied;
                        // a break on cancellation still disposes the current one.
                        using (server)
                        {
                            if (m_cancellationToken.IsCancellationRequested)
                            {
                                s_logger.DebugFormat("Canceling AD topology finding due to cancellation token set");
                                break;
                            }
                            var serverInfo = new ServerInfo
                                                 {
                                                     Name = server.Name,
                                                     SiteName = server.SiteName,
                                                     IPAddress = server.IPAddress
                                                 };

                            siteInfo.Servers.Add(serverInfo);
                        }
                    }
                    
                    // sort servers by name
                    siteInfo.Servers.Sort((x, y) => String.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase));
                }
            }
            catch (Exception e)
            {
                sb.Append("Exception while getting siteInfo.Servers: ");
                sb.Append(e + "\n");
            }

            try
            {
                foreach (ActiveDirectorySiteLink link in site.SiteLinks)
                {
                    using (link)
                    {
                        if (m_cancellationToken.IsCancellationRequested)
                        {
                            s_logger.DebugFormat("Canceling AD topology finding due to cancellation token set");
                            break;
                        }
                        siteInfo.LinkNames.Add(link.Name);

                        var linkInfo = new LinkInfo
                                           {
                                               Name = link.Name,
                                               Cost = link.Cost,
                                               ReplicationInterval = link.ReplicationInterval.ToString(),
                                               SiteNames = new List<string>()
                                           };

                        // Records the names of all sites the link connects, disposing each site
                        // object as it goes.
                        foreach (ActiveDirectorySite s in link.Sites)
                        {
                            using (s)
                            {
                                linkInfo.SiteNames.Add(s.Name);
                            }
                        }

                        // GetSiteInfo runs for several sites in parallel, and a link joining two
                        // sites is seen from both, so the dictionary is locked and the first copy
                        // of each link name is kept. For example, a link between Site1 and Site2
                        // is met twice but stored once.
                        lock (m_links)
                        {
                            if (!m_links.ContainsKey(link.Name))
                            {
                                m_links.Add(link.Name, linkInfo);
                            }
                        }
                    }
                }
                
                // sort links by name
                siteInfo.LinkNames.Sort((x, y) => String.Compare(x, y, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception e)
            {
                sb.Append("Exception while getting siteInfo.Links: ");
                sb.Append(e + "\n");
            }
            
            try
            {
                foreach (ActiveDirectorySubnet subnet in site.Subnets)
                {
                    using (subnet)
                    {
                        if (m_cancellationToken.IsCancellationRequested)
                        {
                            s_logger.DebugFormat("Canceling AD topology finding due to cancellation token set");
                            break;
                        }
                        var subnetInfo = new SubnetInfo
                                             {
                                                 Name = subnet.Name,
                                                 Location = subnet.Location,
                                                 SiteName = subnet.Site.Name
                                             };
                        siteInfo.Subnets.Add(subnetInfo);
                    }
                }
                
                // sort subnets by name
                siteInfo.Subnets.Sort((x, y) => String.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception e)
            {
                sb.Append("Exception while getting siteInfo.Subnets: ");
                sb.Append(e + "\n");
            }
            
            try
            {
                // Bridgehead servers, like site servers, are gathered only when
                // m_shouldGetSiteServers is true.
                if (m_shouldGetSiteServers)
                {
                    foreach (DirectoryServer server in site.BridgeheadServers)
                    {
                        using (server)
                        {
                            if (m_cancellationToken.IsCancellationRequested)
                            {
                                s_logger.DebugFormat("Canceling AD topology finding due to cancellation token set");
                                break;
                            }
                            var bridgeheadServerInfo = new BridgeheadServerInfo
                                                           {
                                                               Name = server.Name,
                                                               IPAddress = server.IPAddress
                                                           };

                            siteInfo.BridgeheadServers.Add(bridgeheadServerInfo);
                        }
                    }

                    // sort servers by name
                    siteInfo.BridgeheadServers.Sort((x, y) => String.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase));
                }
            }
            catch (Exception e)
            {
                sb.Append("Exception while getting siteInfo.BridgeheadServers: ");
                sb.Append(e + "\n");
            }
            
            // SiteException is set only when at least one section failed, so it stays null when
            // all four succeed.
            if (sb.Length > 0)
            {
                siteInfo.SiteException = sb.ToString();
                s_logger.WarnFormat("siteInfo.SiteException={0}", siteInfo.SiteException);
            }
             
            return siteInfo;
        }

        /// <summary>
        /// Returns an empty list when site discovery is off. Otherwise sites go through
        /// ParallelForEach with AD.SiteInfoThreadLimit (default 4); each site object is disposed
        /// after GetSiteInfo, results are added under a lock, and the list is sorted because
        /// completion order varies.
        /// </summary>
        private List<SiteInfo> GetSites(Forest forest, ForestInfo forestInfo)
        {
            var siteInfos = new List<SiteInfo>();
            if (m_shouldGetSiteInfo)
            {
                try
                {
                    forest.Sites.OfType<ActiveDirectorySite>().ParallelForEach(Settings.GetInt("AD.SiteInfoThreadLimit",
                        c_defaultMaxDegreeOfParallelism), m_cancellationToken, (site) =>
                    {
                        using (site)
                        {
                            if (m_cancellationToken.IsCancellationRequested)
                            {
                                s_logger.DebugFormat("Canceling AD topology finding due to cancellation token set");
                            }
                            else
                            {
                                var siteInfo = GetSiteInfo(site);
                                lock (siteInfos)
                                {
                                    siteInfos.Add(siteInfo);
                                }
                            }
                        }
                    });
                }
                catch (Exception e)
                {
                    // Stored on the shared ForestInfo, where GetDomains may write the same field
                    // from the other task.
                    forestInfo.ForestException = e.ToString();
                    s_logger.WarnFormat("Unexpected exception caught and swallowed when getting sites for forest {0}: {1}",
                        forest.Name, e);
                }

                // sort sites by name
                siteInfos.Sort((x, y) => String.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase));
            }

            return siteInfos;
        }

        /// <summary>
        /// When trusted-forest discovery is on, lists every trust of the forest and queues the
        /// targets of bidirectional forest trusts not yet visited. The visited check is only a
        /// filter; GetForests checks again on dequeue, so a name queued twice is still processed
        /// once.
        /// </summary>
        private List<TrustInfo> GetTrusts(Forest forest, ForestInfo forestInfo)
        {
            var trusts = new List<TrustInfo>();
            if (m_shouldGetTrustedForestsInfo)
            {
                try
                {
                    // get all the trust relationships
                    foreach (TrustRelationshipInformation trust in forest.GetAllTrustRelationships())
                    {
                        if (m_cancellationToken.IsCancellationRequested)
                        {
                            s_logger.DebugFormat("Canceling AD topology finding due to cancellation token set");
                            break;
                        }
                        var trustInfo = new TrustInfo
                                            {
                                                SourceName = trust.SourceName,
                                                TargetName = trust.TargetName,
                                                TrustDirection = trust.TrustDirection.ToString(),
                                                TrustType = trust.TrustType.ToString()
                                            };
                        
                        trusts.Add(trustInfo);

                        // if the forest isn't visited before, add the forest to pending list
                        if (trust.TrustDirection == TrustDirection.Bidirectional &&
                            trust.TrustType == TrustType.Forest &&
                            !m_visitedForests.Contains(trust.TargetName))
                        {
                            m_pendingForestNames.Enqueue(trust.TargetName);
                        }
                    }
                }
                catch (Exception e)
                {
                    forestInfo.ForestException = e.ToString();
                    s_logger.WarnFormat("Unexpected exception caught and swallowed when getting trust for forest {0}: {1}",
                        forest.Name, e);
                }

                // sort trusts by name
                trusts.Sort((x, y) => String.Compare(x.TargetName, y.TargetName, StringComparison.OrdinalIgnoreCase));
            }

            return trusts;
        }

        private void GetWhitelistedDomainsAndControllers(out bool hasWhiteList, out HashSet<string> whitelistedDomains,
            out HashSet<string> whitelistedDomainControllers)
        {
            // Resolves each configured controller through its RootDSE into a domain name and a DNS
            // host name, so the whitelist compares against the names that discovery later reports.
            whitelistedDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            whitelistedDomainControllers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var adWhitelistedDomainControllers = Settings.ActiveDirectoryWhiteListedDomainControllers;
            // The flag depends only on the length of the configured array: if every entry is blank
            // or fails, a whitelist still counts as present but is empty, so no domain or
            // controller is marked whitelisted.
            hasWhiteList = adWhitelistedDomainControllers.Length > 0;
            if (!hasWhiteList)
            {
                s_logger.DebugFormat("No whitelist");
                return;
            }

            foreach (var desiredServer in adWhitelistedDomainControllers)
            {
                // Returning here on cancellation leaves the sets partly filled while hasWhiteList
                // is already true.
                if (m_cancellationToken.IsCancellationRequested)
                {
                    s_logger.DebugFormat("Canceling AD topology finding due to cancellation token set");
                    return;
                }
                s_logger.DebugFormat("desiredDomainController: {0}", desiredServer);
                if (!string.IsNullOrWhiteSpace(desiredServer))
                {
                    try
                    {
                        // Binds to exactly this server with the process's own credentials (null
                        // user and password), using Secure, Signing and Sealing on the connection.
                        using var rootDSE = new DirectoryEntry(string.Format("LDAP://{0}/RootDSE", desiredServer), null, null,
                            AuthenticationTypes.Secure | AuthenticationTypes.Signing |
                            AuthenticationTypes.Sealing | AuthenticationTypes.ServerBind);
                        // The domain is taken from the controller's default naming context, so
                        // whitelisting a controller also whitelists its domain.
                        var domainName = ADUtility.DomainFromDN((string)rootDSE.Properties["defaultNamingContext"].Value);
                        var controllerName = (string)rootDSE.Properties["dnsHostName"].Value;
                        whitelistedDomains.Add(domainName);
                        whitelistedDomainControllers.Add(controllerName);
                        s_logger.DebugFormat("Added whitelisted domain '{0}' and controller '{1}'", domainName, controllerName);
                    }
                    catch (Exception e)
                    {
                        s_logger.WarnFormat("Exception caught and swallowed for desiredServer '{0}': {1}", desiredServer, e);
                    }
                }
                else
                {
                    s_logger.WarnFormat("WhiteSpace desiredServer detected, skip!");
                }
            }
        }

        /// <summary>
        /// Reads the cached snapshot from disk. It returns null when ADUtility.UseLegacyADEnvCache
        /// reports true, when file operations are switched off, when no file exists, or when the
        /// snapshot is older than the threshold.
        /// </summary>
        private static EnvironmentInfo LoadEnvironmentInfo()
        {
            if(ADUtility.UseLegacyADEnvCache())
                return null;

            // The connector may not have had the chance to discover info, and may want to use the current/old topology
            if (s_skipEnvironmentInfoFileOperations)
            {
                return null;
            }

            EnvironmentInfo environmentInfo = null;
            var envFile = GetEnvironmentInfoFilename();
            if (File.Exists(envFile))
            {
                string json;
                // Only the file read is held under the lock; parsing happens after the lock is
                // released.
                lock (s_environmentInfoFileLock)
                {
                    json = File.ReadAllText(envFile);
                }
                environmentInfo = JsonConvert.DeserializeObject<EnvironmentInfo>(json);
               
                // With the default of 1440 minutes, a snapshot whose CurrentDtUtc is 1500 minutes
                // old is discarded and one 60 minutes old is kept. CurrentDtUtc is when discovery
                // started, not when the file was saved.
                var staleEnvironmentInfoThreadholdInMinutes = Settings.GetInt("AD.StaleEnvironmentInfoThreadholdInMinutes", 1440);
                
                if (DateTime.UtcNow - environmentInfo.CurrentDtUtc >= TimeSpan.FromMinutes(staleEnvironmentInfoThreadholdInMinutes))
                {
                    s_logger.DebugFormat("Stale environmentInfo obtained at {0}, staleEnvironmentInfoThreadholdInMinutes={1} from file {2}",
                        environmentInfo.CurrentDtUtc, staleEnvironmentInfoThreadholdInMinutes, envFile);
                    environmentInfo = null;
                }
                else
                {
                    s_logger.DebugFormat("Loaded environmentInfo obtained at {0} from file {1}", environmentInfo.CurrentDtUtc, envFile);
                }
            }
            else
            {
                s_logger.DebugFormat("No environmentInfo to load. path={0}", envFile);
            }

            return environmentInfo;
        }

        /// <summary>
        /// Overwrites the cache file with the full JSON snapshot, including any exception text
        /// recorded during discovery; nothing is written once file operations are switched off.
        /// </summary>
        private static void SaveEnvironmentInfo(EnvironmentInfo environmentInfo)
        {
            if (s_skipEnvironmentInfoFileOperations)
            {
                return;
            }
            var result = JsonConvert.SerializeObject(environmentInfo);
            var filename = GetEnvironmentInfoFilename();
            lock (s_environmentInfoFileLock)
            {
                File.WriteAllText(filename, result);
            }
            s_logger.DebugFormat("Saved environmentInfo obtained at {0} to file {1}", environmentInfo.CurrentDtUtc, filename);
        }

        #endregion Internal

        /// <summary>
        /// Turns off file loading and saving for the rest of the process; no call here turns them
        /// back on.
        /// </summary>
        public static void SkipEnvironmentInfoFileOperations()
        {
            s_skipEnvironmentInfoFileOperations = true;
        }
    }
}
