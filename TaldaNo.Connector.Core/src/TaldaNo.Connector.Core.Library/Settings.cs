/*
 * Stores and reads connector configuration as named values under one HKEY_LOCAL_MACHINE subkey,
 * exposing each value as a typed static property with a default that is returned whenever the key
 * or the value is absent. Every property read goes back to the registry through the Get* helpers,
 * which share one cached read handle; every write goes through the Set* helpers and a cached
 * handle opened for writing, which creates the key on first use. Booleans and integers are stored
 * as DWORDs, lists as multi-strings, byte arrays as hex strings, GUIDs and JSON entities as
 * strings, and secrets as machine-scoped DPAPI ciphertext in base64. RefreshWebProxySettings turns
 * the stored proxy values into WinInet, .NET and NetworkProxy proxy configuration, using native
 * interop for the WinInet part.
 */
using TaldaNo.Connector.Core.Data;
using TaldaNo.Connector.Core.Net;
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.DirectoryServices;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using RegSecurity = System.Security.AccessControl.RegistrySecurity;

namespace TaldaNo.Connector.Core.Library
{
    /// <summary>
    /// Static holder whose only state is the two cached registry handles, so all callers in the
    /// process share one view of the key and see each other's writes on the next read.
    /// </summary>
    public static class Settings
    {
        /// <summary>
        /// Fallback address returned by CoreUrl while the url value is absent or deleted; RegUrl
        /// and SMBaseAddress play the same role for RegistrationUrl and SMUrl.
        /// </summary>
        private const string BaseAddress = "https://portal.example/";
        private const string RegUrl = "https://portal.example/registration_rpc.svc";
        private const string SMBaseAddress = "https://sm.example/";

        /// <summary>
        /// Empty-string and empty-GUID defaults make an unset identity read as blank rather than
        /// null, so callers such as the ProxyId getter can call string methods on the result.
        /// </summary>
        private static readonly string PROXY_ID_DEFAULT = string.Empty;
        private static readonly Guid PROXY_GUID_DEFAULT = Guid.Empty;
        private static readonly string TENANT_ALIAS_DEFAULT = string.Empty;
        /// <summary>
        /// Shared default for both UserMonitorAdditionalAttributes and UserMonitorAttributes. When
        /// either value is missing, the registry API hands back this same array instance, so a
        /// caller that edits the returned array changes the default for every later read.
        /// </summary>
        private static readonly string[] USER_CHANGE_MONITOR_ATTRIBUTE_DEFAULT = { "cn", "distinguishedName", "displayName", "sAMAccountName", "name", "sn", "userPrincipalName", "userAccountControl", "accountExpires", "pwdlastset", "mobile", "telephoneNumber", "mail", "ipPhone", "pager", "homePhone", "otherFacsimileTelephoneNumber", "otherHomePhone", "otherIpPhone", "otherMobile", "otherTelephone", "otherPager", "streetAddress", "st", "postOfficeBox", "postalCode", "l", "countryCode", "co", "c", "memberOf", "member", "primaryGroupID", "manager", "directReports" };
        /// <summary>
        /// Has no initializer, so it is null, and UserChangeContainers returns null rather than an
        /// empty array while the value is unset.
        /// </summary>
        private static readonly string[] USER_CHANGE_CONTAINERS_DEFAULT;
        private static readonly string CLOUD_LOCATION_DEFAULT = string.Empty;
       
        /// <summary>
        /// Default for the read-only SupportedRpcMechs property. Its first entry matches the
        /// CloudPipeMode default.
        /// </summary>
        private static readonly string[] SUPPORTED_RPC_MECHS_DEFAULT = { "ServiceBus", "TcpRelay.v2", "DirectTcp.Transport", "DirectTcp", "DeadLetter", "GRPC" };
        /// <summary>
        /// Empty arrays, unlike the null containers default, let callers enumerate the result
        /// without a null check.
        /// </summary>
        private static readonly string[] AD_WHITE_LISTED_DOMAIN_CONTROLLERS_DEFAULT = { };
        private static readonly string[] CONNECTOR_CLIENT_LOG_FOLDER_PATHS_DEFAULT = { };
        private static string s_keyLocation = @"Software\ZENMEZO\Trinidad\Cloud";
        /// <summary>
        /// Lazily opened handles cached for the life of the process. The reader reuses the writer
        /// when one is already open. A reader opened first stays a separate query-only handle even
        /// after a writer is created.
        /// </summary>
        private static RegistryKey s_readerKey = null;
        private static RegistryKey s_writerKey = null;

        public static bool ActiveDirectoryCompleteInfoForUnwhitelisted
        {
            // Stored as DWORD 1 or 0 through SetBool; any nonzero DWORD read back counts as true,
            // and an absent value gives the literal default.
            get { return GetBool("AD.CompleteInfoForUnwhitelisted", false); }
            set { SetBool("AD.CompleteInfoForUnwhitelisted", value); }
        }

        public static bool ActiveDirectoryDiscoverForeignForests
        {
            get { return GetBool("AD.DiscoverFromTrustedForests", true); }
            set { SetBool("AD.DiscoverFromTrustedForests", value); }
        }

        public static bool ActiveDirectoryFindSiteInfoFromForeignForests
        {
            get { return GetBool("AD.SiteInfoCrossForest", false); }
            set { SetBool("AD.SiteInfoCrossForest", value); }
        }

        public static bool ActiveDirectoryGetSiteInfo
        {
            get { return GetBool("AD.GetSiteInfo", true); }
            set { SetBool("AD.GetSiteInfo", value); }
        }

        public static bool ActiveDirectoryGetSiteServers
        {
            get { return GetBool("AD.GetSiteServers", false); }
            set { SetBool("AD.GetSiteServers", value); }
        }

        public static string ActiveDirectoryGroupsLookupMode
        {
            // A null default means callers see null, not an empty string, until a mode is written;
            // writing null deletes the value and restores that.
            get { return GetString("groupsLookupMode", null); }
            set { SetString("groupsLookupMode", value); }
        }

        public static bool ActiveDirectorySearchUndiscoveredDomains
        {
            get { return GetBool("AD.AllowSearchingNonDiscoverableDomains", false); }
            set { SetBool("AD.AllowSearchingNonDiscoverableDomains", value); }
        }

