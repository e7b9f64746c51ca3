// Stand-in for Windows' ADSI (System.DirectoryServices) over Novell.Directory.Ldap:
// the LDAP plumbing shared by DirectoryEntry, DirectorySearcher and the ActiveDirectory classes
// (ADsPath parsing, connections, paged searches, schema-typed values, ADSI's COMException codes).
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Novell.Directory.Ldap;
using Novell.Directory.Ldap.Asn1;

namespace System.DirectoryServices
{
    /// <summary>A parsed ADsPath: LDAP://server[:port]/DN, LDAP://server/RootDSE, LDAP://server, GC://server/DN.</summary>
    internal sealed class AdsPath
    {
        public string Scheme;
        public string Server;
        public string Host;
        public int Port;
        public string Dn;
        public bool IsRootDse;
        public bool Serverless;

        /// <summary>Parses an ADsPath; a bad one is ADSI's E_ADS_BAD_PATHNAME.</summary>
        public static AdsPath Parse(string path)
        {
            int sep = path == null ? -1 : path.IndexOf("://", StringComparison.Ordinal);
            string scheme = sep < 0 ? null : path.Substring(0, sep).ToUpperInvariant();
            if (scheme != "LDAP" && scheme != "GC")
            {
                throw Ldap.Error(unchecked((int)0x80005000), "Unknown error (0x80005000)", path);
            }

            var p = new AdsPath { Scheme = scheme };
            string rest = path.Substring(sep + 3);
            int slash = -1;
            for (int i = 0; i < rest.Length && slash < 0; i++)
            {
                if (rest[i] == '/' && (i == 0 || rest[i - 1] != '\\'))
                {
                    slash = i;
                }
            }

            if (slash >= 0)
            {
                p.Server = rest.Substring(0, slash);
                p.Dn = rest.Substring(slash + 1);
            }
            else if (rest.IndexOf('=') < 0 && !rest.StartsWith("<", StringComparison.Ordinal))
            {
                p.Server = rest;
            }
            else
            {
                p.Dn = rest;
            }

            if (string.IsNullOrEmpty(p.Server))
            {
                // Serverless binding: a DC of the current (logon) domain.
                p.Serverless = true;
                p.Server = Ldap.CurrentDomain();
                if (p.Server == null)
                {
                    throw Ldap.Error(Ldap.ServerDown, "The specified domain either does not exist or could not be contacted.", path);
                }
            }

            p.Dn = string.IsNullOrEmpty(p.Dn) ? null : p.Dn.Replace("\\/", "/");
            p.IsRootDse = string.Equals(p.Dn, "RootDSE", StringComparison.OrdinalIgnoreCase);
            int colon = p.Server.LastIndexOf(':');
            p.Host = colon > 0 ? p.Server.Substring(0, colon) : p.Server;
            p.Port = colon > 0 ? int.Parse(p.Server.Substring(colon + 1), CultureInfo.InvariantCulture) : (scheme == "GC" ? 3268 : 389);
            return p;
        }

        /// <summary>The ADsPath of a DN on the same server and scheme, '/' escaped as ADSI does.</summary>
        public string Build(string dn)
        {
            string escaped = (dn ?? string.Empty).Replace("/", "\\/");
            string server = Serverless ? string.Empty : Server;
            return Scheme + "://" + server + (escaped.Length == 0 ? string.Empty : (server.Length == 0 ? string.Empty : "/") + escaped);
        }
    }

    /// <summary>One entry as read: its DN and its typed values, keyed case-insensitively by attribute name.</summary>
    internal sealed class LdapItem
    {
        public string Dn;
        public Dictionary<string, object[]> Values = new Dictionary<string, object[]>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>What to search: base, scope, filter, attributes and the searcher's options.</summary>
    internal sealed class LdapQuery
    {
        public string Base = string.Empty;
        public int Scope;
        public string Filter = "(objectClass=*)";
        public string[] Attributes;
        public int SizeLimit;
        public int PageSize;
        public bool Tombstone;
        public string SortKey;
        public bool SortDescending;
        public int TimeoutMs;
        public bool AsStrings;
    }

    /// <summary>Connections, searches, value typing and error mapping.</summary>
    internal static class Ldap
    {
        public const int ServerDown = unchecked((int)0x8007203A);
        public const int LogonFailure = unchecked((int)0x8007052E);
        public const int NoSuchObject = unchecked((int)0x80072030);
        public const int PropertyNotFound = unchecked((int)0x8000500D);
        private const string PagedOid = "1.2.840.113556.1.4.319";
        private const string ShowDeletedOid = "1.2.840.113556.1.4.417";
        private const string SortOid = "1.2.840.113556.1.4.473";

