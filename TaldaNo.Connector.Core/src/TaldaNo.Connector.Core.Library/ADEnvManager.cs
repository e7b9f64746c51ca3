/*
 * Answers Active Directory topology queries (forests, domains, domain controllers, SID-to-domain
 * or forest names) by delegating to an ADTopologyCache that is built lazily on first use through
 * Update. Update discovers the topology under a lock, swaps in a new cache and then refreshes the
 * kept connections. Queries that hand out domain controllers also open an LDAP RootDSE entry and,
 * where possible, a global catalog entry to each one. These entries are kept open in a shared
 * concurrent dictionary so later binds are fast, unless the AD.CachedADConnection.Enabled setting
 * turns this off.
 */
using ZENMEZO.Core.Helpers.Log4net;
using TaldaNo.Connector.Core.Data;
using TaldaNo.Connector.Core.Interfaces;
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;

namespace TaldaNo.Connector.Core.Library
{
    public class ADEnvManager : IADEnvManager
    {
        private static readonly ILog s_logger = LogManager.GetLogger("ADEnvManager");
        private static readonly string[] s_connectionCacheRefreshPropertyNames = new[] { "distinguishedName" };

        /// <summary>
        /// Read once in the constructor, so changing the setting later has no effect on this
        /// instance.
        /// </summary>
        private readonly bool m_shouldCachedDomainControllerConnection;
        /// <summary>
        /// Keys are an entry path plus ":" and the numeric authentication type, compared
        /// case-insensitively, so one server bound with two authentication types gets two entries.
        /// The dictionary owns the entries it holds and disposes them when they are replaced or
        /// dropped.
        /// </summary>
        private readonly ConcurrentDictionary<string, DirectoryEntry> m_domainControllerConnectionCache = new ConcurrentDictionary<string, DirectoryEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Null until the first Update finishes. After that it is never set back to null, because a
        /// failed first Update installs an empty topology.
        /// </summary>
        private ADTopologyCache m_adTopologyCache;

        /// <summary>
        /// Serializes Update calls so two discoveries never run at once.
        /// </summary>
        private object m_updateLock = new object();

        public ADEnvManager()
        {
            m_shouldCachedDomainControllerConnection = Settings.GetBool("AD.CachedADConnection.Enabled", true);
            // The site name is only logged here; it is not stored.
            var currentSiteName = ADUtility.ObtainCurrentSiteName();
            s_logger.DebugFormat("currentSiteName={0}, m_shouldCachedDomainControllerConnection={1}", currentSiteName, m_shouldCachedDomainControllerConnection);
        }


        /// <summary>
        /// Domain controllers whose Name field is missing get no cached connection and raise no
        /// error.
        /// </summary>
        private void CacheDomainControllerConnection(DataEntity dcInfo)
        {
            var serverName = dcInfo.Get<string>(DomainControllerFields.Name, null);
            if (serverName != null) {
                CacheDomainControllerConnection(serverName);
            }
        }