        public static string[] ActiveDirectoryWhiteListedDomainControllers
        {
            get { return GetStrings("desiredDomainControllers", AD_WHITE_LISTED_DOMAIN_CONTROLLERS_DEFAULT); }
            set { SetStrings("desiredDomainControllers", value); }
        }

        public static bool ActiveDirectoryLegacyProvisionMode
        {
            get { return GetBool("activeDirectoryLegacyProvisionMode", false); }
            set { SetBool("activeDirectoryLegacyProvisionMode", value); }
        }

        /// <summary>
        /// Missing, empty or whitespace-only values produce a default-constructed DataEntity.
        /// Otherwise the stored JSON text, as written by SetDataEntity, is passed to the DataEntity
        /// string constructor.
        /// </summary>
        public static DataEntity GetDataEntity(string name)
        {
            string jsonString = GetString(name, null);
            return string.IsNullOrWhiteSpace(jsonString) ? new DataEntity() : new DataEntity(jsonString);
        }

        public static int ADChangeCheckInterval
        {
            // Integer settings are read as DWORDs. A value of another registry kind under this
            // name makes the cast in GetInt throw rather than fall back to the default.
            get { return GetInt("adChangeCheckInterval", 600); }
            set { SetInt("adChangeCheckInterval", value); }
        }

        public static int SQLChangeCheckInterval
        {
            get { return GetInt("sqlChangeCheckInterval", 600); }
            set { SetInt("sqlChangeCheckInterval", value); }
        }

        public static bool AddFirewallExceptions
        {
            get { return GetBool("addFirewallExceptions", true); }
            set { SetBool("addFirewallExceptions", value); }
        }

        public static string AddOns
        {
            // Goes through SetSecureString, so the registry holds base64 DPAPI ciphertext, and
            // each read decrypts it again.
            get { return GetSecureString("AddOns", ""); }
            set { SetSecureString("AddOns", value); }
        }

        public static bool AllowLogPullsToCloud
        {
            get { return GetBool("allowLogPullsToCloud", true); }
            set { SetBool("allowLogPullsToCloud", value); }
        }

        public static bool AllowResetPasswordToCheckPasswordPolicy
        {
            get { return GetBool("allowResetPasswordToCheckPasswordPolicy", true); }
            set { SetBool("allowResetPasswordToCheckPasswordPolicy", value); }
        }

        public static bool AutoUpdateEnabled
        {
            get { return GetBool("autoUpdateEnabled", true); }
            set { SetBool("autoUpdateEnabled", value); }
        }

        public static int AutoUpdateIntervalMax
        {
            // Paired with AutoUpdateIntervalMin below; nothing here checks that the minimum stays
            // below the maximum.
            get { return GetInt("autoUpdateIntervalMax", 86400); }
            set { SetInt("autoUpdateIntervalMax", value); }
        }

        public static int AutoUpdateIntervalMin
        {
            get { return GetInt("autoUpdateIntervalMin", 14400); }
            set { SetInt("autoUpdateIntervalMin", value); }
        }

        public static byte[] AutoUpdateSchedule
        {
            // Kept as a hex string value, so bytes 0x01, 0xFF are stored as "01FF". The null
            // default means the getter returns null when nothing is stored.
            get { return GetBinary("autoUpdateSchedule", null); }
            set { SetBinary("autoUpdateSchedule", value); }
        }

        public static int CachedPagedBatchSearchTimeLimitSeconds
        {
            get { return GetInt("cachedPagedAdBatchSearchTimeLimitSeconds", 45); }
            set { SetInt("cachedPagedAdBatchSearchTimeLimitSeconds", value); }
        }

        public static bool CheckCRLs
        {
            get { return GetBool("checkCrls", false); }
            set { SetBool("checkCrls", value); }
        }

        public static string ClientCertThumbprint
        {
            // Returns the literal "<unknown>" while no thumbprint is stored, so a comparison
            // against a real thumbprint cannot match by accident; the other thumbprint properties
            // use the same default.
            get { return GetString("clientThumbprint", "<unknown>"); }
            set { SetString("clientThumbprint", value); }
        }

        public static string SMClientCertThumbprint
        {
            get { return GetString("smClientThumbprint", "<unknown>"); }
            set { SetString("smClientThumbprint", value); }
        }

        public static string CloudAccountName
        {
            get { return GetString("cloudAcctName", ""); }
            set { SetString("cloudAcctName", value); }
        }

        public static string CloudLoc
        {
            get { return GetString("cloudLocation", CLOUD_LOCATION_DEFAULT); }
            set { SetString("cloudLocation", value); }
        }

        public static string CloudPipeMode
        {
            // Default equals the first entry of SUPPORTED_RPC_MECHS_DEFAULT.
            get { return GetString("cloudPipeMode", "ServiceBus"); }
            set { SetString("cloudPipeMode", value); }
        }

        public static int ConnectionLimit
        {
            get { return GetInt("connectionLimit", 8192); }
            set { SetInt("connectionLimit", value); }
        }

        /// <summary>
        /// Read-only here; no setter in this class writes connectorClientLogFolderPaths.
        /// </summary>
        public static string[] ConnectorClientLogFolderPaths
        {
            get { return GetStrings("connectorClientLogFolderPaths", CONNECTOR_CLIENT_LOG_FOLDER_PATHS_DEFAULT); }
        }

        /// <summary>
        /// Built from CoreUrl on every read, so changing the url value changes the token endpoint
        /// at once.
        /// </summary>
        public static string TokenEndpoint => CoreUrl + "/connect/token";

        public static string CoreUrl
        {
            get { return GetString("url", BaseAddress); }
            set { SetString("url", value); }
        }

        public static string RegistrationUrl
        {
            get { return GetString("registrationUrl", RegUrl); }
            set { SetString("registrationUrl", value); }
        }

        public static string SMUrl
        {
            get { return GetString("smUrl", SMBaseAddress); }
            set { SetString("smUrl", value); }
        }

        public static int CredCacheSweep
        {
            get { return GetInt("credCacheSweep", 60); }
            set { SetInt("credCacheSweep", value); }
        }

        public static int CredCacheTTL
        {
            get { return GetInt("credCacheTTL", 15); }
            set { SetInt("credCacheTTL", value); }
        }

        public static string DefaultAutoUpdateLocation
        {
            get { return GetString("defaultAutoUpdateLocation", null); }
            set { SetString("defaultAutoUpdateLocation", value); }
        }

