using System;
using System.Collections.Generic;

namespace TaldaNo.Connector.Core.Interfaces
{
    /// <summary>
    /// The Active Directory topology as discovered at one time; saved as JSON
    /// </summary>
    public class EnvironmentInfo
    {
        /// <summary>When the topology was discovered (UTC)</summary>
        public DateTime CurrentDtUtc { get; set; }
        /// <summary>Whether this machine is joined to a domain</summary>
        public bool Joined { get; set; }
        /// <summary>The domain of the current user</summary>
        public string CurrentUserDomain { get; set; }
        /// <summary>The forest of this machine</summary>
        public string CurrentForest { get; set; }
        /// <summary>The domain of this machine</summary>
        public string CurrentDomain { get; set; }
        /// <summary>The site of this machine</summary>
        public string CurrentSite { get; set; }
        /// <summary>The SID of this machine's account</summary>
        public string MachineSid { get; set; }
        /// <summary>The forests found, the current one first</summary>
        public List<ForestInfo> Forests { get; set; }
        /// <summary>What went wrong in the discovery, if anything</summary>
        public string EnvironmentInfoException { get; set; }
        /// <summary>How long the discovery took</summary>
        public long MsSpentForDiscovery { get; set; }
    }

    /// <summary>
    /// A forest of the topology
    /// </summary>
    public class ForestInfo
    {
        /// <summary>The forest's name</summary>
        public string Name { get; set; }
        /// <summary>Whether this machine is in the forest</summary>
        public bool IsCurrentForest { get; set; }
        /// <summary>The forest's functional mode</summary>
        public string ForestMode { get; set; }
        /// <summary>The name of the forest's root domain</summary>
        public string RootDomainName { get; set; }
        /// <summary>The forest's trusts</summary>
        public List<TrustInfo> ForestTrusts { get; set; }
        /// <summary>The forest's domains</summary>
        public List<DomainInfo> Domains { get; set; }
        /// <summary>The forest's sites</summary>
        public List<SiteInfo> Sites { get; set; }
        /// <summary>The forest's site links</summary>
        public List<LinkInfo> Links { get; set; }
        /// <summary>What went wrong reading the forest, if anything</summary>
        public string ForestException { get; set; }
    }

    /// <summary>
    /// A domain of a forest
    /// </summary>
    public class DomainInfo
    {
        /// <summary>The domain's name</summary>
        public string Name { get; set; }
        /// <summary>The parent domain's name</summary>
        public string Parent { get; set; }
        /// <summary>Whether the domain has a whitelisted controller, or there is no whitelist</summary>
        public bool WhiteListed { get; set; }
        /// <summary>The domain's functional mode</summary>
        public string DomainMode { get; set; }
        /// <summary>The domain's controllers</summary>
        public List<ControllerInfo> Controllers { get; set; }
        /// <summary>What went wrong reading the domain, if anything</summary>
        public string DomainException { get; set; }
    }

    /// <summary>
    /// A domain controller
    /// </summary>
    public class ControllerInfo
    {
        /// <summary>The controller's DNS name</summary>
        public string Name { get; set; }
        /// <summary>Whether the controller is whitelisted, or there is no whitelist</summary>
        public bool WhiteListed { get; set; }
        /// <summary>The controller's address</summary>
        public string IPAddress { get; set; }
        /// <summary>The controller's site</summary>
        public string SiteName { get; set; }
        /// <summary>The controller's roles</summary>
        public string Roles { get; set; }
        /// <summary>The controller's operating system</summary>
        public string OSVersion { get; set; }
        /// <summary>Whether the controller is a global catalog</summary>
        public bool GC { get; set; }
        /// <summary>The controller's clock when it was read (UTC)</summary>
        public DateTime CurrentTime { get; set; }
        /// <summary>Whether the controller answered</summary>
        public bool IsOnline { get; set; }
        /// <summary>What went wrong reading the controller, if anything</summary>
        public string ControllerException { get; set; }
    }

    /// <summary>
    /// A site of a forest
    /// </summary>
    public class SiteInfo
    {
        /// <summary>The site's name</summary>
        public string Name { get; set; }
        /// <summary>The site's options</summary>
        public string Options { get; set; }
        /// <summary>The site's servers</summary>
        public List<ServerInfo> Servers { get; set; }
        /// <summary>The names of the site's links</summary>
        public List<string> LinkNames { get; set; }
        /// <summary>The site's subnets</summary>
        public List<SubnetInfo> Subnets { get; set; }
        /// <summary>The site's bridgehead servers</summary>
        public List<BridgeheadServerInfo> BridgeheadServers { get; set; }
        /// <summary>What went wrong reading the site, if anything</summary>
        public string SiteException { get; set; }
    }

    /// <summary>
    /// A site link
    /// </summary>
    public class LinkInfo
    {
        /// <summary>The link's name</summary>
        public string Name { get; set; }
        /// <summary>The link's cost</summary>
        public int Cost { get; set; }
        /// <summary>The link's replication interval</summary>
        public string ReplicationInterval { get; set; }
        /// <summary>The names of the linked sites</summary>
        public List<string> SiteNames { get; set; }
    }

    /// <summary>
    /// A trust of a forest
    /// </summary>
    public class TrustInfo
    {
        /// <summary>The trusting side</summary>
        public string SourceName { get; set; }
        /// <summary>The trusted side</summary>
        public string TargetName { get; set; }
        /// <summary>The trust's direction</summary>
        public string TrustDirection { get; set; }
        /// <summary>The trust's type</summary>
        public string TrustType { get; set; }
    }

    /// <summary>
    /// A server of a site
    /// </summary>
    public class ServerInfo
    {
        /// <summary>The server's name</summary>
        public string Name { get; set; }
        /// <summary>The server's site</summary>
        public string SiteName { get; set; }
        /// <summary>The server's address</summary>
        public string IPAddress { get; set; }
    }

    /// <summary>
    /// A subnet of a site
    /// </summary>
    public class SubnetInfo
    {
        /// <summary>The subnet, as address/bits</summary>
        public string Name { get; set; }
        /// <summary>The subnet's location</summary>
        public string Location { get; set; }
        /// <summary>The subnet's site</summary>
        public string SiteName { get; set; }
    }

    /// <summary>
    /// A bridgehead server of a site
    /// </summary>
    public class BridgeheadServerInfo
    {
        /// <summary>The server's name</summary>
        public string Name { get; set; }
        /// <summary>The server's address</summary>
        public string IPAddress { get; set; }
    }
}