        private enum Kind
        {
            String,
            Int,
            Long,
            Bool,
            Bytes,
            Time
        }

        private static readonly ConcurrentDictionary<string, Dictionary<string, Kind>> s_schemas =
            new ConcurrentDictionary<string, Dictionary<string, Kind>>(StringComparer.OrdinalIgnoreCase);

        // attributeSyntax -> value type; every other syntax is a string.
        private static readonly Dictionary<string, Kind> s_syntaxes = new Dictionary<string, Kind>
        {
            { "2.5.5.8", Kind.Bool }, { "2.5.5.9", Kind.Int }, { "2.5.5.16", Kind.Long }, { "2.5.5.10", Kind.Bytes },
            { "2.5.5.15", Kind.Bytes }, { "2.5.5.17", Kind.Bytes }, { "2.5.5.11", Kind.Time }
        };

        // Used only when a server's schema cannot be read.
        private static readonly Dictionary<string, Kind> s_wellKnown = new Dictionary<string, Kind>(StringComparer.OrdinalIgnoreCase)
        {
            { "objectGUID", Kind.Bytes }, { "objectSid", Kind.Bytes }, { "nTSecurityDescriptor", Kind.Bytes },
            { "securityIdentifier", Kind.Bytes }, { "invocationId", Kind.Bytes }, { "userAccountControl", Kind.Int },
            { "cost", Kind.Int }, { "replInterval", Kind.Int }, { "groupType", Kind.Int }, { "systemFlags", Kind.Int },
            { "options", Kind.Int }, { "trustDirection", Kind.Int }, { "trustType", Kind.Int }, { "trustAttributes", Kind.Int },
            { "sAMAccountType", Kind.Int }, { "instanceType", Kind.Int }, { "msDS-Behavior-Version", Kind.Int },
            { "nTMixedDomain", Kind.Int }, { "isDeleted", Kind.Bool }, { "isCriticalSystemObject", Kind.Bool },
            { "showInAdvancedViewOnly", Kind.Bool }, { "whenCreated", Kind.Time }, { "whenChanged", Kind.Time },
            { "uSNChanged", Kind.Long }, { "uSNCreated", Kind.Long }, { "pwdLastSet", Kind.Long }, { "accountExpires", Kind.Long },
            { "lastLogonTimestamp", Kind.Long }
        };

        // LDAP result code -> ADSI's HRESULT and message (ADSI gives HRESULT_FROM_WIN32 of the mapped Win32 error).
        private static readonly Dictionary<int, Tuple<int, string>> s_errors = new Dictionary<int, Tuple<int, string>>
        {
            { LdapException.SERVER_DOWN, Tuple.Create(ServerDown, "The server is not operational.") },
            { LdapException.CONNECT_ERROR, Tuple.Create(ServerDown, "The server is not operational.") },
            { LdapException.Ldap_TIMEOUT, Tuple.Create(ServerDown, "The server is not operational.") },
            { LdapException.UNAVAILABLE, Tuple.Create(ServerDown, "The server is not operational.") },
            { LdapException.BUSY, Tuple.Create(ServerDown, "The server is not operational.") },
            { LdapException.INVALID_CREDENTIALS, Tuple.Create(LogonFailure, "The user name or password is incorrect.") },
            { LdapException.NO_SUCH_OBJECT, Tuple.Create(NoSuchObject, "There is no such object on the server.") },
            { LdapException.INVALID_DN_SYNTAX, Tuple.Create(unchecked((int)0x80072032), "An invalid dn syntax has been specified.") },
            { LdapException.INSUFFICIENT_ACCESS_RIGHTS, Tuple.Create(unchecked((int)0x80070005), "Access is denied.") },
            { LdapException.STRONG_AUTH_REQUIRED, Tuple.Create(unchecked((int)0x80072028), "A more secure authentication method is required for this server.") },
            { LdapException.UNWILLING_TO_PERFORM, Tuple.Create(unchecked((int)0x80072035), "The server is unwilling to process the request.") },
            { LdapException.OPERATIONS_ERROR, Tuple.Create(unchecked((int)0x80072020), "An operations error occurred.") },
            { LdapException.REFERRAL, Tuple.Create(unchecked((int)0x8007202B), "A referral was returned from the server.") },
            { LdapException.FILTER_ERROR, Tuple.Create(unchecked((int)0x80005008), "The search filter is invalid.") }
        };