        public static int DomainControllerCacheTimeoutDuration
        {
            get { return GetInt("domainControllerCacheTimeoutDuration", 10800); }
            set { SetInt("domainControllerCacheTimeoutDuration", value); }
        }

        /// <summary>
        /// Turns the dotted domain name into an LDAP distinguished name with one DC component per
        /// label: "a.b.c" gives "DC=a,DC=b,DC=c". Returns null when FullDomainName is null.
        /// </summary>
        public static string DomainDn
        {
            get
            {
                var sFullDomainName = FullDomainName;
                if (sFullDomainName == null)
                    return null;

                // Split always yields at least one element, so an empty name becomes "DC=". The
                // loop below writes every label except the last, each followed by a comma.
                var parts = sFullDomainName.Split('.');

                var domainName = new StringBuilder();
                if (parts.Length > 0)
                {
                    for (var intCounter = 0; intCounter < (parts.Length - 1); intCounter++)
                        domainName.Append(string.Format("DC={0},", parts[intCounter]));

                    // The last label is written without a comma, so the result has no trailing
                    // separator.
                    domainName.Append(string.Format("DC={0}", parts[parts.Length - 1]));
                }

                return domainName.ToString();
            }
        }

        /// <summary>
        /// Uses the domain of the current process user when no domainName value is stored; there is
        /// no setter.
        /// </summary>
        public static string DomainName => GetString("domainName", Environment.UserDomainName);

        public static bool EnableDomainControllerCache
        {
            get { return GetBool("enableDomainControllerCache", true); }
            set { SetBool("enableDomainControllerCache", value); }
        }

        public static bool EnableWhenUACMissing
        {
            get { return GetBool("enableWhenUACMissing", true); }
            set { SetBool("enableWhenUACMissing", value); }
        }

        public static int EndpointTimeoutClose
        {
            get { return GetInt("endpointTimeoutClose", 60); }
            set { SetInt("endpointTimeoutClose", value); }
        }

        public static int EndpointTimeoutOpen
        {
            get { return GetInt("endpointTimeoutOpen", 120); }
            set { SetInt("endpointTimeoutOpen", value); }
        }

        public static int EndpointTimeoutRecv
        {
            get { return GetInt("endpointTimeoutRecv", 120); }
            set { SetInt("endpointTimeoutRecv", value); }
        }

        public static int EndpointTimeoutSend
        {
            get { return GetInt("endpointTimeoutSend", 120); }
            set { SetInt("endpointTimeoutSend", value); }
        }

        public static int ForestOfflineTimeout
        {
            get { return GetInt("forestOfflineTimeout", 300); }
            set { SetInt("forestOfflineTimeout", value); }
        }

        public static string FQDN
        {
            get
            {
                // Machine DNS domain from the IP configuration, distinct from FullDomainName,
                // which is taken from ADHelper.
                var strDomain = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
                var hostname = System.Net.Dns.GetHostName();
                // Appends the domain only when the host name does not already contain it: host
                // "srv1" in domain "a.local" gives "srv1.a.local". An empty domain is contained in
                // every string, so in that case the bare host name is returned.
                return hostname.Contains(strDomain) ? hostname : $"{hostname}.{strDomain}";
            }
        }

        /// <summary>
        /// Evaluated on each read; this class does not cache the result.
        /// </summary>
        public static string FullDomainName => ADHelper.GetCurrentDomainName();

        public static int GCAttributeCacheDuration
        {
            get { return GetInt("gcAttributeCacheDuration", 3600); }
            set { SetInt("gcAttributeCacheDuration", value); }
        }

        public static int GenericOfflineDomainCacheLimit
        {
            get { return GetInt("genericOfflineDomainCacheLimit", 100); }
            set { SetInt("genericOfflineDomainCacheLimit", value); }
        }

        public static TimeSpan GroupsEnumerationErrorEventNotifierInterval
        {
            // Stored as whole minutes. The default of 240 gives a four-hour interval, and the
            // setter truncates, so 90.7 minutes is saved as 90.
            get { return TimeSpan.FromMinutes(GetInt("AD.GroupsEnumerationErrorEventNotifierIntervalMins", 240)); }
            set { SetInt("AD.GroupsEnumerationErrorEventNotifierIntervalMins", (int)value.TotalMinutes); }
        }

        public static string HostCertThumbprint
        {
            get { return GetString("hostThumbprint", "<unknown>"); }
            set { SetString("hostThumbprint", value); }
        }

        public static string SMHostCertThumbprint
        {
            get { return GetString("smHostThumbprint", "<unknown>"); }
            set { SetString("smHostThumbprint", value); }
        }

        public static string InitialTenantAlias
        {
            get { return GetString("initialTenantAlias", TENANT_ALIAS_DEFAULT); }
            // Lower-cased before storing, so the value must not be null here. Reads return
            // whatever case is actually stored.
            set { SetString("initialTenantAlias", value.ToLower()); }
        }

        public static int InternalProxyPort
        {
            get { return GetInt("internalProxyPort", 9521); }
            set { SetInt("internalProxyPort", value); }
        }
        public static string InternalProxyUri => $"net.tcp://{FQDN}:{InternalProxyPort}/OnPremRpc";
        public static string KeyStoreName
        {
            get { return GetString("keyStoreName", "Trinidad"); }
            set { SetString("keyStoreName", value); }
        }

        public static int LdapSearchFilterLengthLimit
        {
            get { return GetInt("ldapSearchFilterLengthLimit", 100000); }
            set { SetInt("ldapSearchFilterLengthLimit", value); }
        }

        public static bool LogCertValidationInfo
        {
            get { return GetBool("logCertValidation", false); }
            set { SetBool("logCertValidation", value); }
        }

        public static int LogEnvironmentInfoInterval
        {
            get { return GetInt("logEnvInfoInterval", 86400); }
            set { SetInt("logEnvInfoInterval", value); }
        }

        public static bool LogToCloudEnabled
        {
            get { return GetBool("logToCloudEnabled", false); }
            set { SetBool("logToCloudEnabled", value); }
        }

        public static int LogToCloudMaxQueued
        {
            get { return GetInt("logToCloudMaxQueued", 8000); }
            set { SetInt("logToCloudMaxQueued", value); }
        }

        public static bool MarkDomainOfflineForGeneralException
        {
            get { return GetBool("markDomainOfflineForGeneralException", true); }
            set { SetBool("markDomainOfflineForGeneralException", value); }
        }

