/*
 * Static Active Directory helpers. The environment manager is created lazily under a lock, and a
 * setting decides which implementation it is. Distinguished names and LDAP paths are parsed as
 * strings, and group type flags are tested bit by bit. DirectoryEntry and DirectorySearcher
 * objects are built with fixed authentication flags and a bounded client timeout.
 * ObtainCurrentSiteName stores the site name in a static field that GetCurrentSiteName only reads,
 * so GetCurrentSiteName returns null until ObtainCurrentSiteName has run.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Security;
using System.Security.Principal;
using System.Security.AccessControl;
using System.ServiceModel;
using System.Collections;
using System.Linq;

using log4net;

using TaldaNo.Connector.Core.Data;
using TaldaNo.Connector.Core.Interfaces;

namespace TaldaNo.Connector.Core.Library
{
    public static class ADUtility
    {
        private static readonly ILog s_logger = LogManager.GetLogger("ADUtility");
        private static string s_siteName = null;
        /// <summary>
        /// Set once by Environment on first access and then shared by all callers for the life of
        /// the process.
        /// </summary>
        private static IADEnvManager s_iADEnvManager = null;
        private static readonly object s_environmentLock = new object();

        /// <summary>
        /// The legacy-cache setting is read only when the manager is first created, so changing
        /// AD.UseLegacyADEnvCache later has no effect on an existing instance; the lock keeps
        /// concurrent first calls from building two managers.
        /// </summary>
        public static IADEnvManager Environment
        {
            get
            {
                lock (s_environmentLock)
                {
                    if (s_iADEnvManager == null)
                    {
                        bool useLegacyADEnvCache = UseLegacyADEnvCache();
                        s_logger.DebugFormat("useLegacyADEnvCache={0}", useLegacyADEnvCache);
                        if (useLegacyADEnvCache)
                        {
                            s_iADEnvManager = new ADEnvCache();
                        }
                        else
                        {
                            s_iADEnvManager = new ADEnvManager();
                        }
                    }

                    return s_iADEnvManager;
                }
            }
        }

        /// <summary>
        /// Upper-cases the DN, takes everything after the first "DC=", turns each ",DC=" into ".",
        /// then lower-cases it; for example "CN=U1,DC=Corp,DC=Example,DC=com" becomes
        /// "corp.example.com". Without any "DC=", the text before the first "/" is returned, such
        /// as "server1" from "SERVER1/CN=X". A DN with neither throws ApplicationException.
        /// </summary>
        public static string DomainFromDN(string dn)
        {
            string domain;
            string ucDN = dn.ToUpper();
            int pos = ucDN.IndexOf("DC=");
            if (pos == -1)
            {
                int serverPos = ucDN.IndexOf("/");
                if (serverPos == -1)
                {
                    throw new ApplicationException("Malformed DN: " + dn);
                }
                else
                {
                    domain = ucDN.Substring(0, serverPos);
                }
            }
            else
            {
                domain = ucDN.Substring(pos + "DC=".Length);
                pos = 0;
                while ((pos = domain.IndexOf(",DC=", pos)) != -1)
                {
                    domain = ReplaceString(domain, pos, ",DC=".Length, ".");
                    // The "." now sits at pos, so searching resumes one character later; every
                    // remaining ",DC=" is still found.
                    pos++;
                }
            }

            return domain.ToLower();
        }

        /// <summary>
        /// Escaping "/" stops it from being read as the server separator in an LDAP path;
        /// ParseLdapPath turns "\/" back into "/" when it extracts the object name.
        /// </summary>
        public static string EscapeForLdapPath(string distinguishedName)
        {
            return distinguishedName.Replace("/", @"\/");
        }

        public static string GetCurrentSiteName()
        {
            return s_siteName;
        }

        /// <summary>
        /// The client timeout starts as the remaining run time of the current ProxyOperationContext
        /// and is raised to at least 1 second. It is then raised to AD.ClientTimeoutMin and lowered
        /// to AD.ClientTimeoutMax, and a setting of 1 or below leaves it unchanged. Max is applied
        /// after Min, so with 0.4 s remaining, Min=5 and Max=3 the result is 3 seconds.
        /// </summary>
        public static DirectorySearcher GetDirectorySearcher(
            DirectoryEntry searchRoot)
        {
            DirectorySearcher searcher = new DirectorySearcher(searchRoot);

            TimeSpan timeout = ProxyOperationContext.Current.RemainingTimeToRun;

            // Make sure we don't go less than 1 sec
            if (timeout.TotalSeconds < 1)
            {
                timeout = TimeSpan.FromSeconds(1);
            }

            // < 0 means skip
            int adClientTimeoutMin = Settings.GetInt(
                "AD.ClientTimeoutMin", /*defaultValue*/-1);
            if (adClientTimeoutMin > 1 &&
                timeout.TotalSeconds < adClientTimeoutMin)
            {
                timeout = TimeSpan.FromSeconds(adClientTimeoutMin);
            }

            // < 0 means skip
            int adClientTimeoutMax = Settings.GetInt(
                "AD.ClientTimeoutMax", /*defaultValue*/ -1);
            if (adClientTimeoutMax > 1 &&
                timeout.TotalSeconds > adClientTimeoutMax)
            {
                timeout = TimeSpan.FromSeconds(adClientTimeoutMax);
            }

            // Anything greater than 0x7fffffff triggers an exception
            if (timeout > TimeSpan.FromSeconds(0x7fffffff))
            {
                timeout = TimeSpan.FromSeconds(0x7fffffff);
            }

            searcher.ClientTimeout = timeout;

            return searcher;
        }

        /// <summary>
        /// Builds a readable summary such as "(Group flag=2 Distribution Global)" for groupType 2.
        /// The 0x80000000 mask is an int that widens to a long with the high bits set, so both a
        /// positive 0x80000002 and its negative 32-bit form count as Security. Several scope words
        /// can appear together, or none.
        /// </summary>
        public static string GetGroupTypeDesc(long groupType)
        {
            bool securityEnabled = (groupType & unchecked((int)0x80000000)) != 0;
            bool globalScope = (groupType & 0x2) != 0;
            bool domainLocalScope = (groupType & 0x4) != 0;
            bool universalScope = (groupType & 0x8) != 0;
            string desc = string.Format("(Group flag={0:X} {1}",
                groupType,
                securityEnabled ? "Security" : "Distribution");
            if (globalScope)
            {
                desc += " Global";
            }
            if (domainLocalScope)
            {
                desc += " DomainLocal";
            }
            if (universalScope)
            {
                desc += " Universal";
            }
            return desc + ")";
        }

        /// <summary>
        /// Returns the text after the first comma or semicolon that is neither escaped nor inside
        /// double quotes. For example, "CN=A\,B,OU=X,DC=y" gives "OU=X,DC=y". A trailing separator
        /// gives an empty string, and a DN with no separator gives null.
        /// </summary>
        public static string GetParentDN(string dn)
        {
            string newDN = null;
            bool inQuote = false;
            for (int i = 0; i < dn.Length; i++)
            {
                if (!inQuote && ((dn[i] == ',') || (dn[i] == ';')))
                {
                    newDN = (dn.Length > i + 1) ? dn.Substring(i + 1) : string.Empty;
                    break;
                }
                else if (dn[i] == '\\')
                {
                    // Skips the escaped character, so "\," or "\"" neither ends the first
                    // component nor toggles quoting.
                    i++;
                }
                else if (dn[i] == '"')
                {
                    inQuote = !inQuote;
                }
            }

            return newDN;
        }

        /// <summary>
        /// Compares the controller's DomainName field to fqdn, ignoring case. A missing field reads
        /// as null, and it matches only when fqdn is also null.
        /// </summary>
        public static bool IsDomainControllerInDomain(
            DataEntity dcInfo,
            string fqdn)
        {
            var dcDomain = dcInfo.Get<string>(
                DomainControllerFields.DomainName, /*defaultValue*/null);
            return string.Equals(fqdn, dcDomain, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsDomainLocalGroup(long groupType)
        {
            // Uses the same domain-local bit that GetGroupTypeDesc reports as "DomainLocal".
            return (groupType & 0x4) != 0;
        }

        public static bool IsGCReady(DirectoryEntry rootDSE)
        {
            bool isReady;
            // The rootDSE value is parsed as a boolean string, ignoring case; a missing or
            // unparsable value counts as not ready.
            return bool.TryParse((string)rootDSE.Properties["isGlobalCatalogReady"].Value, out isReady) && isReady;
        }

        public static bool IsSecurityGroup(long groupType)
        {
            // Uses the same sign-extended mask as GetGroupTypeDesc, so the result matches its
            // Security/Distribution wording.
            return (groupType & unchecked((int)0x80000000)) != 0;
        }

        public static bool IsServerDown(System.Runtime.InteropServices.COMException exception)
        {

            // Logon failure.
            const int LOGON_FAILURE = unchecked((int)0x8007052E);
            // The authentication mechanism is unknown.
            const int AUTH_UNKNOWN = unchecked((int)0x8007202A);
            // The server is not operational.
            const int SERVER_NOT_OPERATIONAL = unchecked((int)0x8007203A);

            // Logon failure and an unknown authentication mechanism are grouped with "server not
            // operational", so callers treat all three as the server being unavailable; every
            // other error code returns false.
            if (exception.ErrorCode == LOGON_FAILURE)
            {
                return true;
            }

            if (exception.ErrorCode == AUTH_UNKNOWN)
            {
                return true;
            }

            if (exception.ErrorCode == SERVER_NOT_OPERATIONAL)
            {
                return true;
            }

            return false;
        }

        public static DirectoryEntry NewDirectoryEntry(string path)
        {
            // Null credentials make the DirectoryEntry bind with the current process's security
            // context.
            return NewDirectoryEntry(path, null, null);
        }

        public static DirectoryEntry NewDirectoryEntry(
            string path,
            string username,
            string password)
        {
            // Returns early as null for an empty path; the parsed parts are not used here.
            ParseLdapPath(path);

            // Must provide Secure since it is end-to-end security.
            // Without Secure: AuthType will be GSSAPI
            // With Secure: AuthType will be GSS_SPNEGO, if signing is not required
            //              AuthType will be GSS_SPNEGO | Sealing | Signing,
            //              if signing is required
            // When Secure is specified together with ServerBind, the function
            // uses the Kerberos provider.
            // Reference http://msdn.microsoft.com/en-us/library/aa746427%28v=VS.85%29.aspx
            // Create AuthenticationTypes locally in the DirectoryEntry
            // constructor, since the DirectoryEntry does a read operation
            // and setting the AuthenticationType in the property afterwards
            // or other post construction place is too late.
            return new DirectoryEntry(path, username, password,
                AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing |
                AuthenticationTypes.ServerBind);
        }

        /// <summary>
        /// Uses ReadonlyServer in place of ServerBind, so ADSI may pick any domain controller for
        /// the path, including a read-only one, and it binds with the process's own credentials.
        /// </summary>
        public static DirectoryEntry NewDirectoryEntryWithoutServerBind(string path)
        {
            ParseLdapPath(path);

            // Must provide Secure since it is end-to-end security.
            // Reference http://msdn.microsoft.com/en-us/library/aa746427%28v=VS.85%29.aspx.
            // Create AuthenticationTypes locally in the DirectoryEntry
            // constructor, since the DirectoryEntry does a read operation
            // and setting the AuthenticationType in the property afterwards
            // or other post construction place is too late.
            return new DirectoryEntry(
                path,
                /*username*/null,
                /*password*/ null,
                AuthenticationTypes.Secure | AuthenticationTypes.ReadonlyServer |
                AuthenticationTypes.Signing | AuthenticationTypes.Sealing);
        }

        public static string ObtainCurrentSiteName()
        {
            // A non-empty AD.SiteName setting takes precedence over asking Active Directory for
            // the computer's site.
            string overrideSiteName = Settings.GetString("AD.SiteName", /*defaultValue*/null);
            if (string.IsNullOrEmpty(overrideSiteName))
            {
                try
                {
                    using (ActiveDirectorySite site =
                            ActiveDirectorySite.GetComputerSite())
                    {
                        overrideSiteName = site.Name;
                    }
                }
                catch (ActiveDirectoryObjectNotFoundException exception)
                {
                    // Only these three Active Directory exception types are logged and absorbed;
                    // any other exception propagates to the caller without updating s_siteName.
                    s_logger.WarnFormat("Cannot get current site: {0}", exception);
                }
                catch (ActiveDirectoryOperationException exception)
                {
                    s_logger.WarnFormat("Cannot get current site: {0}", exception);
                }
                catch (ActiveDirectoryServerDownException exception)
                {
                    s_logger.WarnFormat("Cannot get current site: {0}", exception);
                }
            }

            // When neither source yields a name, a SiteNameErrorEvent is registered with the
            // health notifier, and the empty result is still stored.
            if (string.IsNullOrEmpty(overrideSiteName))
            {
                SiteNameErrorEvent siteNameErrorEvent = new SiteNameErrorEvent();
                HealthNotifier.s_siteNameErrorEventNotifier.Register(siteNameErrorEvent);
            }

            // This overwrites any earlier site name, even with null, and GetCurrentSiteName then
            // returns the new value.
            s_siteName = overrideSiteName;
            return overrideSiteName;
        }

        public static IDictionary<LdapPathPart, string> ParseLdapPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            string protocol = null;
            string server = null;
            string objectName = null;
            string fqdn = null;

            int start = 0;
            int posPath = path.IndexOf("://", StringComparison.Ordinal);
            if (posPath >= 0)
            {
                protocol = path.Substring(0, posPath + "://".Length); // ie. LDAP://, GC://
                start = posPath + "://".Length;

                int posServer = path.IndexOf("/", start, StringComparison.Ordinal);
                // A slash preceded by a backslash is an escaped part of the name, not the server
                // separator; only the first slash is checked, so an escaped first slash makes the
                // whole remainder the object name.
                if (posServer > 0 && path[posServer - 1] != '\\')
                {
                    server = path.Substring(start, posServer - start);
                    start = posServer + "/".Length;
                }
                else
                {
                    // No server part; the rest is parsed as the object name.
                    start = posPath + "://".Length;
                }

                objectName = path.Substring(start).Replace(@"\/", @"/");
            }
            else
            {
                protocol = null;
                start = 0;
                objectName = path.Substring(start);
            }

            // This search is case-sensitive, unlike DomainFromDN, so a lower-case "dc=" produces
            // no Fqdn entry value.
            int pos = objectName.IndexOf("DC=");
            if (pos != -1)
            {
                fqdn = objectName.Substring(pos + "DC=".Length);
                if (objectName.StartsWith("<", StringComparison.Ordinal) && objectName.EndsWith(">", StringComparison.Ordinal))
                {
                    // Drops the closing ">" of an angle-bracketed object name so it does not end
                    // up in the domain.
                    fqdn = fqdn.Substring(0, fqdn.Length - 1);
                }
                fqdn = fqdn.Replace(",DC=", ".");
            }

            // A remainder without '=' after the protocol is taken as the server.
            if (protocol != null && server == null &&
                !objectName.Contains('=') && !objectName.StartsWith("=", StringComparison.Ordinal))
            {
                server = objectName;
                objectName = null;
            }

            // All holds the input unchanged; parts that were not found are present with null
            // values, never missing keys.
            var parts = new Dictionary<LdapPathPart, string>()
                                   {
                                       {LdapPathPart.All, path},
                                       {LdapPathPart.Protocol, protocol},
                                       {LdapPathPart.Server, server},
                                       {LdapPathPart.ObjectName, objectName},
                                       {LdapPathPart.Fqdn, fqdn}
                                   };

            return parts;
        }

        private static string ReplaceString(
            string inputString,
            int offset,
            int length,
            string replacement)
        {
            // Callers must keep offset plus length within the string, otherwise Substring throws.
            StringBuilder sb = new StringBuilder();
            sb.Append(inputString.Substring(0, offset));
            sb.Append(replacement);
            sb.Append(inputString.Substring(offset + length));
            return sb.ToString();
        }

        public static bool UseLegacyADEnvCache()
        {
            // Defaults to true, so the legacy ADEnvCache is used unless the setting is explicitly
            // false.
            return Settings.GetBool("AD.UseLegacyADEnvCache", /*defaultValue*/true);
        }
    }
}