        /// <summary>The current (logon) domain: USERDNSDOMAIN, as on a Windows domain logon; null when unset.</summary>
        public static string CurrentDomain()
        {
            string domain = Environment.GetEnvironmentVariable("USERDNSDOMAIN");
            return string.IsNullOrWhiteSpace(domain) ? null : domain.Trim().ToLowerInvariant();
        }

        /// <summary>A COMException with ADSI's HRESULT and message (plus what failed, for the logs).</summary>
        public static COMException Error(int hresult, string message, string detail)
        {
            return new COMException(detail == null ? message : message + " [" + detail + "]", hresult);
        }

        /// <summary>Searches (or reads, with base scope) on the path's server; every failure is a COMException.</summary>
        public static List<LdapItem> Search(AdsPath path, string username, string password, LdapQuery query)
        {
            var connection = new LdapConnection();
            try
            {
                connection.Connect(path.Host, path.Port);
                if (username != null || password != null)
                {
                    connection.Bind(LdapConnection.Ldap_V3, username ?? string.Empty, password ?? string.Empty);
                }

                Dictionary<string, Kind> kinds = query.AsStrings ? null : GetSchema(connection, path.Host, query.TimeoutMs);
                return Run(connection, query, kinds);
            }
            catch (COMException)
            {
                throw;
            }
            catch (LdapException e)
            {
                throw ToComException(e.ResultCode, e.Message + (string.IsNullOrEmpty(e.LdapErrorMessage) ? string.Empty : ": " + e.LdapErrorMessage), path.Server);
            }
            catch (Exception e) when (e is System.Net.Sockets.SocketException || e is System.IO.IOException)
            {
                throw Error(ServerDown, "The server is not operational.", path.Server + ": " + e.Message);
            }
            finally
            {
                try
                {
                    connection.Disconnect();
                }
                catch (Exception)
                {
                    // nothing to close
                }
            }
        }

        private static COMException ToComException(int resultCode, string message, string server)
        {
            Tuple<int, string> error;
            if (!s_errors.TryGetValue(resultCode, out error))
            {
                error = Tuple.Create(unchecked((int)0x80004005), "Unspecified error");
            }

            return Error(error.Item1, error.Item2, server + ": " + message);
        }

        private static List<LdapItem> Run(LdapConnection connection, LdapQuery query, Dictionary<string, Kind> kinds)
        {
            var items = new List<LdapItem>();
            sbyte[] cookie = new sbyte[0];
            while (true)
            {
                var constraints = new LdapSearchConstraints();
                constraints.MaxResults = query.SizeLimit > 0 ? query.SizeLimit - items.Count : 0;
                constraints.TimeLimit = query.TimeoutMs;
                constraints.ReferralFollowing = false;
                var controls = new List<LdapControl>();
                if (query.PageSize > 0)
                {
                    var paged = new Asn1Sequence();
                    paged.add(new Asn1Integer(query.PageSize));
                    paged.add(new Asn1OctetString(cookie));
                    controls.Add(new LdapControl(PagedOid, true, paged.getEncoding(new LBEREncoder())));
                }

                if (query.Tombstone)
                {
                    controls.Add(new LdapControl(ShowDeletedOid, true, null));
                }

                if (!string.IsNullOrEmpty(query.SortKey))
                {
                    // Novell's LdapSortControl sends no value: SEQUENCE OF SEQUENCE { attributeType, [1] reverseOrder }
                    var key = new Asn1Sequence();
                    key.add(new Asn1OctetString(query.SortKey));
                    if (query.SortDescending)
                    {
                        key.add(new Asn1Tagged(new Asn1Identifier(Asn1Identifier.CONTEXT, false, 1), new Asn1Boolean(true), false));
                    }

                    var keys = new Asn1Sequence();
                    keys.add(key);
                    controls.Add(new LdapControl(SortOid, false, keys.getEncoding(new LBEREncoder())));
                }

                if (controls.Count > 0)
                {
                    constraints.setControls(controls.ToArray());
                }

                LdapSearchResults results = connection.Search(query.Base, query.Scope, query.Filter, query.Attributes, false, constraints);
                bool done = query.PageSize <= 0;
                while (results.hasMore())
                {
                    LdapEntry entry;
                    try
                    {
                        entry = results.next();
                    }
                    catch (LdapReferralException)
                    {
                        continue;
                    }
                    catch (LdapException e) when (e.ResultCode == LdapException.SIZE_LIMIT_EXCEEDED)
                    {
                        done = true;
                        break;
                    }

                    items.Add(Convert(entry, kinds));
                    if (query.SizeLimit > 0 && items.Count >= query.SizeLimit)
                    {
                        done = true;
                        break;
                    }
                }

                cookie = done ? null : GetCookie(results.ResponseControls);
                if (cookie == null || cookie.Length == 0)
                {
                    return items;
                }
            }
        }