        public static int MaxDegreeOfParallelism
        {
            get { return GetInt("maxDegreeOfParallelism", 1); }
            set { SetInt("maxDegreeOfParallelism", value); }
        }

        public static bool NavelGazingEnabled
        {
            get { return GetBool("enableNavelGazing", true); }
            set { SetBool("enableNavelGazing", value); }
        }

        public static int NotifyDomainInfoInterval
        {
            get { return GetInt("domainInfoNotifyInterval", 3600); }
            set { SetInt("domainInfoNotifyInterval", value); }
        }

        public static int NotifyTrustedForestInfoInterval
        {
            get { return GetInt("forestInfoNotifyInterval", 3600); }
            set { SetInt("forestInfoNotifyInterval", value); }
        }

        public static int OnPremiseTcpHostRetryInterval
        {
            get { return GetInt("onPremiseTcpHostRetryInterval", 60); }
            set { SetInt("onPremiseTcpHostRetryInterval", value); }
        }

        public static Guid ProxyGuid
        {
            // A missing or empty stored value yields Guid.Empty. SetGuid deletes the value for
            // Guid.Empty, so the two round-trip.
            get { return GetGuid("proxyGuid", PROXY_GUID_DEFAULT); }
            set { SetGuid("proxyGuid", value); }
        }

        public static string ProxyId
        {
            // Upper-cased on both read and write, so a value written in lower case by another tool
            // is still returned upper-case.
            get { return GetString("proxyId", PROXY_ID_DEFAULT).ToUpper(); }
            set { SetString("proxyId", value.ToUpper()); }
        }

        public static int ProxyMaxConnectionAttempts
        {
            get { return GetInt("ProxyMaxConnectionAttempts", 2); }
            set { SetInt("ProxyMaxConnectionAttempts", value); }
        }

        public static bool ProxyPingLogEnabled
        {
            get { return GetBool("enableProxyPingLogging", false); }
            set { SetBool("enableProxyPingLogging", value); }
        }

        public static string ProxyRpcServicePrincipalNamePrefix
        {
            get { return GetString("proxyRpcServicePrincipalName", "TrinidadProxyRpc"); }
            set { SetString("proxyRpcServicePrincipalName", value); }
        }

        public static int RelayBindingMaxConnectionsMultiplier
        {
            get { return GetInt("relayBindingMaxConnectionsMultiplier", 16); }
            set { SetInt("relayBindingMaxConnectionsMultiplier", value); }
        }

        public static string RootCertThumbprint
        {
            get { return GetString("rootThumbprint", "<unknown>"); }
            set { SetString("rootThumbprint", value); }
        }

        public static int SbInfoInterval
        {
            get { return GetInt("sbInfoInterval", 600); }
            set { SetInt("sbInfoInterval", value); }
        }

        public static string ServerCertThumbprint
        {
            get { return GetString("serverThumbprint", "<unknown>"); }
            set { SetString("serverThumbprint", value); }
        }

        public static int ServicebusRegistryCheckRetryCount
        {
            get { return GetInt("sbRegCheckRetryCount", 2); }
            set { SetInt("sbRegCheckRetryCount", value); }
        }

        public static int SettingsUpdateInterval
        {
            get { return GetInt("settingsUpdateInterval", 600); }
            set { SetInt("settingsUpdateInterval", value); }
        }

        public static int SetupInternalProxyUriInterval
        {
            get { return GetInt("setupInternalProxyUriInterval", 120); }
            set { SetInt("setupInternalProxyUriInterval", value); }
        }

        public static string SignalRTransport
        {
            get { return GetString("signalRTransport", "Auto"); }
            set { SetString("signalRTransport", value); }
        }

        public static TimeSpan SiteNameErrorEventNotifierInterval
        {
            get { return TimeSpan.FromMinutes(GetInt("AD.SiteNameErrorEventNotifierIntervalMins", 240)); }
            set { SetInt("AD.SiteNameErrorEventNotifierIntervalMins", (int)value.TotalMinutes); }
        }

        public static bool SkipDnExpansionForTokenGroups
        {
            get { return GetBool("AD.SkipDnExpansionForTokenGroups", false); }
            set { SetBool("AD.SkipDnExpansionForTokenGroups", value); }
        }

        public static bool SkipServerCertCheck
        {
            get { return GetBool("skipServerCertCheck", false); }
            set { SetBool("skipServerCertCheck", value); }
        }

        public static string[] SupportedRpcMechs
        {
            get { return GetStrings("supportsRpcMechs", SUPPORTED_RPC_MECHS_DEFAULT); }
        }

        public static TimeSpan TokenGroupsNotFoundSidsTtl
        {
            get { return TimeSpan.FromMinutes(GetInt("AD.TokenGroupCacheNotFoundSidsTtlMins", 120)); }
            // Stored as minutes; the default of 120 is two hours, while the resolved-SID TTL below
            // defaults to 2880 minutes, two days.
            set { SetInt("AD.TokenGroupCacheNotFoundSidsTtlMins", (int)value.TotalMinutes); }
        }

        public static TimeSpan TokenGroupsResolvedSidsTtl
        {
            get { return TimeSpan.FromMinutes(GetInt("AD.TokenGroupCacheResolvedSidsTtlMins", 2880)); }
            set { SetInt("AD.TokenGroupCacheResolvedSidsTtlMins", (int)value.TotalMinutes); }
        }

        public static bool TrustControllerSsoTokenCacheEnabled
        {
            get { return GetBool("trustControllerSsoTokenCacheEnabled", true); }
            set { SetBool("trustControllerSsoTokenCacheEnabled", value); }
        }

        public static int TrustControllerSsoTokenCacheEntryTtlMinutes
        {
            get { return GetInt("trustControllerSsoTokenCacheEntryTtlMinutes", 60); }
            set { SetInt("trustControllerSsoTokenCacheEntryTtlMinutes", value); }
        }

        public static int TrustControllerSsoTokenCacheMaxLimit
        {
            get { return GetInt("trustControllerSsoTokenCacheMaxLimit", 51200); }
            set { SetInt("trustControllerSsoTokenCacheMaxLimit", value); }
        }

        public static bool UpdateCoreUrl
        {
            get { return GetBool("updateCoreUrl", true); }
            set { SetBool("updateCoreUrl", value); }
        }