        /// <summary>
        /// Does nothing when caching is disabled. Errors from binding, reading properties or
        /// caching are logged and swallowed. An entry that did not end up in the dictionary is
        /// disposed in the finally block.
        /// </summary>
        private void CacheDomainControllerConnection(string serverOrDomain)
        {
            if (!m_shouldCachedDomainControllerConnection)
                return;

            if (string.IsNullOrEmpty(serverOrDomain))
            {
                throw new InvalidOperationException("serverOrDomain must not be null or empty");
            }

            // Topology loading runs before the server name is used, so a first caller through this
            // path also triggers discovery.
            EnsureInitialized();

            DirectoryEntry srcDe = null;
            DirectoryEntry gcDe = null;

            // caching connection so that subsequent binds are fast.
            // for properly disposing DirectoryEntry, see http://stackoverflow.com/questions/952500/when-to-dispose-or-not-dispose-a-directoryentry
            DirectoryEntry cachedDe;
            bool isSrcDeCached = false;
            bool isGcDeCached = false;
            try
            {
                srcDe = ADUtility.NewDirectoryEntry("LDAP://" + serverOrDomain + "/RootDSE");
                var authType = (int)srcDe.AuthenticationType;
                var key = srcDe.Path + ":" + authType;
                var gcKey = srcDe.Path.Replace("LDAP://", "GC://") + ":" + authType;
                // An existing key means the connection is already held; the freshly opened srcDe
                // is then left uncached and disposed in finally. Only the LDAP key is checked, so
                // a missing GC entry is not retried while the LDAP entry stays cached.
                if (!m_domainControllerConnectionCache.TryGetValue(key, out cachedDe))
                {
                    // we swallow exception in this method intensionally so that the failure of the call can be silent.
                    try
                    {
                        s_logger.VerboseDebug("Caching connection to " + serverOrDomain + ": " + (string)srcDe.Properties["serverName"].Value);
                        // Another thread may add the same key between the lookup and this call.
                        // The update delegate disposes the displaced entry so it does not stay
                        // open unreferenced.
                        m_domainControllerConnectionCache.AddOrUpdate(key, srcDe, (k, stored) =>
                        {
                            SafeDispose(stored);
                            return srcDe;
                        });
                        // Set only after the entry is stored, so finally disposes srcDe when the
                        // store or the logging before it threw.
                        isSrcDeCached = true;

                        var hasServerBind = (srcDe.AuthenticationType & AuthenticationTypes.ServerBind) == AuthenticationTypes.ServerBind;

                        // 1. using ServerBind when binding a GC ADSI object ends up an error of  "A referral was returned from the server"
                        // 2. refreshing cache always fails when bind with ServerBind 
                        if (!hasServerBind || ADUtility.IsGCReady(srcDe))
                        {
                            var rootDN = (string)srcDe.Properties["rootDomainNamingContext"].Value;
                            var gcDnPath = "GC://" + srcDe.Path.Substring("LDAP://".Length, srcDe.Path.Length - "LDAP://RootDSE".Length) + rootDN;
                            gcDe = hasServerBind ? ADUtility.NewDirectoryEntry(gcDnPath) : ADUtility.NewDirectoryEntryWithoutServerBind(gcDnPath);
                            try
                            {
                                // Forces an actual bind so an unreachable global catalog fails
                                // here and is never cached.
                                gcDe.RefreshCache(s_connectionCacheRefreshPropertyNames);
                                m_domainControllerConnectionCache.AddOrUpdate(gcKey, gcDe, (k, stored) =>
                                {
                                    SafeDispose(stored);
                                    return gcDe;
                                });
                                isGcDeCached = true;
                            }
                            catch (COMException e)
                            {
                                s_logger.DebugFormat("Cannot bind to GC by {0}: {1}", gcDnPath, e);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        s_logger.WarnFormat("Failed to cache connection to {0}: {1}", srcDe.Path, e);
                    }
                }
            }
            finally
            {
                // we leave connection open so that they can be reused
                if (srcDe != null && !isSrcDeCached)
                {
                    SafeDispose(srcDe);
                }

                if (gcDe != null && !isGcDeCached)
                {
                    SafeDispose(gcDe);
                }
            }
        }

        private void EnsureInitialized()
        {
            // The null check is outside the lock, so concurrent first callers may each run Update;
            // the lock makes them run one after another.
            if (m_adTopologyCache == null)
                Update(CancellationToken.None, false, "EnsureInitialized");
        }

        /// <summary>
        /// An iterator: initialization and connection caching run only as the caller enumerates.
        /// Each controller's connection is opened before that controller is yielded.
        /// </summary>
        public IEnumerable<DataEntity> GetAvailableDomainControllers(Func<DataEntity, bool> predicate, Func<DataEntity, bool> isPreferredDC)
        {
            EnsureInitialized();

            foreach (var item in m_adTopologyCache.GetAvailableDomainControllers(predicate, isPreferredDC)) {
                CacheDomainControllerConnection(item);
                yield return item;
            }
        }

        public DataEntity GetDomain(string domainName)
        {
            EnsureInitialized();

            return m_adTopologyCache.GetDomain(domainName);
        }

        public DataEntity GetDomainController(string serverName)
        {
            EnsureInitialized();

            var result = m_adTopologyCache.GetDomainController(serverName);

            if (result != null) { 
                // A null result gets no connection attempt; it is logged and returned as is.
                CacheDomainControllerConnection(result);
            }
            else {
                s_logger.WarnFormat("Did not find DC with name: {0}", serverName);
            }

            return result;
        }

        /// <summary>
        /// Same lazy pattern as GetAvailableDomainControllers: nothing runs until enumeration
        /// starts.
        /// </summary>
        public IEnumerable<DataEntity> GetDomainControllers(Func<DataEntity, bool> predicate) 
        {
            EnsureInitialized();

            foreach (var item in m_adTopologyCache.GetDomainControllers(predicate)) {
                CacheDomainControllerConnection(item);
                yield return item;
            }
        }

        public string GetDomainNameFromUserOrComputerSid(SecurityIdentifier principalSid)
        {
            EnsureInitialized();

            return m_adTopologyCache.GetDomainNameFromUserOrComputerSid(principalSid);
        }

        public List<DataEntity> GetDomains(Func<DataEntity, bool> predicate = null)
        {
            EnsureInitialized();
            
            return m_adTopologyCache.GetDomains(predicate);
        }

        public string GetForestNameFromUserOrComputerSid(SecurityIdentifier principalSid)
        {
            EnsureInitialized();

            return m_adTopologyCache.GetForestNameFromUserOrComputerSid(principalSid);
        }

        public List<DataEntity> GetForests(Func<DataEntity, bool> predicate = null)
        {
            EnsureInitialized();

            return m_adTopologyCache.GetForests(predicate);
        }

        public void MarkDomainControllerOffline(DataEntity dcInfo)
        {
            EnsureInitialized();

            m_adTopologyCache.MarkDomainControllerOffline(dcInfo);
        }

        public void MarkDomainControllerOnline(DataEntity dcInfo)
        {
            EnsureInitialized();

            m_adTopologyCache.MarkDomainControllerOnline(dcInfo);
        }

        /// <summary>
        /// Best-effort health check of every kept connection, called after each Update. An entry
        /// whose RefreshCache throws is removed and disposed, so the next domain controller lookup
        /// opens a new one. Setting AD.CachedADConnection.RefreshOnUpdate to false skips the check.
        /// </summary>
        private void RefreshCachedDomainControllerConnection()
        {
            if (!m_shouldCachedDomainControllerConnection)
                return;

            if (Settings.GetBool("AD.CachedADConnection.RefreshOnUpdate", true))
            {
                // ConcurrentDictionary.Keys returns a snapshot, so removing entries inside the
                // loop is allowed. A key removed by another thread meanwhile fails TryGetValue and
                // is skipped.
                foreach (var key in m_domainControllerConnectionCache.Keys)
                {
                    DirectoryEntry de = null;
                    if (m_domainControllerConnectionCache.TryGetValue(key, out de))
                    {
                        // swallow all exceptions so that refresh can continually work under best-effort
                        try
                        {
                            de.RefreshCache(s_connectionCacheRefreshPropertyNames);
                        }
                        catch (Exception e)
                        {
                            s_logger.WarnFormat("Exception caught and swallowed when RefreshCache. key={0}, de.Path={1}: {2}", key, de.Path, e);
                            // Only the thread that actually removes the entry disposes it, so it
                            // is not disposed twice by this path.
                            if (m_domainControllerConnectionCache.TryRemove(key, out de))
                            {
                                de.Dispose();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Used where disposal happens inside dictionary callbacks or finally blocks, where a throw
        /// would hide the original outcome.
        /// </summary>
        private static void SafeDispose(DirectoryEntry directoryEntry)
        {
            try
            {
                directoryEntry.Dispose();
            }
            catch (Exception e)
            {
                // the exception should not propagate up so that it won't make the caller thread crash.
                s_logger.WarnFormat("Unexpected exception caught in SafeDispose: {0}", e);
            }
        }

        /// <param name="cancelToken">
        /// The cancellation token. 
        /// Usually it's best to pass this around explicitly because otherwise it's pointless to have cancellationTokens
        /// </param>
        /// <param name="force">
        /// This mostly for making sure that fake and test classes can force a update
        /// </param>
        /// <param name="tag">a free formated string for children to debug</param>
        public void Update(CancellationToken cancelToken, bool force, string tag)
        {
            s_logger.DebugFormat("Entering Update(), tag={0}", tag);
            // The new cache is fully built before being assigned, so readers see either the old or
            // the new topology, never a partial one.
            lock (m_updateLock)
            {
                try
                {
                    // force is passed through to discovery; without it a previously discovered
                    // topology may be reused.
                    var topo = ADTopologyFinder.GetOrDiscoverTopology(cancelToken, force);

                    var newAdTopologyCache = new ADTopologyCache(topo, cancelToken);
                    m_adTopologyCache = newAdTopologyCache;

                    RefreshCachedDomainControllerConnection();
                }
                catch (Exception e)
                {
                    // logging and swallowing the exception here because otherwise it does not get logged properly due to the fact that
                    // this is on a backend thread.
                    s_logger.WarnFormat("Unexpected exception caught and swallowed in ADEnvManager.Update. Update might be incomplete: {0}", e);
                    // When an earlier cache exists it is kept, so a failed refresh leaves the last
                    // good topology in use. Only a failed first load falls back to an empty one.
                    if (m_adTopologyCache == null)
                    {
                        // nothing discovered yet: answer from an empty topology, as a discovery that finds nothing does
                        m_adTopologyCache = new ADTopologyCache(new EnvironmentInfo { Forests = new List<ForestInfo>() }, cancelToken);
                    }
                }
            }

            s_logger.DebugFormat("Exiting Update(), tag={0}", tag);
        }

    }
}