        private static LdapItem Convert(LdapEntry entry, Dictionary<string, Kind> kinds)
        {
            var item = new LdapItem { Dn = entry.DN };
            foreach (LdapAttribute attribute in entry.getAttributeSet())
            {
                Kind kind = Kind.String;
                if (kinds != null && !kinds.TryGetValue(attribute.Name, out kind))
                {
                    kind = Kind.String;
                }

                sbyte[][] raw = attribute.ByteValueArray;
                var values = new object[raw.Length];
                for (int i = 0; i < raw.Length; i++)
                {
                    values[i] = ToValue(ToBytes(raw[i]), kind);
                }

                item.Values[attribute.Name] = values;
            }

            return item;
        }

        private static object ToValue(byte[] bytes, Kind kind)
        {
            if (kind == Kind.Bytes)
            {
                return bytes;
            }

            string text = Encoding.UTF8.GetString(bytes);
            long number;
            DateTime time;
            switch (kind)
            {
                case Kind.Bool:
                    return string.Equals(text, "TRUE", StringComparison.OrdinalIgnoreCase);
                case Kind.Int:
                    if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) && number >= int.MinValue && number <= uint.MaxValue)
                    {
                        return unchecked((int)number);
                    }

                    return text;
                case Kind.Long:
                    return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? (object)number : text;
                case Kind.Time:
                    string[] formats = { "yyyyMMddHHmmss.0Z", "yyyyMMddHHmmss.fZ", "yyyyMMddHHmmssZ", "yyMMddHHmmssZ" };
                    return DateTime.TryParseExact(text, formats, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out time) ? (object)time : text;
                default:
                    return text;
            }
        }

        // attributeSyntax/oMSyntax of every attribute, read once per server from its schema partition.
        private static Dictionary<string, Kind> GetSchema(LdapConnection connection, string host, int timeoutMs)
        {
            Dictionary<string, Kind> kinds;
            if (s_schemas.TryGetValue(host, out kinds))
            {
                return kinds;
            }

            try
            {
                var rootDse = Run(connection, new LdapQuery { Attributes = new[] { "schemaNamingContext" }, AsStrings = true, TimeoutMs = timeoutMs }, null);
                object[] schemaNc;
                if (rootDse.Count == 0 || !rootDse[0].Values.TryGetValue("schemaNamingContext", out schemaNc))
                {
                    return s_wellKnown;
                }

                var query = new LdapQuery
                {
                    Base = (string)schemaNc[0],
                    Scope = LdapConnection.SCOPE_ONE,
                    Filter = "(objectClass=attributeSchema)",
                    Attributes = new[] { "lDAPDisplayName", "attributeSyntax" },
                    PageSize = 500,
                    TimeoutMs = timeoutMs,
                    AsStrings = true
                };
                kinds = new Dictionary<string, Kind>(StringComparer.OrdinalIgnoreCase);
                foreach (LdapItem attribute in Run(connection, query, null))
                {
                    object[] name;
                    object[] syntax;
                    if (attribute.Values.TryGetValue("lDAPDisplayName", out name) && attribute.Values.TryGetValue("attributeSyntax", out syntax))
                    {
                        Kind kind;
                        kinds[(string)name[0]] = s_syntaxes.TryGetValue((string)syntax[0], out kind) ? kind : Kind.String;
                    }
                }

                s_schemas[host] = kinds;
                return kinds;
            }
            catch (LdapException)
            {
                return s_wellKnown;
            }
        }

        // The cookie of the pagedResultsControl response: SEQUENCE { INTEGER size, OCTET STRING cookie }
        private static sbyte[] GetCookie(LdapControl[] controls)
        {
            LdapControl paged = (controls ?? new LdapControl[0]).FirstOrDefault(c => c.ID == PagedOid);
            var value = paged == null ? null : new LBERDecoder().decode(paged.getValue()) as Asn1Sequence;
            return value == null ? null : ((Asn1OctetString)value.get_Renamed(1)).byteValue();
        }

        private static byte[] ToBytes(sbyte[] value)
        {
            var bytes = new byte[value == null ? 0 : value.Length];
            if (bytes.Length > 0)
            {
                Buffer.BlockCopy(value, 0, bytes, 0, bytes.Length);
            }

            return bytes;
        }
    }
}