        public static bool UseAllUserGroupDetectMethods
        {
            get { return GetBool("useAllUserGroupDetectMethods", false); }
            set { SetBool("useAllUserGroupDetectMethods", value); }
        }

        public static bool UseCustomServicebusSessionShutdownHandler
        {
            get { return GetBool("ServiceBusHost.UseCustomSessionShutdownHandler", false); }
            set { SetBool("ServiceBusHost.UseCustomSessionShutdownHandler", value); }
        }

        public static bool UseManualWebProxy
        {
            get { return GetBool("useManualWebProxy", false); }
            set { SetBool("useManualWebProxy", value); }
        }

        public static bool UseOldGetGroupMethod
        {
            get { return GetBool("useOldGetGroupMethod", false); }
            set { SetBool("useOldGetGroupMethod", value); }
        }

        public static bool UseOriginalGetCurrentForest
        {
            get { return GetBool("useOriginalGetCurrentForest", false); }
            set { SetBool("useOriginalGetCurrentForest", value); }
        }

        public static int UserCacheTimeoutDuration
        {
            get { return GetInt("userCacheTimeoutDuration", 300); }
            set { SetInt("userCacheTimeoutDuration", value); }
        }

        public static int UserChangeCheckInterval
        {
            get { return GetInt("userChangeCheckInterval", 300); }
            set { SetInt("userChangeCheckInterval", value); }
        }

        public static string[] UserChangeContainers
        {
            get { return GetStrings("userChangeContainers", USER_CHANGE_CONTAINERS_DEFAULT); }
            set { SetStrings("userChangeContainers", value); }
        }

        public static int UserChangeInitializationRetryDuration
        {
            get { return GetInt("userChangeInitRetryInterval", 60); }
            set { SetInt("userChangeInitRetryInterval", value); }
        }

        public static int UserChangesBatchUpdate
        {
            get { return GetInt("userChangeBatchUpdate", 25); }
            set { SetInt("userChangeBatchUpdate", value); }
        }

        public static int UserDeleteCheckBatchSize
        {
            get { return GetInt("userDeleteCheckBatchSize", 100); }
            set { SetInt("userDeleteCheckBatchSize", value); }
        }

        public static int UserDeleteCheckInterval
        {
            get { return GetInt("userDeleteCheckInterval", 1800); }
            set { SetInt("userDeleteCheckInterval", value); }
        }

        public static bool UseRestRPC
        {
            get { return GetBool("useRestRpc", false); }
            set { SetBool("useRestRpc", value); }
        }

        public static string[] UserMonitorAdditionalAttributes
        {
            get { return GetStrings("userMonitorAttribute", USER_CHANGE_MONITOR_ATTRIBUTE_DEFAULT); }
            // Reads a different value name from UserMonitorAttributes below, but both fall back to
            // the same default array.
            set { SetStrings("userMonitorAttribute", value); }
        }

        public static string[] UserMonitorAttributes
        {
            get { return GetStrings("userMonitorAttributeFromCloud", USER_CHANGE_MONITOR_ATTRIBUTE_DEFAULT); }
            set { SetStrings("userMonitorAttributeFromCloud", value); }
        }

        public static bool UseTokenGroupsCache
        {
            get { return GetBool("AD.EnableTokenGroupCache", true); }
            set { SetBool("AD.EnableTokenGroupCache", value); }
        }

        public static bool UseTokenGroupsCacheForNotFoundSids
        {
            get { return GetBool("AD.UseTokenGroupCacheForNotFoundSids", true); }
            set { SetBool("AD.UseTokenGroupCacheForNotFoundSids", value); }
        }

        public static X509RevocationMode ValidateCertRevocationMode
        {
            // Stored as the enum's integer. The cast does not check the range, so an unrecognised
            // DWORD comes back as an undefined X509RevocationMode value.
            get { return (X509RevocationMode)GetInt("ValidateCertRevocationMode", (int)X509RevocationMode.Online); }
            set { SetInt("ValidateCertRevocationMode", (int)value); }
        }

        public static int ValidateCertUrlTimeout
        {
            get { return GetInt("ValidateCertUrlTimeout", 60); }
            set { SetInt("ValidateCertUrlTimeout", value); }
        }

        public static string WebProxyHost
        {
            get { return GetString("webProxyHost", ""); }
            set { SetString("webProxyHost", value); }
        }

        public static string WebProxyPassword
        {
            // Decrypted on every read via GetSecureString. An absent value returns the
            // empty-string default without calling DPAPI.
            get { return GetSecureString("webProxyPassword", ""); }
            set { SetSecureString("webProxyPassword", value); }
        }

        public static int WebProxyPort
        {
            get { return GetInt("webProxyPort", 80); }
            set { SetInt("webProxyPort", value); }
        }

        public static string WebProxyUsername
        {
            get { return GetString("webProxyUsername", ""); }
            set { SetString("webProxyUsername", value); }
        }

        public static string WindowsAuthServiceClientCredType
        {
            get { return GetString("winAuthSvcClientCredType", ""); }
            set { SetString("winAuthSvcClientCredType", value); }
        }

        public static bool WindowsAuthServiceListenOnHttpAlso
        {
            get { return GetBool("winAuthSvcHttpListenAlso", true); }
            set { SetBool("winAuthSvcHttpListenAlso", value); }
        }

        /// <summary>
        /// Produces uppercase hex with no separators: bytes 0x0A, 0xFF give "0AFF". Null passes
        /// through as null, which lets SetBinary delete the value.
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            if (ba == null)
                return null;

            return BitConverter.ToString(ba).Replace("-", "");
        }
        /// <summary>
        /// Opens the writer handle, creating the key if needed, then lists every stored value as
        /// name=value lines. DWORD and QWORD values print raw and multi-strings are joined with
        /// "|". Strings print as stored, which for secure settings is the base64 ciphertext. Other
        /// kinds, such as binary, print only their kind.
        /// </summary>
        public static string DumpAllSetttings()
        {
            var result = new StringBuilder();
            OpenKeyForWrite();
            if (s_writerKey != null)
            {
                foreach (var name in s_writerKey.GetValueNames())
                {
                    var valueType = s_writerKey.GetValueKind(name);
                    switch (valueType)
                    {
                        case RegistryValueKind.DWord:
                        case RegistryValueKind.QWord:
                            result.Append($"{name}={s_writerKey.GetValue(name)}\n");
                            break;
                        case RegistryValueKind.MultiString:
                            // The empty-array default only matters if the value disappears between
                            // enumeration and read.
                            result.Append($"{name}={string.Join("|", GetStrings(name, new string[0]))}\n");
                            break;
                        case RegistryValueKind.String:
                            result.Append($"{name}={GetString(name, null)}\n");
                            break;
                        default:
                            result.Append($"{name}=a type of {valueType.ToString()}\n");
                            break;
                    }
                }
            }
            return result.ToString();
        }
        /// <summary>
        /// Converts the default to hex first, so a missing value returns the default bytes through
        /// the same parsing path as a stored one.
        /// </summary>
        public static byte[] GetBinary(string name, byte[] defaultValue)
        {
            var defaultString = ByteArrayToString(defaultValue);
            var val = GetString(name, defaultString);
            return StringToByteArray(val);
        }

