/*
 * Runs directory searches across the domains and forests known to ADUtility.Environment and
 * returns the matches as lazy sequences, so no server is contacted until a caller enumerates them.
 * SearchForMultiple builds a SearchOptions, and ReadFromSearchRootString decides whether the root
 * is a distinguished name, a domain name or the whole environment. Search then joins per-domain
 * LDAP searches and per-forest GC searches with Concat, and may pass the combined sequence through
 * Distinct, which drops duplicates by objectGuid. Each single search goes through
 * UseDomainController, which tries candidate DCs in turn and marks each one online or offline. It
 * then binds and validates a DirectorySearcher, yields its results and disposes it once
 * enumeration ends.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Runtime.InteropServices;
using ZENMEZO.Core.Helpers.Log4net;
using TaldaNo.Connector.Core.Data;
using TaldaNo.Connector.Core.WindowsApi;
using log4net;

namespace TaldaNo.Connector.Core.Library
{
    public static class ADHelper
    {
        /// <summary>
        /// Shared by every static member; it is assigned once in the static constructor.
        /// </summary>
        private static readonly ILog s_logger;

        /// <summary>
        /// With ThrowOnNoDC set, UseDomainController throws DomainControllerNotFoundException when
        /// no DC succeeds. With None it returns quietly, and the search iterator then yields
        /// nothing.
        /// </summary>
        [Flags]
        private enum DCSelectionOption
        {
            None = 0,
            ThrowOnNoDC = 1
        }

        static ADHelper()
        {
            s_logger = LogManager.GetLogger("ADHelper");
        }

        /// <summary>
        /// The value is not cached, so each read runs the interop domain-join check again.
        /// </summary>
        public static bool IsADIntegrated
        {
            get
            {
                return CheckDomainJoined();
            }
        }

        /// <summary>
        /// Any exception from the interop check is logged and reported as false, so callers of
        /// IsADIntegrated never see it.
        /// </summary>
        private static bool CheckDomainJoined()
        {
            bool domainJoinedCheck;
            try
            {
                domainJoinedCheck = Interop.DomainJoinedCheck();
            }
            catch (Exception e)
            {
                s_logger.WarnFormat("Cannot check AD integration. AD related features will be disabled: {0}", e);
                return false;
            }

            return domainJoinedCheck;
        }

        /// <summary>
        /// SingleOrDefault throws DomainControllerNotFoundException when no domain is flagged as
        /// current. If two or more are flagged, SingleOrDefault itself throws
        /// InvalidOperationException, which is not caught here.
        /// </summary>
        private static DataEntity GetCurrentDomain()
        {
            var domainInfo = ADUtility.Environment.GetDomains(domainInfo => domainInfo.Get<bool>(DomainFields.IsCurrentDomain, false)).SingleOrDefault();
            if (domainInfo == null)
            {
                throw new DomainControllerNotFoundException("No domain is registered as current domain");
            }

            return domainInfo;
        }

        /// <summary>
        /// Returns null when no current domain is registered or its Fqdn field is absent.
        /// Exceptions of any other type still propagate.
        /// </summary>
        public static string GetCurrentDomainName()
        {
            try
            {
                return GetCurrentDomain().Get<string>(DomainFields.Fqdn, null);
            }
            catch (DomainControllerNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Compares names case-insensitively. GetWriteableSearchResult uses this as the
        /// preferred-DC test so that the server named in the object's path is tried first when
        /// eligible.
        /// </summary>
        private static bool IsDomainController(DataEntity dcInfo, string serverName)
        {
            var name = dcInfo.Get<string>(DomainControllerFields.Name, null);

            return string.Equals(serverName, name, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsDomainControllerInDomain(DataEntity dcInfo, string fqdn)
        {
            return ADUtility.IsDomainControllerInDomain(dcInfo, fqdn);
        }

        /// <summary>
        /// A DC with no ForestName field gets null, which matches only a null forestName.
        /// </summary>
        private static bool IsDomainControllerInForest(DataEntity dcInfo, string forestName)
        {
            var dcForestName = dcInfo.Get<string>(DomainControllerFields.ForestName, null);

            return string.Equals(forestName, dcForestName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A null site name accepts every DC. When the current site is unknown, the site filter is
        /// therefore dropped rather than excluding all DCs.
        /// </summary>
        private static bool IsDomainControllerInSite(DataEntity dcInfo, string siteName)
        {
            if (siteName == null)
            {
                return true;
            }

            var dcSiteName = dcInfo.Get<string>(DomainControllerFields.SiteName, null);

            return string.Equals(siteName, dcSiteName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Works on a copy of the options so the caller's object is never changed. With a
        /// DomainName it searches only the matching domains. Without one it covers every allowed
        /// domain in the current site over LDAP and every allowed forest over GC. The returned
        /// sequence is lazy.
        /// </summary>
        private static IEnumerable<SearchResult> Search(SearchOptions options)
        {
            IEnumerable<SearchResult> result = Enumerable.Empty<SearchResult>();

            var searchOption = new SearchOptions(options);

            // objectGuid is requested only when an explicit attribute list exists, because
            // Distinct needs it. An empty list already makes the searcher load all attributes.
            if (searchOption.PropertiesToLoad != null && searchOption.PropertiesToLoad.Count > 0)
            {
                searchOption.PropertiesToLoad.Add("objectGuid");
            }

            // Set to true only where the same object can arrive from more than one search, namely
            // an LDAP pass plus a GC pass.
            bool shouldDistinct = false;

            if (!string.IsNullOrEmpty(searchOption.DomainName))
            {
                s_logger.DebugFormat("searchOptions.DomainName={0}", searchOption.DomainName);
                // A domain matches when the requested name equals either its FQDN or its NetBIOS
                // name, ignoring case.
                var domains = ADUtility.Environment.GetDomains(domainInfo =>
                    {
                        var fqdn = domainInfo.Get<string>(DomainFields.Fqdn, null);
                        var netBiosName = domainInfo.Get<string>(DomainFields.NetBiosName, null);
                        if (string.Equals(searchOption.DomainName, fqdn, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }

                        return string.Equals(searchOption.DomainName, netBiosName, StringComparison.OrdinalIgnoreCase);
                    });

                var searchedDomainNames = new List<string>();

                foreach (var domain in domains)
                {
                    var fqdn = domain.Get<string>(DomainFields.Fqdn, null);
                    var forestName = domain.Get<string>(DomainFields.ForestName, null);
                    var namingContext = domain.Get<string>(DomainFields.NamingContext, null);

                    searchedDomainNames.Add(fqdn);

                    // A fresh copy for each domain, so the SearchRootDN filled in for one domain
                    // does not leak into the next domain or into the GC search below.
                    var option = new SearchOptions(searchOption);

                    // Set SearchRootDN based on domain name only if it is not specified
                    if (option.SearchRootDN == null)
                    {
                        option.SearchRootDN = namingContext;
                    }

                    // Only builds the iterator; DC selection and binding happen later, when the
                    // result is enumerated. The lambda captures fqdn, which is a new local on each
                    // pass.
                    result = result.Concat(option.SearchFromDomainController("DOMAIN " + fqdn, SearchProtocol.Ldap, dcInfo => IsDomainControllerInDomain(dcInfo, fqdn)));

                    // The GC search uses searchOption rather than option, so its root is the
                    // caller's DN or none, which means the whole forest. Its hits are then kept
                    // only when ADUtility.DomainFromDN of the path equals this domain's FQDN.
                    if (Settings.GetBool("AD.SearchGcWhenDomainNameIsSpecified", false))
                    {
                        shouldDistinct = true;

                        s_logger.DebugFormat("shouldSearchGcWhenDomainNameIsSpecified is set to True");

                        // Search GC since the domain name is specified
                        var gcResult = searchOption.SearchFromDomainController("FOREST " + forestName, SearchProtocol.GC, dcInfo => IsDomainControllerInForest(dcInfo, forestName));
                        result = result.Concat(gcResult.Where(r => string.Equals(fqdn, ADUtility.DomainFromDN(r.Path), StringComparison.OrdinalIgnoreCase)));
                    }
                }

                // With no cached domain matching the name, falls back to a serverless bind. That
                // fallback yields nothing unless the settings allow it.
                if (searchedDomainNames.Count == 0)
                {
                    // no matching domain in cache, try binding by the domain name
                    result =
                        result.Concat(SearchFromUndiscoveredDomains(searchOption.DomainName, searchOption.SearchRootDN,
                            searchOption.SetSearcher));
                }
                else if (searchedDomainNames.Count > 1)
                {
                    // All matched domains are still searched; this only warns.
                    s_logger.WarnFormat("More than one domain found with name {0}: {1}", searchOption.DomainName, string.Join(", ", searchedDomainNames));
                }
            }
            else
            {
                // When SearchGCOnly is false, each allowed domain is first searched over LDAP at
                // the current site, then every forest over GC. The GC pass can return the same
                // objects again, hence the Distinct.
                if (!searchOption.SearchGCOnly)
                {
                    shouldDistinct = true;

                    var siteName = ADUtility.GetCurrentSiteName();

                    foreach (var domain in ADUtility.Environment.GetDomains(v => true))
                    {
                        // Domains outside the current forest are skipped unless
                        // IncludeTrustedForests and the foreign-forest discovery setting are both
                        // true.
                        if (!domain.Get<bool>(DomainFields.IsCurrentForest, false)
                            && !(searchOption.IncludeTrustedForests && Settings.ActiveDirectoryDiscoverForeignForests))
                        {
                            continue;
                        }
                        var fqdn = domain.Get<string>(DomainFields.Fqdn, null);
                        Console.WriteLine(fqdn);
                        // A DC must be both in the current site and in the domain. If none
                        // qualifies, this domain's LDAP part yields nothing (option None), and
                        // only the GC pass can cover it.
                        result = result.Concat(searchOption.SearchFromDomainController("DOMAIN " + fqdn + " AT SITE " + siteName, SearchProtocol.Ldap, dcInfo => IsDomainControllerInSite(dcInfo, siteName) && IsDomainControllerInDomain(dcInfo, fqdn)));
                    }
                }

                // Runs in both cases: it is the only pass when SearchGCOnly is set, and otherwise
                // it follows the LDAP pass.
                foreach (var forest in ADUtility.Environment.GetForests(dc => true))
                {
                    // Uses the same forest rule as the domain loop above.
                    if (!forest.Get<bool>(ForestFields.IsCurrentForest, false) && !(searchOption.IncludeTrustedForests && Settings.ActiveDirectoryDiscoverForeignForests))
                    {
                        continue;
                    }

                    var forestName = forest.Get<string>(ForestFields.Name, null);
                    Console.WriteLine(forestName);

                    result = result.Concat(searchOption.SearchFromDomainController("FOREST " + forestName, SearchProtocol.GC, dcInfo => IsDomainControllerInForest(dcInfo, forestName)));
                }
            }

            // Distinct runs lazily over the concatenation. LDAP results come first, so an LDAP
            // copy of an object wins over its GC copy.
            return shouldDistinct ? Distinct(result) : result;
        }

        public static IEnumerable<SearchResult> SearchForMultiple(string searchFilter, string[] attributes)
        {
            return SearchForMultiple(searchFilter, attributes, null, false);
        }

        public static IEnumerable<SearchResult> SearchForMultiple(string searchFilter, string[] attributes, string searchRoot)
        {
            return SearchForMultiple(searchFilter, attributes, searchRoot, false);
        }

        public static IEnumerable<SearchResult> SearchForMultiple(string searchFilter, string[] attributes, string searchRoot, bool tombstone)
        {
            return SearchForMultiple(searchFilter, attributes, searchRoot, tombstone, SearchScope.Subtree);
        }

        public static IEnumerable<SearchResult> SearchForMultiple(string searchFilter, string[] attributes, string searchRoot, bool tombstone, SearchScope searchScope)
        {
            return SearchForMultiple(searchFilter, attributes, searchRoot, tombstone, searchScope, null);
        }

        /// <summary>
        /// searchGCOnly defaults to true when the setting is absent. IncludeTrustedForests set here
        /// is overwritten by ReadFromSearchRootString. With a null sizeLimit, SizeLimit stays at 0,
        /// the searcher's default.
        /// </summary>
        public static IEnumerable<SearchResult> SearchForMultiple(string searchFilter, string[] attributes, string searchRoot, bool tombstone, SearchScope searchScope, int? sizeLimit)
        {
            bool searchGCOnly = Settings.GetBool("searchGCOnly", true);

            var options = new SearchOptions
            {
                Filter = searchFilter,
                PropertiesToLoad = attributes,
                IncludeTrustedForests = true,
                IncludeTombstoneObjects = tombstone,
                SearchScope = searchScope,
                SearchGCOnly = searchGCOnly
            };

            if (sizeLimit != null)
            {
                options.SizeLimit = sizeLimit.Value;
            }

            // we need to check if the searchRoot is a distinguished name or a domain fqdn
            options.ReadFromSearchRootString(searchRoot);

            // The result is lazy; enumerating it is what contacts the directory.
            var result = Search(options);

            return result;
        }

        /// <summary>
        /// Convenience overloads that fill in no preferred DC, no server callback and an empty root
        /// (no DN appended).
        /// </summary>
        private static IEnumerable<SearchResult> SearchFromDomainController(SearchProtocol protocol, Func<DataEntity, bool> predicate, DCSelectionOption option, Action<DirectorySearcher> setSearcher)
        {
            return SearchFromDomainController(protocol, predicate, null, option, "", setSearcher);
        }

        private static IEnumerable<SearchResult> SearchFromDomainController(SearchProtocol protocol, Func<DataEntity, bool> predicate, DCSelectionOption option,
                                                                    string searchRootDN, Action<DirectorySearcher> setSearcher)
        {
            return SearchFromDomainController(protocol, predicate, null, option, searchRootDN, setSearcher);
        }

        private static IEnumerable<SearchResult> SearchFromDomainController(SearchProtocol protocol, Func<DataEntity, bool> predicate,
                Func<DataEntity, bool> isPreferredDC, DCSelectionOption option, string searchRootDN,
                Action<DirectorySearcher> setSearcher)
        {
            return SearchFromDomainController(protocol, predicate, isPreferredDC, option, searchRootDN, setSearcher, null);
        }

        /// <summary>
        /// This is an iterator, so all work starts on the first MoveNext. The finally block runs
        /// when enumeration completes or the enumerator is disposed, as foreach and FirstOrDefault
        /// do. For GC, a DC must also be flagged IsGC, and an absent flag counts as false.
        /// </summary>
        private static IEnumerable<SearchResult> SearchFromDomainController(SearchProtocol protocol, Func<DataEntity, bool> predicate, 
                Func<DataEntity, bool> isPreferredDC, DCSelectionOption option, string searchRootDN, 
                Action<DirectorySearcher> setSearcher, Action<string> updateServerUsed)
        {
            Func<DataEntity, bool> predicateFinal = predicate;

            if (protocol == SearchProtocol.GC)
            {
                predicateFinal = dcInfo => dcInfo.Get<bool>(DomainControllerFields.IsGC, false) && predicate(dcInfo);
            }

            DirectorySearcher searcher = null;

            try
            {
                string usedServer = null;

                // The lambda runs once per candidate DC until one binds without throwing
                // DomainControllerFailureException. It stores the bound searcher and the server
                // name in the captured locals. Other exception types escape UseDomainController
                // and end this iterator.
                UseDomainController(
                    predicateFinal,
                    isPreferredDC,
                    option,
                    server =>
                    {
                        string path;
                        switch (protocol)
                        {
                            // Every protocol other than GC gets an LDAP path.
                            default:
                                path = "LDAP://" + server;
                                break;
                            case SearchProtocol.GC:
                                path = "GC://" + server;
                                break;
                        }

                        if (!string.IsNullOrEmpty(searchRootDN))
                        {
                            path = path + "/" + ADUtility.EscapeForLdapPath(searchRootDN);
                        }

                        searcher = BindDirectorySearcherFromDomainController(path);
                        usedServer = server;
                    });

                // Null only when every DC failed or none matched, and ThrowOnNoDC was not set.
                if (searcher == null)
                {
                    s_logger.DebugFormat("No DC available for search");
                    yield break;
                }

                // Applied after binding because binding leaves the scope at Subtree. The callback
                // sets the filter, paging and attributes, or Base scope in
                // GetWriteableSearchResult.
                setSearcher(searcher);

                if (updateServerUsed != null)
                {
                    // Update server used
                    updateServerUsed(usedServer);
                }

                // The format arguments are out of order on purpose: {1} is the filter and {0} is
                // the root path.
                s_logger.DebugFormat("Searching {1} from {0} using server {2}", searcher.SearchRoot.Path, searcher.Filter, usedServer);

                using (var results = searcher.FindAll())
                {
                    var resultCount = 0;
                    foreach (SearchResult result in results)
                    {
                        s_logger.VerboseDebugFormat("Result: {0}", result.Path);
                        ++resultCount;

                        yield return result;
                    }

                    s_logger.DebugFormat("Found {0} results", resultCount);
                }
            }
            finally
            {
                // BindDirectorySearcherFromDomainController hands over both the entry (SearchRoot)
                // and the searcher, so both are disposed here.
                if (searcher != null)
                {
                    searcher.SearchRoot.Dispose();
                    searcher.Dispose();
                    searcher = null;
                }
            }
        }

        private static IEnumerable<SearchResult> SearchFromUndiscoveredDomains(string domainName, Action<DirectorySearcher> setSearcher)
        {
            return SearchFromUndiscoveredDomains(domainName, "", setSearcher);
        }

        /// <summary>
        /// Runs only when no DC whitelist is configured and undiscovered-domain search is enabled;
        /// otherwise it yields nothing. The bind is serverless by domain name. A server-down error
        /// yields nothing, while any other COM error is logged and rethrown to the enumerating
        /// caller.
        /// </summary>
        private static IEnumerable<SearchResult> SearchFromUndiscoveredDomains(string domainName, string searchRootDN, Action<DirectorySearcher> setSearcher)
        {
            if (!UsingWhiteListedDomainControllers() && Settings.ActiveDirectorySearchUndiscoveredDomains)
            {
                s_logger.WarnFormat("Cannot find domain '{0}' in cache. Attempting to bind directly by the domain name.", domainName);

                var path = "LDAP://" + domainName;
                if (!string.IsNullOrEmpty(searchRootDN))
                {
                    path = path + "/" + ADUtility.EscapeForLdapPath(searchRootDN);
                }

                using (var entry = ADUtility.NewDirectoryEntryWithoutServerBind(path))
                using (var searcher = ADUtility.GetDirectorySearcher(entry))
                {
                    try
                    {
                        // Forces the actual bind, so connection errors surface here rather than
                        // inside FindAll.
                        ValidateDirectoryEntry(entry);
                    }
                    catch (COMException comException)
                    {
                        if (!ADUtility.IsServerDown(comException))
                        {
                            s_logger.WarnFormat("Failed binding to {0}: {1}", path, comException);
                            throw;
                        }

                        s_logger.DebugFormat("Failed binding to {0} due to server down: {1}", path, comException);
                        yield break;
                    }

                    setSearcher(searcher);

                    using (var results = searcher.FindAll())
                    {
                        foreach (SearchResult result in results)
                        {
                            yield return result;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Verifies connectivity with a Base-scope FindOne, then restores Subtree scope and returns
        /// the searcher, which now owns the entry. Server-down COM errors are wrapped in
        /// DomainControllerFailureException so UseDomainController moves on to the next DC. Every
        /// other error is rethrown and stops the DC loop.
        /// </summary>
        private static DirectorySearcher BindDirectorySearcherFromDomainController(string path)
        {
            var isReady = false;
            DirectoryEntry entry = null;
            DirectorySearcher searcher = null;

            try
            {
                entry = ADUtility.NewDirectoryEntry(path);

                searcher = ADUtility.GetDirectorySearcher(entry);

                // verify we can connect to the target - currently FindOne is the fastest way doing it
                searcher.SearchScope = SearchScope.Base;
                searcher.FindOne();

                s_logger.DebugFormat("Searcher created and validated, path: {0}", path);

                searcher.SearchScope = SearchScope.Subtree;

                isReady = true;

                return searcher;
            }
            catch (COMException ex)
            {
                if (ADUtility.IsServerDown(ex))
                {
                    // ErrorCode is shown as lowercase hex with at least two digits; for example,
                    // 255 becomes "ff".
                    throw new DomainControllerFailureException(string.Format("Failed binding to {0} (0x{1:x2}).", path, ex.ErrorCode), ex);
                }

                s_logger.WarnFormat("Failed binding to {0}: {1}", path, ex);
                throw;
            }
            catch (Exception ex)
            {
                s_logger.WarnFormat("Failed binding to {0}: {1}", path, ex);
                throw;
            }
            finally
            {
                // isReady is set only just before the return. Any failure therefore disposes
                // whatever was created, while success leaves ownership with the caller.
                if (!isReady)
                {
                    if (searcher != null)
                    {
                        searcher.Dispose();
                        searcher = null;
                    }

                    if (entry != null)
                    {
                        entry.Dispose();
                        entry = null;
                    }
                }
            }
        }

        private static void UseDomainController(Func<DataEntity, bool> predicate, DCSelectionOption option, Action<string> action)
        {
            UseDomainController(predicate, null, option, action);
        }

        /// <summary>
        /// The environment supplies the candidates, with isPreferredDC passed through. Unnamed DCs
        /// are skipped. The first DC whose action completes is marked online and ends the call. A
        /// DomainControllerFailureException marks that DC offline and keeps its inner exception,
        /// and other exceptions propagate without marking the DC.
        /// </summary>
        private static void UseDomainController(Func<DataEntity, bool> predicate, Func<DataEntity, bool> isPreferredDC, DCSelectionOption option, Action<string> action)
        {
            var domainControllers = ADUtility.Environment.GetAvailableDomainControllers(predicate, isPreferredDC);

            var innerExceptions = new List<Exception>();
            bool succeed = false;

            foreach (var dcInfo in domainControllers)
            {
                var server = dcInfo.Get<string>(DomainControllerFields.Name, null);
                if (server == null)
                {
                    continue;
                }

                try
                {
                    s_logger.DebugFormat("UseDomainController: using {0}", server);

                    action(server);
                    ADUtility.Environment.MarkDomainControllerOnline(dcInfo);

                    s_logger.VerboseDebugFormat("UseDomainController: Succeed on {0}", server);
                    succeed = true;

                    return;
                }
                catch (DomainControllerFailureException ex)
                {
                    s_logger.WarnFormat("UseDomainController: Failed connecting to domain controller {0}: {1}", server, ex);
                    ADUtility.Environment.MarkDomainControllerOffline(dcInfo);

                    if (ex.InnerException != null)
                    {
                        innerExceptions.Add(ex.InnerException);
                    }
                }
            }

            // Reached only after every candidate failed or was skipped, since success returns
            // early.
            if (!succeed)
            {
                s_logger.DebugFormat("UseDomainController: Failed on all DCs");
                if (option.HasFlag(DCSelectionOption.ThrowOnNoDC))
                {
                    // Carries the inner exceptions gathered from the failed DCs. The list is empty
                    // when there were no candidates.
                    throw new DomainControllerNotFoundException(innerExceptions);
                }
            }
        }

        /// <summary>
        /// A non-empty whitelist turns off the serverless fallback in
        /// SearchFromUndiscoveredDomains.
        /// </summary>
        private static bool UsingWhiteListedDomainControllers()
        {
            return Settings.ActiveDirectoryWhiteListedDomainControllers.Length > 0;
        }

        private static void ValidateDirectoryEntry(DirectoryEntry entry)
        {
            // currently RefreshCache is the best way of verifying a DirectoryEntry we have as we cannot
            // bind to the directory entry without credentials
            entry.RefreshCache();

            var path = entry.Path;
            s_logger.VerboseDebugFormat("Object validated, path: {0}", path);
        }

        /// <summary>
        /// Splits the path into server, FQDN and object DN. It then searches that DN with Base
        /// scope on a DC of the same domain that is not read-only, preferring the server named in
        /// the path. An absent IsReadOnly flag counts as read-only. ThrowOnNoDC makes it throw when
        /// no such DC binds; otherwise it returns the first result or null.
        /// </summary>
        private static SearchResult GetWriteableSearchResult(string path)
        {
            var ldapPathParts = ADUtility.ParseLdapPath(path);
            return
                SearchFromDomainController(SearchProtocol.Ldap, dcInfo => IsDomainControllerInDomain(dcInfo, ldapPathParts[LdapPathPart.Fqdn]) && !dcInfo.Get<bool>(DomainControllerFields.IsReadOnly, true), dcInfo => IsDomainController(dcInfo, ldapPathParts[LdapPathPart.Server]), DCSelectionOption.ThrowOnNoDC, ldapPathParts[LdapPathPart.ObjectName], searcher => searcher.SearchScope = SearchScope.Base).FirstOrDefault();
        }

        /// <summary>
        /// Streams the source and keeps a set of GUIDs already seen, so only the first result per
        /// object is yielded. A result with no readable GUID is always yielded and logged as an
        /// error.
        /// </summary>
        private static IEnumerable<SearchResult> Distinct(IEnumerable<SearchResult> source)
        {
            s_logger.DebugFormat("Running Distinct");

            var guids = new HashSet<Guid>();
            foreach (var result in source)
            {
                Guid objectGuid = Guid.Empty;

                if (result.Properties["objectGuid"] != null && result.Properties["objectGuid"].Count > 0)
                {
                    // Guid(byte[]) needs exactly 16 bytes, which is the binary form of objectGuid.
                    objectGuid = new Guid((byte[])result.Properties["objectGuid"][0]);
                }
                if (objectGuid == Guid.Empty)
                {
                    s_logger.ErrorFormat("Failed to read object GUID of {0}. Duplicated results could be returned.", result.Path);

                    yield return result;
                }
                else if (!guids.Contains(objectGuid))
                {
                    yield return result;

                    guids.Add(objectGuid);
                }
            }
        }

        /// <summary>
        /// Mutable search settings. Search copies them before changing anything, and SetSearcher
        /// pushes them onto a DirectorySearcher.
        /// </summary>
        private class SearchOptions
        {
            public string DomainName { get; set; }
            public string Filter { get; set; }
            public bool IncludeReadOnlyResults { get; set; }
            public bool IncludeTombstoneObjects { get; set; }
            public bool IncludeTrustedForests { get; set; }
            public int PageSize { get; set; }

            private ICollection<string> m_propertiesToLoad;
            public ICollection<string> PropertiesToLoad
            {
                get
                {
                    return m_propertiesToLoad;
                }
                // Null becomes an empty list, so after construction PropertiesToLoad is never
                // null.
                set
                {
                    m_propertiesToLoad = value ?? new List<string>();
                }
            }

            public bool SearchGCOnly { get; set; }
            public string SearchRootDN { get; set; }
            public SearchScope SearchScope { get; set; }
            public int SizeLimit { get; set; }
            public SortOption SortOption { get; set; }

            /// <summary>
            /// PageSize 500 makes the searcher page its results. SizeLimit 0 keeps the searcher's
            /// default limit.
            /// </summary>
            public SearchOptions()
            {
                PropertiesToLoad = new List<string>();
                IncludeTrustedForests = true;
                IncludeTombstoneObjects = false;
                IncludeReadOnlyResults = true;
                PageSize = 500;
                SizeLimit = 0;
                SearchScope = SearchScope.Subtree;
                SortOption = null;
            }

            public SearchOptions(SearchOptions options)
            {
                // Copying into a List matters because Search then adds objectGuid. The caller's
                // collection may be a fixed-size array, as SearchForMultiple passes a string[],
                // and Add would throw on it.
                PropertiesToLoad = new List<string>(options.PropertiesToLoad);
                Filter = options.Filter;
                SearchRootDN = options.SearchRootDN;
                DomainName = options.DomainName;
                IncludeTrustedForests = options.IncludeTrustedForests;
                IncludeTombstoneObjects = options.IncludeTombstoneObjects;
                IncludeReadOnlyResults = options.IncludeReadOnlyResults;
                PageSize = options.PageSize;
                SizeLimit = options.SizeLimit;
                SearchScope = options.SearchScope;
                SortOption = options.SortOption;
                SearchGCOnly = options.SearchGCOnly;
            }

            /// <summary>
            /// A null root searches everything, including trusted forests. A string containing "="
            /// is treated as a DN: it becomes the root and its domain comes from
            /// ADUtility.DomainFromDN. Any other string is taken as a domain name, with no root DN.
            /// Both non-null cases turn off trusted forests.
            /// </summary>
            public void ReadFromSearchRootString(string searchRoot)
            {
                if (searchRoot == null)
                {
                    SearchRootDN = null;
                    DomainName = null;
                    IncludeTrustedForests = true;
                }
                else if (searchRoot.Contains("="))
                {
                    SearchRootDN = searchRoot;
                    DomainName = ADUtility.DomainFromDN(searchRoot);
                    IncludeTrustedForests = false;
                }
                else
                {
                    SearchRootDN = null;
                    DomainName = searchRoot;
                    IncludeTrustedForests = false;
                }
            }

            public IEnumerable<SearchResult> SearchFromDomainController(string logMessage, SearchProtocol protocol, Func<DataEntity, bool> predicate)
            {
                return SearchFromDomainController(logMessage, protocol, predicate, DCSelectionOption.None);
            }

            public IEnumerable<SearchResult> SearchFromDomainController(string logMessage, SearchProtocol protocol, Func<DataEntity, bool> predicate, DCSelectionOption option)
            {
                return SearchFromDomainController(logMessage, protocol, predicate, null, option, null);
            }

            /// <summary>
            /// When read-only results are excluded, LDAP searches skip read-only DCs, and an absent
            /// flag counts as read-only. GC results are instead looked up again on a writable DC
            /// through GetWriteableSearchResult, which yields its return value, null included, or
            /// throws when no writable DC binds.
            /// </summary>
            public IEnumerable<SearchResult> SearchFromDomainController(string logMessage, SearchProtocol protocol, Func<DataEntity, bool> predicate, 
                Func<DataEntity, bool> isPreferredDC, DCSelectionOption option, Action<string> updateServerUsed)
            {
                Func<DataEntity, bool> finalPredicate = predicate;
                if (IncludeReadOnlyResults == false && protocol == SearchProtocol.Ldap)
                {
                    finalPredicate = dcInfo => predicate(dcInfo) && !dcInfo.Get<bool>(DomainControllerFields.IsReadOnly, true);
                }

                s_logger.DebugFormat("Searching {0} - {1}, filter:{2}, readonly:{3}, sortoption:{4}",
                          logMessage, protocol, Filter, IncludeReadOnlyResults, SortOption == null ? null : SortOption.PropertyName + " " + SortOption.Direction);

                // An empty root means the path ends at the server, with no DN appended.
                var searchResults = ADHelper.SearchFromDomainController(protocol, finalPredicate, isPreferredDC, option, SearchRootDN ?? "", SetSearcher, updateServerUsed);

                int count = 0;
                foreach (var searchResult in searchResults)
                {
                    ++count;
                    // The count includes every GC hit, even when it is replaced by the writable
                    // lookup.
                    if (IncludeReadOnlyResults || protocol != SearchProtocol.GC)
                    {
                        yield return searchResult;
                    }
                    else
                    {
                        // Need to find writeable objects from RODCs' replies
                        yield return GetWriteableSearchResult(searchResult.Path);
                    }
                }

                s_logger.DebugFormat("SearchFromDomainController found {0} results", count);
            }

            /// <summary>
            /// The attributes are appended to the searcher's own collection. Sort is assigned only
            /// when set, so the searcher keeps its default otherwise.
            /// </summary>
            public void SetSearcher(DirectorySearcher searcher)
            {
                searcher.Filter = Filter;
                searcher.Tombstone = IncludeTombstoneObjects;
                searcher.PageSize = PageSize;
                searcher.SizeLimit = SizeLimit;
                searcher.SearchScope = SearchScope;
                if (SortOption != null)
                {
                    searcher.Sort = SortOption;
                }

                var propertiesToLoad = PropertiesToLoad ?? Enumerable.Empty<string>();
                foreach (var property in propertiesToLoad)
                {
                    searcher.PropertiesToLoad.Add(property);
                }
            }
        }

        /// <summary>
        /// Marks a server-down bind failure on one DC. It is raised only by
        /// BindDirectorySearcherFromDomainController and caught only by UseDomainController, which
        /// then tries the next DC.
        /// </summary>
        private class DomainControllerFailureException : Exception
        {
            public DomainControllerFailureException(string message, Exception inner)
                : base(message, inner)
            {
            }
        }
    }
}