        public static bool GetBool(string name, bool defaultValue)
        {
            // Maps the bool default to 1 or 0 so the DWORD path in GetInt handles both stored and
            // default values.
            return GetInt(name, defaultValue ? 1 : 0) != 0;
        }

        public static Guid GetGuid(string name, Guid defaultValue)
        {
            var result = GetString(name, null);
            // The Guid constructor throws on a malformed stored string; only null or empty falls
            // back to the default.
            return string.IsNullOrEmpty(result) ? defaultValue : new Guid(result);
        }

        /// <summary>
        /// Returns null when the key cannot be opened or the value is absent, letting callers tell
        /// "unset" from a stored zero. A non-DWORD value throws on the unboxing cast.
        /// </summary>
        public static int? GetInt(string name)
        {
            OpenKeyForRead();
            var value = s_readerKey?.GetValue(name, null);
            return value == null ? (int?)value : (int)value;
        }

        public static int GetInt(string name, int defaultValue)
        {
            OpenKeyForRead();
            // The default is boxed into GetValue and cast back, so a missing value and a missing
            // key both yield defaultValue.
            return s_readerKey == null ? defaultValue : (int)s_readerKey.GetValue(name, defaultValue);
        }

        /// <summary>
        /// Reads base64 text written by SetSecureString and decrypts it with machine-scoped DPAPI,
        /// so it only succeeds on the machine that wrote it.
        /// </summary>
        public static string GetSecureString(string name, string defaultValue)
        {
            OpenKeyForRead();
            if (s_readerKey == null)
                return defaultValue;
            var encrypted = (string)s_readerKey.GetValue(name, defaultValue);
            // GetValue returns the default itself when the value is missing, so this check skips
            // decryption for unset values and the default text is never treated as ciphertext.
            if (encrypted == defaultValue)
                return defaultValue;
            // Convert.FromBase64String throws on text that is not base64, and Unprotect throws on
            // data it cannot decrypt; neither is caught here.
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(encrypted), null, DataProtectionScope.LocalMachine);
            return Encoding.Default.GetString(bytes);
        }

        public static string GetString(string name, string defaultValue)
        {
            OpenKeyForRead();
            // A value of another registry kind under this name makes the string cast throw.
            return s_readerKey == null ? defaultValue : (string)s_readerKey.GetValue(name, defaultValue);
        }

        public static string[] GetStrings(string name, string[] defaultValue)
        {
            OpenKeyForRead();
            // A single-string value stored under a list name makes the array cast throw.
            return s_readerKey == null ? defaultValue : (string[])s_readerKey.GetValue(name, defaultValue);
        }

        /// <summary>
        /// Opens the read handle once. If the key does not yet exist, OpenSubKey returns null, so
        /// the next call tries again instead of caching the failure.
        /// </summary>
        private static void OpenKeyForRead()
        {
            if (s_readerKey == null)
            {
                // An existing writer handle already has read access, so it is shared; otherwise a
                // handle limited to querying values is enough.
                s_readerKey = s_writerKey != null ?
                    s_writerKey
                    : Registry.LocalMachine.OpenSubKey(s_keyLocation, RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.QueryValues);
            }
        }

        /// <summary>
        /// CreateSubKey opens the key or creates it when missing. Under HKEY_LOCAL_MACHINE this
        /// needs write rights and throws if the process lacks them.
        /// </summary>
        private static void OpenKeyForWrite()
        {
            if (s_writerKey == null)
            {
                s_writerKey = Registry.LocalMachine.CreateSubKey(s_keyLocation, RegistryKeyPermissionCheck.ReadWriteSubTree);
            }
        }

        /// <summary>
        /// Update/Refresh the web proxy settings
        /// </summary>
        public static void RefreshWebProxySettings(Action<string, string, string> setProxyUriAction = null, Action setNoProxyAction = null, Action errorHandleAction = null)
        {
            var logger = LogManager.GetLogger("WebProxySettings");

            // The default proxy action applies the URI in up to three places. Each is guarded by a
            // registry toggle that defaults to true, so any one can be switched off by writing 0
            // under its name.
            setProxyUriAction = setProxyUriAction ?? ((uri, username, password) =>
            {
                // Sets the WinInet per-connection proxy through SetGlobalWebProxy; the username
                // and password are not passed to it.
                if (GetBool("WebProxy.SetViaIE", true))
                {
                    logger.DebugFormat("Setting user web proxy for uri: {0}", uri);
                    SetGlobalWebProxy(uri);
                }
                if (GetBool("WebProxy.SetSystemDotNet", true))
                {
                    logger.DebugFormat("Setting process web proxy");
                    // With no username the proxy uses default network credentials; otherwise
                    // explicit credentials built from the stored username and password are
                    // attached.
                    var outgoingProxy = new WebProxy(uri)
                    {
                        UseDefaultCredentials = string.IsNullOrEmpty(username)
                    };
                    if (!outgoingProxy.UseDefaultCredentials)
                        outgoingProxy.Credentials = new NetworkCredential(username, password);
                    // Becomes the process-wide default proxy for WebRequest-based calls.
                    WebRequest.DefaultWebProxy = outgoingProxy;
                }
                if (GetBool("WebProxy.SetMagellanCore", true))
                {
                    logger.DebugFormat("Setting Magellan NetworkProxy");
                    // The URI is parsed back into host and port because NetworkProxy.ProxyInfo
                    // takes them separately.
                    var parsed = new Uri(uri);
                    NetworkProxy.DefaultProxy = new NetworkProxy.ProxyInfo
                    {
                        Host = parsed.Host,
                        Port = parsed.Port,
                        Mode = NetworkProxy.ProxyMode.ProxyUri,
                        Username = username,
                        Password = password,
                        UseDefaultCredentials = string.IsNullOrEmpty(username)
                    };
                }
            });
            // The default clear action resets all three targets without checking the toggles, so a
            // target whose toggle is off is still cleared.
            setNoProxyAction = setNoProxyAction ?? (() =>
            {
                logger.DebugFormat("Removing/clearing web proxy configuration, no proxy in play");
                SetGlobalWebProxy(null);
                // A WebProxy with no address lets requests go direct, while UseDefaultCredentials
                // keeps default credentials available.
                WebRequest.DefaultWebProxy = new WebProxy
                {
                    UseDefaultCredentials = true
                };
                NetworkProxy.DefaultProxy = null;
            });

            // A null error handler becomes a no-op so the calls below need no null checks.
            errorHandleAction = errorHandleAction ?? (() => { });

            // With manual proxy off, every target is cleared on each refresh, so turning the
            // setting off takes effect at the next call.
            if (!UseManualWebProxy)
            {
                setNoProxyAction();
                return;
            }

            var proxyUri = $"{Uri.UriSchemeHttp}://{WebProxyHost}:{WebProxyPort}";

            try
            {
                // A URI that is not well-formed runs the error handler and then clears the proxy
                // instead of throwing.
                if (!Uri.IsWellFormedUriString(proxyUri, UriKind.Absolute))
                {
                    errorHandleAction();
                    setNoProxyAction();
                }
                else
                {
                    // WebProxyPassword is decrypted here via GetSecureString, so a DPAPI failure
                    // lands in the catch below.
                    setProxyUriAction(proxyUri, WebProxyUsername, WebProxyPassword);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a Win32Exception from SetGlobalWebProxy, is logged and
                // downgraded to no proxy. An exception thrown by setNoProxyAction itself is not
                // caught.
                logger.WarnFormat("Failed to set web proxy '{0}': {1}", proxyUri, ex);
                errorHandleAction();
                setNoProxyAction();
            }
        }

        public static void SetBinary(string name, byte[] value)
        {
            // Null bytes become a null string, which SetValue turns into deleting the value.
            SetString(name, ByteArrayToString(value));
        }

        public static void SetBool(string name, bool value)
        {
            // Stored as DWORD 1 or 0, matching what GetBool expects.
            SetInt(name, value ? 1 : 0);
        }
        public static void SetDataEntity(string name, DataEntity value)
        {
            // Serializes the entity to JSON text; GetDataEntity reads it back through the
            // DataEntity string constructor.
            SetString(name, JsonConvert.SerializeObject(value));
        }

        /// <summary>
        /// Sets the global web proxy.
        /// </summary>
        /// <param name="proxyUrl">The absolute proxy url.</param>
        /// <param name="exceptions">Optional. Comma seperated value of #exceptions</param>
        /// <exception cref="System.ComponentModel.Win32Exception">If there is a win32 exception</exception>
        private static bool SetGlobalWebProxy(string proxyUrl = null, string exceptions = null)
        {
            // Number of options actually sent: 1 for direct access, 2 with a proxy server, 3 with
            // a bypass list. Slots beyond the count stay zeroed.
            var optionCount = 1;
            var optionList = new Native.InternetConnectionOption[3];

            // default to no proxy
            optionList[0].m_Option = Native.PerConnOption.INTERNET_PER_CONN_FLAGS;
            // The flags start as direct access, so a null proxyUrl clears any proxy.
            optionList[0].m_Value.m_Int = (int)Native.PerConnFlags.PROXY_TYPE_DIRECT;

            // add the proxy if one is given
            if (proxyUrl != null)
            {
                optionCount++;
                optionList[0].m_Value.m_Int = (int)Native.PerConnFlags.PROXY_TYPE_PROXY;
                optionList[1].m_Option = Native.PerConnOption.INTERNET_PER_CONN_PROXY_SERVER;
                // The native string is freed in the cleanup below. Unused slots keep IntPtr.Zero
                // from the array's zero initialisation, and FreeHGlobal ignores a zero pointer, so
                // both frees are harmless when fewer options are sent.
                optionList[1].m_Value.m_StringPtr = Marshal.StringToHGlobalAuto(proxyUrl);

                // and the exceptions if necessary
                if (exceptions != null)
                {
                    optionCount++;
                    optionList[2].m_Option = Native.PerConnOption.INTERNET_PER_CONN_PROXY_BYPASS;
                    optionList[2].m_Value.m_StringPtr = Marshal.StringToHGlobalAuto(exceptions);
                }
            }

            // allocate unmanaged ram
            var optionSize = Marshal.SizeOf(typeof(Native.InternetConnectionOption));
            // The option structs must sit back to back in one block because the list struct
            // carries only a pointer to the first one plus a count.
            var unmanagedOptionList = Marshal.AllocCoTaskMem(optionSize * optionCount);

            // transform array into pointer
            for (var i = 0; i < optionCount; i++)
            {
                // Offset of the i-th struct: if each option marshals to 16 bytes, entry 2 starts
                // 32 bytes after the block start.
                var intPtrAddress = unmanagedOptionList.ToInt64() +
                    ((long)i * optionSize);

                // fDeleteOld is false because the freshly allocated memory holds no earlier
                // structure to release.
                Marshal.StructureToPtr(
                    optionList[i],
                        new IntPtr(intPtrAddress), false);
            }

            // dwSize records the list struct's own marshalled size, as the native API expects, and
            // a null szConnection targets the default connection rather than a named one.
            var optionCombo = new Native.InternetPerConnOptionList
            {
                dwSize = Marshal.SizeOf(typeof(Native.InternetPerConnOptionList)),
                szConnection = IntPtr.Zero,
                dwOptionCount = optionCount,
                dwOptionError = 0,
                options = unmanagedOptionList
            };

            // allocate unmanged ram for _INTERNET_PER_CONN_OPTON_LIST struct
            var unmanagedOptionCombo = Marshal.AllocCoTaskMem(optionCombo.dwSize);
            // transform the structure into pointer
            Marshal.StructureToPtr(optionCombo, unmanagedOptionCombo, false);

            // Make the call.
            var ok = Native.InternetSetOption(IntPtr.Zero,
                Native.InternetOption.INTERNET_OPTION_PER_CONNECTION_OPTION, unmanagedOptionCombo, optionCombo.dwSize);

            // Throws with the last Win32 error, which is available only because the import sets
            // SetLastError.
            if (!ok)
            {
                // failed to set option!
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            // cleanup
            Marshal.FreeCoTaskMem(unmanagedOptionList);
            Marshal.FreeCoTaskMem(unmanagedOptionCombo);
            Marshal.FreeHGlobal(optionList[1].m_Value.m_StringPtr);
            Marshal.FreeHGlobal(optionList[2].m_Value.m_StringPtr);
            // Reaching this line means the call succeeded, so the returned value is always true.
            return ok;
        }

        public static void SetGuid(string name, Guid value)
        {
            // Guid.Empty deletes the value instead of storing zeros, so GetGuid falls back to its
            // default.
            SetString(name, value == Guid.Empty ? null : value.ToString());
        }

        public static void SetInt(string name, int value)
        {
            OpenKeyForWrite();
            // Written directly as a DWORD, bypassing SetValue; there is no delete path for
            // integers.
            s_writerKey?.SetValue(name, value);
        }

        public static void SetSecureString(string name, string value)
        {
            // Encrypts with machine-scoped DPAPI and no extra entropy before opening the key. A
            // null value throws in GetBytes. An empty string still produces ciphertext, so it
            // reads back as empty.
            var encrypted = Convert.ToBase64String(ProtectedData.Protect(Encoding.Default.GetBytes(value), null, DataProtectionScope.LocalMachine));
            OpenKeyForWrite();
            s_writerKey?.SetValue(name, encrypted);
        }

        public static void SetString(string name, string value)
        {
            SetValue(name, value);
        }

        public static void SetStrings(string name, string[] values)
        {
            SetValue(name, values);
        }

        private static void SetValue(string name, object value)
        {
            OpenKeyForWrite();

            // If no writer handle could be obtained, the write is dropped without error.
            if (s_writerKey == null)
                return;

            // Null deletes the value, and does not throw when it is already absent, so getters
            // revert to their defaults. Other values are stored with the kind the registry API
            // infers from their type, a string or string array here.
            if (value == null)
                s_writerKey.DeleteValue(name, false);
            else
                s_writerKey.SetValue(name, value);
        }

        /// <summary>
        /// Reads two hex digits per byte, starting at each even index: "0AFF" gives 0x0A, 0xFF. The
        /// input must have even length, since otherwise the last Substring call runs past the end,
        /// and each pair must be valid hex or Convert.ToByte throws.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            if (hex == null)
                return null;

            return Enumerable.Range(0, hex.Length)
                .Where(x => x % 2 == 0)
                .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                .ToArray();
        }

        /// <summary>
        /// P/Invoke declarations and structs mirroring WinInet's per-connection option types. Field
        /// order and layout must match the native definitions because they are copied byte for byte
        /// into unmanaged memory.
        /// </summary>
        private static class Native
        {
            /// <summary>
            /// SetLastError lets the caller read the native error through
            /// Marshal.GetLastWin32Error. CharSet.Auto picks the Unicode entry point on current
            /// Windows, matching the StringToHGlobalAuto strings built in SetGlobalWebProxy.
            /// </summary>
            [DllImport("WinInet.dll", SetLastError = true, CharSet = CharSet.Auto)]
            public static extern bool InternetSetOption(
                IntPtr hInternet, InternetOption dwOption, IntPtr lpBuffer,
                int dwBufferLength
                );

            /// <summary>
            /// Sequential layout places the option id before the union value, the order WinInet
            /// reads for each entry in the option block.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct InternetConnectionOption
            {
                private static readonly int Size;

                public PerConnOption m_Option;

                public InternetConnectionOptionValue m_Value;

                static InternetConnectionOption()
                {
                    Size = Marshal.SizeOf(typeof(InternetConnectionOption));
                }

                /// <summary>
                /// Explicit layout puts all three fields at offset 0, reproducing the native union,
                /// so writing m_Int or m_StringPtr overwrites the same bytes.
                /// </summary>
                [StructLayout(LayoutKind.Explicit)]
                public struct InternetConnectionOptionValue
                {
                    [FieldOffset(0)]
                    public System.Runtime.InteropServices.ComTypes.FILETIME m_FileTime;

                    [FieldOffset(0)]
                    public int m_Int;

                    [FieldOffset(0)]
                    public IntPtr m_StringPtr;
                }
            }

            /// <summary>
            /// Values are WinInet option numbers; only INTERNET_OPTION_PER_CONNECTION_OPTION is
            /// used by SetGlobalWebProxy.
            /// </summary>
            public enum InternetOption : uint
            {
                INTERNET_OPTION_USERNAME = 28,

                INTERNET_OPTION_PASSWORD = 29,

                INTERNET_OPTION_PROXY_USERNAME = 43,

                INTERNET_OPTION_PROXY_PASSWORD = 44,

                INTERNET_OPTION_PER_CONNECTION_OPTION = 75
            }

            /// <summary>
            /// Needs no StructLayout attribute because C# structs default to sequential layout,
            /// which keeps the fields in native order.
            /// </summary>
            public struct InternetPerConnOptionList
            {
                public int dwSize;

                public IntPtr szConnection;

                public int dwOptionCount;

                public int dwOptionError;

                public IntPtr options;
            }

            /// <summary>
            /// The values can be combined as flags, but SetGlobalWebProxy only ever sends
            /// PROXY_TYPE_DIRECT or PROXY_TYPE_PROXY on its own.
            /// </summary>
            [Flags]
            public enum PerConnFlags
            {
                PROXY_TYPE_DIRECT = 0x00000001,
                PROXY_TYPE_PROXY = 0x00000002,
                PROXY_TYPE_AUTO_PROXY_URL = 0x00000004,
                PROXY_TYPE_AUTO_DETECT = 0x00000008
            }

            /// <summary>
            /// Identifies which setting an InternetConnectionOption entry carries;
            /// SetGlobalWebProxy uses the first three.
            /// </summary>
            public enum PerConnOption
            {
                INTERNET_PER_CONN_FLAGS = 1,
                INTERNET_PER_CONN_PROXY_SERVER = 2,
                INTERNET_PER_CONN_PROXY_BYPASS = 3,
                INTERNET_PER_CONN_AUTOCONFIG_URL = 4
            }
        }
    }
}
