/*
 * Stand-in for Windows' netapi32.dll (DsGetSiteName, DsGetDcName, DsAddressToSiteNames,
 * NetApiBufferFree, NetGetJoinInformation), advapi32.dll (LookupAccountName, ConvertSidToStringSid),
 * Secur32.dll (GetComputerObjectName) and WinInet.dll (InternetSetOption), mapped onto this library by
 * <dllmap> in TaldaNo.Connector.Core.dll.config, and for the kernel32.dll console calls of log4net's
 * ColoredConsoleAppender and OutputDebugStringAppender, mapped by log4net.dll.config.
 *
 * The Netlogon and account calls answer from the directory, as Windows does, over OpenLDAP's client
 * library: an anonymous simple bind on port 389 to this computer's domain ($USERDNSDOMAIN, the name
 * resolves to a DC) or to the DC named. Sites come from the subnet objects under
 * CN=Subnets,CN=Sites,<configurationNamingContext>: the subnet holding the address with the longest prefix.
 *   DsGetSiteName          $SITENAME if set (an override, as Netlogon's settings have one), else the site
 *                          of this computer's IPv4 addresses (loopback and each interface's); else ERROR_NO_SITENAME
 *   DsGetDcName            the DC that answers for the domain given or this computer's, from its RootDSE;
 *                          ERROR_NO_SUCH_DOMAIN when there is no domain or nothing answers
 *   DsAddressToSiteNames   the site of each IPv4 address, by the subnets of the DC named; NULL for others
 *   NetApiBufferFree       frees a buffer handed out above (each is one allocation)
 *   NetGetJoinInformation  $USERDOMAIN as NetSetupDomainName, else the host name as NetSetupWorkgroupName
 *   GetComputerObjectName  NameSamCompatible: DOMAIN\HOST$ ($USERDOMAIN and the host name, upper case,
 *                          the host name cut to 15 characters as NetBIOS names are); fails outside a domain
 *   LookupAccountName      DOMAIN\name or name: objectSid, NetBIOS domain name and SID type of the account
 *                          with that sAMAccountName in this computer's domain; ERROR_NONE_MAPPED when none
 *   ConvertSidToStringSid  the S-1-... text of a binary SID
 *   InternetSetOption      accepts (there are no per-connection WinInet settings to change)
 *   GetConsoleOutputCP     UTF-8 (65001), what a Linux terminal takes
 *   GetStdHandle           the file descriptor of standard output or error
 *   GetConsoleScreenBufferInfo  an 80 column console in grey on black
 *   SetConsoleTextAttribute     the colours as ANSI escapes, only when the descriptor is a terminal
 *   OutputDebugString      there is no debugger to hear it: the text goes to standard error
 *
 * Strings: the CharSet.Auto declarations (Ds*, advapi32) are marshalled by Mono on Linux as UTF-8 char*;
 * NetGetJoinInformation and GetComputerObjectName are declared CharSet.Unicode, so theirs are UTF-16 as on
 * Windows. SetLastError = true reads errno under Mono.
 */
#include <arpa/inet.h>
#include <ctype.h>
#include <errno.h>
#include <ifaddrs.h>
#include <ldap.h>
#include <netdb.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define NO_ERROR 0
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NONE_MAPPED 1332
#define ERROR_NO_SUCH_DOMAIN 1355
#define RPC_S_SERVER_UNAVAILABLE 1722
#define ERROR_NO_SITENAME 1919

#define DS_INET_ADDRESS 1
#define DS_LDAP_FLAG 0x8
#define DS_DS_FLAG 0x10

#define NetSetupWorkgroupName 2
#define NetSetupDomainName 3

/* UTF-8 to a newly allocated, zero-terminated UTF-16 string; NULL when out of memory. */
static uint16_t *utf8_to_utf16(const char *text)
{
    size_t length = strlen(text);
    uint16_t *result = malloc((length + 1) * sizeof(uint16_t));
    const unsigned char *p = (const unsigned char *)text;
    size_t n = 0;

    if (result == NULL)
    {
        return NULL;
    }
    while (*p != 0)
    {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;

        c &= more == 3 ? 0x07 : more == 2 ? 0x0F : more == 1 ? 0x1F : 0x7F;
        for (; more > 0 && (*p & 0xC0) == 0x80; more--)
        {
            c = (c << 6) | (*p++ & 0x3F);
        }
        if (c >= 0x10000)
        {
            c -= 0x10000;
            result[n++] = (uint16_t)(0xD800 | (c >> 10));
            c = 0xDC00 | (c & 0x3FF);
        }
        result[n++] = (uint16_t)c;
    }
    result[n] = 0;
    return result;
}

/* An anonymous simple bind to the directory on port 389 of host (a DNS name); NULL when nothing answers. */
static LDAP *directory_open(const char *host)
{
    LDAP *ld = NULL;
    char url[300];
    struct berval anonymous = { 0, NULL };
    struct timeval timeout = { 5, 0 };
    int version = LDAP_VERSION3;

    if (host == NULL || *host == 0 || strlen(host) > 255)
    {
        return NULL;
    }
    snprintf(url, sizeof(url), "ldap://%s:389", host);
    if (ldap_initialize(&ld, url) != LDAP_SUCCESS)
    {
        return NULL;
    }
    ldap_set_option(ld, LDAP_OPT_PROTOCOL_VERSION, &version);
    ldap_set_option(ld, LDAP_OPT_REFERRALS, LDAP_OPT_OFF);
    /* Mono's runtime signals interrupt the wait for the server's answer (EINTR): wait again, not "server down" */
    ldap_set_option(ld, LDAP_OPT_RESTART, LDAP_OPT_ON);
    ldap_set_option(ld, LDAP_OPT_NETWORK_TIMEOUT, &timeout);
    ldap_set_option(ld, LDAP_OPT_TIMEOUT, &timeout);
    if (ldap_sasl_bind_s(ld, NULL, LDAP_SASL_SIMPLE, &anonymous, NULL, NULL, NULL) != LDAP_SUCCESS)
    {
        ldap_unbind_ext_s(ld, NULL, NULL);
        return NULL;
    }
    return ld;
}

/* The first value of attribute in entry as a new zero-terminated string, its length in *length; NULL when none. */
static char *entry_value(LDAP *ld, LDAPMessage *entry, const char *attribute, size_t *length)
{
    struct berval **values = entry == NULL ? NULL : ldap_get_values_len(ld, entry, attribute);
    char *value = NULL;

    if (values != NULL && values[0] != NULL && (value = malloc(values[0]->bv_len + 1)) != NULL)
    {
        memcpy(value, values[0]->bv_val, values[0]->bv_len);
        value[values[0]->bv_len] = 0;
        if (length != NULL)
        {
            *length = values[0]->bv_len;
        }
    }
    if (values != NULL)
    {
        ldap_value_free_len(values);
    }
    return value;
}

/* The entries under base (scope, filter) with the attributes named; NULL when the search fails. */
static LDAPMessage *directory_search(LDAP *ld, const char *base, int scope, const char *filter, char **attributes)
{
    LDAPMessage *result = NULL;

    if (ldap_search_ext_s(ld, base, scope, filter, attributes, 0, NULL, NULL, NULL, 0, &result) != LDAP_SUCCESS)
    {
        ldap_msgfree(result);
        return NULL;
    }
    return result;
}

/* The first value of attribute on the object at dn ("" for the RootDSE) as a new string; NULL when none. */
static char *directory_read(LDAP *ld, const char *dn, const char *attribute)
{
    char *attributes[] = { (char *)attribute, NULL };
    LDAPMessage *result = directory_search(ld, dn, LDAP_SCOPE_BASE, "(objectClass=*)", attributes);
    char *value = result == NULL ? NULL : entry_value(ld, ldap_first_entry(ld, result), attribute, NULL);

    ldap_msgfree(result);
    return value;
}

/* The value of RDN number index of dn (0 is the first) as a new string; NULL when dn has fewer. */
static char *rdn_value(const char *dn, int index)
{
    const char *start;
    size_t length;
    char *value;

    for (; dn != NULL && index > 0; index--)
    {
        dn = strchr(dn, ',');
        dn = dn == NULL ? NULL : dn + 1;
    }
    if (dn == NULL || (start = strchr(dn, '=')) == NULL)
    {
        return NULL;
    }
    start++;
    length = strcspn(start, ",");
    if ((value = malloc(length + 1)) != NULL)
    {
        memcpy(value, start, length);
        value[length] = 0;
    }
    return value;
}

/* The DNS name of a naming context ("taldano.test" for "DC=taldano,DC=test") as a new string. */
static char *dns_name(const char *dn)
{
    char *name = calloc(strlen(dn) + 1, 1);
    size_t length;

    for (; name != NULL && *dn != 0; dn += length + (dn[length] == ','))
    {
        length = strcspn(dn, ",");
        if (length > 3 && strncasecmp(dn, "DC=", 3) == 0)
        {
            if (*name != 0)
            {
                strcat(name, ".");
            }
            strncat(name, dn + 3, length - 3);
        }
    }
    return name;
}

typedef struct
{
    uint32_t network; /* host byte order */
    int prefix;
    char *site;
} Subnet;

/* The IPv4 subnets of the forest of the directory at ld, with their sites: how many; -1 when they can't be read. */
static int directory_subnets(LDAP *ld, Subnet **subnets)
{
    char *configuration = directory_read(ld, "", "configurationNamingContext");
    char *attributes[] = { "cn", "siteObject", NULL };
    char base[1024];
    LDAPMessage *result = NULL, *entry;
    int count = -1;

    *subnets = NULL;
    if (configuration != NULL)
    {
        snprintf(base, sizeof(base), "CN=Subnets,CN=Sites,%s", configuration);
        result = directory_search(ld, base, LDAP_SCOPE_ONELEVEL, "(objectClass=subnet)", attributes);
    }
    if (result != NULL && (*subnets = calloc(ldap_count_entries(ld, result) + 1, sizeof(Subnet))) != NULL)
    {
        count = 0;
        for (entry = ldap_first_entry(ld, result); entry != NULL; entry = ldap_next_entry(ld, entry))
        {
            char *cidr = entry_value(ld, entry, "cn", NULL);
            char *siteObject = entry_value(ld, entry, "siteObject", NULL);
            char *slash = cidr == NULL ? NULL : strchr(cidr, '/');
            struct in_addr network;
            char *end;
            long prefix = slash == NULL ? -1 : strtol(slash + 1, &end, 10);

            if (slash != NULL && *end == 0 && prefix >= 0 && prefix <= 32 && siteObject != NULL
                && (*slash = 0, inet_pton(AF_INET, cidr, &network)) == 1
                && ((*subnets)[count].site = rdn_value(siteObject, 0)) != NULL)
            {
                (*subnets)[count].network = ntohl(network.s_addr);
                (*subnets)[count++].prefix = (int)prefix;
            }
            free(cidr);
            free(siteObject);
        }
    }
    ldap_msgfree(result);
    free(configuration);
    return count;
}

static void free_subnets(Subnet *subnets, int count)
{
    int i;

    for (i = 0; i < count; i++)
    {
        free(subnets[i].site);
    }
    free(subnets);
}

/* The site of the subnet holding address (host byte order) with the longest prefix above *prefix, which it
 * then holds; NULL when no such subnet holds it. */
static const char *subnet_site(const Subnet *subnets, int count, uint32_t address, int *prefix)
{
    const char *site = NULL;
    int i;

    for (i = 0; i < count; i++)
    {
        uint32_t mask = subnets[i].prefix == 0 ? 0 : 0xFFFFFFFFu << (32 - subnets[i].prefix);

        if (subnets[i].prefix > *prefix && (address & mask) == (subnets[i].network & mask))
        {
            site = subnets[i].site;
            *prefix = subnets[i].prefix;
        }
    }
    return site;
}

/* The site of this computer's IPv4 addresses (loopback and each interface's) as a new string; NULL when none. */
static char *computer_site(LDAP *ld)
{
    Subnet *subnets;
    int count = directory_subnets(ld, &subnets);
    int prefix = -1;
    const char *site = subnet_site(subnets, count, INADDR_LOOPBACK, &prefix);
    const char *found;
    struct ifaddrs *interfaces = NULL, *i;
    char *result;

    if (getifaddrs(&interfaces) == 0)
    {
        for (i = interfaces; i != NULL; i = i->ifa_next)
        {
            if (i->ifa_addr != NULL && i->ifa_addr->sa_family == AF_INET
                && (found = subnet_site(subnets, count, ntohl(((struct sockaddr_in *)i->ifa_addr)->sin_addr.s_addr), &prefix)) != NULL)
            {
                site = found;
            }
        }
        freeifaddrs(interfaces);
    }
    result = site == NULL ? NULL : strdup(site);
    free_subnets(subnets, count);
    return result;
}

/* Copies text (NULL stays NULL) to *next in a buffer sized by packed_size, and moves *next past it. */
static char *pack(char **next, const char *text)
{
    char *copy = *next;

    if (text == NULL)
    {
        return NULL;
    }
    strcpy(copy, text);
    *next += strlen(text) + 1;
    return copy;
}

static size_t packed_size(const char *text)
{
    return text == NULL ? 0 : strlen(text) + 1;
}

/* DWORD DsGetSiteName(LPCTSTR ComputerName, LPTSTR *SiteName) */
uint32_t DsGetSiteName(const char *computerName, char **siteName)
{
    const char *site = getenv("SITENAME");
    const char *domain = getenv("USERDNSDOMAIN");
    LDAP *ld;

    (void)computerName;
    *siteName = NULL;
    if (site != NULL && *site != 0)
    {
        *siteName = strdup(site);
        return *siteName == NULL ? ERROR_NOT_ENOUGH_MEMORY : NO_ERROR;
    }
    if ((ld = directory_open(domain)) != NULL)
    {
        *siteName = computer_site(ld);
        ldap_unbind_ext_s(ld, NULL, NULL);
    }
    return *siteName == NULL ? ERROR_NO_SITENAME : NO_ERROR;
}

/* DOMAIN_CONTROLLER_INFO, in the order of PriveVik's NativeMethods.DomainControllerInfo */
typedef struct
{
    char *domainControllerName;
    char *domainControllerAddress;
    uint32_t domainControllerAddressType;
    uint8_t domainGuid[16];
    char *domainName;
    char *dnsForestName;
    uint32_t flags;
    char *dcSiteName;
    char *clientSiteName;
} DomainControllerInfo;

/* DWORD DsGetDcName(LPCTSTR ComputerName, LPCTSTR DomainName, GUID *DomainGuid,
 *                   LPCTSTR SiteName, ULONG Flags, PDOMAIN_CONTROLLER_INFO *DomainControllerInfo) */
uint32_t DsGetDcName(const char *computerName, const char *domainName, void *domainGuid,
                     const char *siteName, uint32_t flags, void **domainControllerInfo)
{
    LDAP *ld = directory_open(domainName != NULL && *domainName != 0 ? domainName : getenv("USERDNSDOMAIN"));
    char *hostName = NULL, *serverName = NULL, *domainContext = NULL, *forestContext = NULL, *clientSite = NULL;
    char *dcSite = NULL, *domain = NULL, *forest = NULL, *next;
    char name[300], address[INET_ADDRSTRLEN + 2] = "\\\\";
    struct addrinfo hints, *addresses = NULL;
    DomainControllerInfo *info = NULL;
    uint32_t status = ERROR_NO_SUCH_DOMAIN;

    (void)computerName;
    (void)domainGuid;
    (void)siteName;
    (void)flags;
    *domainControllerInfo = NULL;
    if (ld != NULL)
    {
        hostName = directory_read(ld, "", "dnsHostName");
        serverName = directory_read(ld, "", "serverName");
        domainContext = directory_read(ld, "", "defaultNamingContext");
        forestContext = directory_read(ld, "", "rootDomainNamingContext");
        clientSite = computer_site(ld);
        ldap_unbind_ext_s(ld, NULL, NULL);
    }
    memset(&hints, 0, sizeof(hints));
    hints.ai_family = AF_INET;
    if (hostName != NULL && serverName != NULL && domainContext != NULL && forestContext != NULL
        && getaddrinfo(hostName, NULL, &hints, &addresses) == 0)
    {
        inet_ntop(AF_INET, &((struct sockaddr_in *)addresses->ai_addr)->sin_addr, address + 2, INET_ADDRSTRLEN);
        snprintf(name, sizeof(name), "\\\\%s", hostName);
        dcSite = rdn_value(serverName, 2);
        domain = dns_name(domainContext);
        forest = dns_name(forestContext);
        status = ERROR_NOT_ENOUGH_MEMORY;
        info = calloc(1, sizeof(*info) + packed_size(name) + packed_size(address) + packed_size(domain)
                      + packed_size(forest) + packed_size(dcSite) + packed_size(clientSite));
    }
    if (info != NULL)
    {
        next = (char *)(info + 1);
        info->domainControllerName = pack(&next, name);
        info->domainControllerAddress = pack(&next, address);
        info->domainControllerAddressType = DS_INET_ADDRESS;
        info->domainName = pack(&next, domain);
        info->dnsForestName = pack(&next, forest);
        info->flags = DS_DS_FLAG | DS_LDAP_FLAG;
        info->dcSiteName = pack(&next, dcSite);
        info->clientSiteName = pack(&next, clientSite);
        *domainControllerInfo = info;
        status = NO_ERROR;
    }
    if (addresses != NULL)
    {
        freeaddrinfo(addresses);
    }
    free(hostName);
    free(serverName);
    free(domainContext);
    free(forestContext);
    free(clientSite);
    free(dcSite);
    free(domain);
    free(forest);
    return status;
}

/* SOCKET_ADDRESS { LPSOCKADDR lpSockaddr; INT iSockaddrLength; } */
typedef struct
{
    const uint8_t *sockaddr;
    int32_t length;
} SocketAddress;

/* DWORD DsAddressToSiteNames(LPCTSTR ComputerName, DWORD EntryCount,
 *                            PSOCKET_ADDRESS SocketAddresses, LPTSTR **SiteNames) */
uint32_t DsAddressToSiteNames(const char *computerName, uint32_t entryCount,
                              const SocketAddress *socketAddresses, char ***siteNames)
{
    LDAP *ld;
    Subnet *subnets = NULL;
    int count = -1;
    const char **sites;
    size_t size;
    char *next;
    uint32_t i;

    *siteNames = NULL;
    while (computerName != NULL && *computerName == '\\')
    {
        computerName++;
    }
    if ((ld = directory_open(computerName)) != NULL)
    {
        count = directory_subnets(ld, &subnets);
        ldap_unbind_ext_s(ld, NULL, NULL);
    }
    if (count < 0)
    {
        return RPC_S_SERVER_UNAVAILABLE;
    }
    sites = calloc(entryCount + 1, sizeof(char *));
    size = entryCount * sizeof(char *);
    for (i = 0; sites != NULL && i < entryCount; i++)
    {
        const uint8_t *sockaddr = socketAddresses[i].sockaddr;
        uint16_t family = 0;
        int prefix = -1;

        if (sockaddr != NULL && socketAddresses[i].length >= 8 && (memcpy(&family, sockaddr, 2), family) == AF_INET)
        {
            sites[i] = subnet_site(subnets, count, (uint32_t)sockaddr[4] << 24 | (uint32_t)sockaddr[5] << 16
                                                   | (uint32_t)sockaddr[6] << 8 | sockaddr[7], &prefix);
            size += packed_size(sites[i]);
        }
    }
    if (sites != NULL && (*siteNames = malloc(size + 1)) != NULL)
    {
        next = (char *)(*siteNames + entryCount);
        for (i = 0; i < entryCount; i++)
        {
            (*siteNames)[i] = pack(&next, sites[i]);
        }
    }
    free(sites);
    free_subnets(subnets, count);
    return *siteNames == NULL ? ERROR_NOT_ENOUGH_MEMORY : NO_ERROR;
}

/* NET_API_STATUS NetApiBufferFree(LPVOID Buffer) */
uint32_t NetApiBufferFree(void *buffer)
{
    free(buffer);
    return NO_ERROR;
}

/* NET_API_STATUS NetGetJoinInformation(LPCWSTR lpServer, LPWSTR *lpNameBuffer,
 *                                      PNETSETUP_JOIN_STATUS BufferType) */
uint32_t NetGetJoinInformation(const uint16_t *server, uint16_t **nameBuffer, int32_t *bufferType)
{
    const char *domain = getenv("USERDOMAIN");
    char host[256] = "";

    (void)server;
    if (domain != NULL && *domain != 0)
    {
        *bufferType = NetSetupDomainName;
    }
    else
    {
        gethostname(host, sizeof(host) - 1);
        domain = host;
        *bufferType = NetSetupWorkgroupName;
    }
    *nameBuffer = utf8_to_utf16(domain);
    return *nameBuffer == NULL ? ERROR_NOT_ENOUGH_MEMORY : NO_ERROR;
}

/* BOOLEAN GetComputerObjectNameW(EXTENDED_NAME_FORMAT NameFormat, LPWSTR lpNameBuffer, PULONG nSize):
 * NameSamCompatible (2) only */
int32_t GetComputerObjectName(int32_t nameFormat, uint16_t *nameBuffer, uint32_t *size)
{
    const char *domain = getenv("USERDOMAIN");
    char host[256] = "", name[300];
    uint16_t *text;
    uint32_t length = 0;
    size_t i;

    if (nameFormat != 2 || domain == NULL || *domain == 0)
    {
        return 0;
    }
    /* this computer's NetBIOS name: the host name up to its first dot, cut to 15 characters */
    gethostname(host, sizeof(host) - 1);
    host[strcspn(host, ".")] = 0;
    host[15] = 0;
    snprintf(name, sizeof(name), "%s\\%s$", domain, host);
    for (i = 0; name[i] != 0; i++)
    {
        name[i] = (char)toupper((unsigned char)name[i]);
    }
    if ((text = utf8_to_utf16(name)) == NULL)
    {
        return 0;
    }
    while (text[length] != 0)
    {
        length++;
    }
    if (nameBuffer == NULL || *size < length + 1)
    {
        *size = length + 1;
        free(text);
        return 0;
    }
    memcpy(nameBuffer, text, (length + 1) * sizeof(uint16_t));
    *size = length + 1;
    free(text);
    return 1;
}

/* The NetBIOS name of the domain of the directory at ld (its crossRef's nETBIOSName) as a new string. */
static char *domain_netbios_name(LDAP *ld, const char *domainContext)
{
    char *configuration = directory_read(ld, "", "configurationNamingContext");
    char *attributes[] = { "nETBIOSName", NULL };
    char base[1024], filter[1100];
    LDAPMessage *result = NULL;
    char *name;

    if (configuration != NULL)
    {
        snprintf(base, sizeof(base), "CN=Partitions,%s", configuration);
        snprintf(filter, sizeof(filter), "(&(objectClass=crossRef)(nCName=%s))", domainContext);
        result = directory_search(ld, base, LDAP_SCOPE_ONELEVEL, filter, attributes);
    }
    name = result == NULL ? NULL : entry_value(ld, ldap_first_entry(ld, result), "nETBIOSName", NULL);
    ldap_msgfree(result);
    free(configuration);
    return name;
}

/* BOOL LookupAccountName(LPCTSTR lpSystemName, LPCTSTR lpAccountName, PSID Sid, LPDWORD cbSid,
 *                        LPTSTR ReferencedDomainName, LPDWORD cchReferencedDomainName, PSID_NAME_USE peUse) */
int32_t LookupAccountName(const char *systemName, const char *accountName, uint8_t *sid, uint32_t *sidSize,
                          char *domainName, uint32_t *domainSize, int32_t *use)
{
    const char *slash = accountName == NULL ? NULL : strchr(accountName, '\\');
    const char *name = slash == NULL ? accountName : slash + 1;
    LDAP *ld = directory_open(getenv("USERDNSDOMAIN"));
    char *attributes[] = { "objectSid", "sAMAccountType", NULL };
    char *base = NULL, *netbios = NULL, *value = NULL, *type = NULL;
    char filter[700] = "(sAMAccountName=";
    LDAPMessage *result = NULL, *entry;
    size_t length = 0, n = strlen(filter);
    uint32_t status = ERROR_NONE_MAPPED;

    (void)systemName;
    for (; name != NULL && *name != 0 && n + 5 < sizeof(filter); name++)
    {
        n += (size_t)snprintf(filter + n, 4, strchr("*()\\", *name) == NULL ? "%c" : "\\%02x", (unsigned char)*name);
    }
    strcpy(filter + n, ")");
    if (ld != NULL && (base = directory_read(ld, "", "defaultNamingContext")) != NULL)
    {
        netbios = domain_netbios_name(ld, base);
        result = directory_search(ld, base, LDAP_SCOPE_SUBTREE, filter, attributes);
        entry = result == NULL ? NULL : ldap_first_entry(ld, result);
        value = entry_value(ld, entry, "objectSid", &length);
        type = entry_value(ld, entry, "sAMAccountType", NULL);
    }
    /* a domain named before the account must be this one */
    if (value != NULL && netbios != NULL
        && (slash == NULL || ((size_t)(slash - accountName) == strlen(netbios) && strncasecmp(accountName, netbios, strlen(netbios)) == 0)))
    {
        status = ERROR_INSUFFICIENT_BUFFER;
        if (sid != NULL && domainName != NULL && *sidSize >= length && *domainSize > strlen(netbios))
        {
            memcpy(sid, value, length);
            strcpy(domainName, netbios);
            /* by the sAMAccountType's high nibble: groups SidTypeGroup (2), aliases SidTypeAlias (4), else SidTypeUser (1) */
            unsigned long kind = type == NULL ? 0 : strtoul(type, NULL, 10) >> 28;

            *use = kind == 1 ? 2 : kind == 2 ? 4 : 1;
            status = NO_ERROR;
        }
        *sidSize = (uint32_t)length;
        *domainSize = (uint32_t)strlen(netbios) + (status == NO_ERROR ? 0 : 1);
    }
    ldap_msgfree(result);
    if (ld != NULL)
    {
        ldap_unbind_ext_s(ld, NULL, NULL);
    }
    free(base);
    free(netbios);
    free(value);
    free(type);
    errno = (int)status;
    return status == NO_ERROR;
}

/* BOOL ConvertSidToStringSid(PSID Sid, LPTSTR *StringSid) */
int32_t ConvertSidToStringSid(const uint8_t *sid, char **stringSid)
{
    char text[256];
    uint64_t authority = 0;
    uint32_t subAuthority;
    size_t length;
    int i;

    if (sid == NULL || sid[1] > 15)
    {
        return 0;
    }
    for (i = 2; i < 8; i++)
    {
        authority = authority << 8 | sid[i];
    }
    length = (size_t)snprintf(text, sizeof(text), authority >> 32 ? "S-%u-0x%012llX" : "S-%u-%llu", sid[0],
                              (unsigned long long)authority);
    for (i = 0; i < sid[1]; i++)
    {
        memcpy(&subAuthority, sid + 8 + 4 * i, 4);
        length += (size_t)snprintf(text + length, sizeof(text) - length, "-%u", subAuthority);
    }
    *stringSid = strdup(text);
    return *stringSid != NULL;
}

/* BOOL InternetSetOption(HINTERNET hInternet, DWORD dwOption, LPVOID lpBuffer, DWORD dwBufferLength) */
int32_t InternetSetOption(void *internet, uint32_t option, void *buffer, uint32_t bufferLength)
{
    (void)internet;
    (void)option;
    (void)buffer;
    (void)bufferLength;
    return 1;
}

/* UINT GetConsoleOutputCP(void) */
uint32_t GetConsoleOutputCP(void)
{
    return 65001;
}

/* HANDLE GetStdHandle(DWORD nStdHandle): STD_OUTPUT_HANDLE (-11) or STD_ERROR_HANDLE (-12) */
intptr_t GetStdHandle(uint32_t stdHandle)
{
    return stdHandle == (uint32_t)-12 ? STDERR_FILENO : STDOUT_FILENO;
}

/* BOOL GetConsoleScreenBufferInfo(HANDLE hConsoleOutput, PCONSOLE_SCREEN_BUFFER_INFO lpConsoleScreenBufferInfo) */
typedef struct
{
    int16_t sizeX, sizeY, cursorX, cursorY;
    uint16_t attributes;
    int16_t left, top, right, bottom, maxX, maxY;
} ConsoleScreenBufferInfo;

int32_t GetConsoleScreenBufferInfo(intptr_t console, ConsoleScreenBufferInfo *info)
{
    (void)console;
    memset(info, 0, sizeof(*info));
    info->sizeX = info->maxX = 80;
    info->sizeY = info->maxY = 25;
    info->right = 79;
    info->bottom = 24;
    info->attributes = 0x07;
    return 1;
}

/* BOOL SetConsoleTextAttribute(HANDLE hConsoleOutput, WORD wAttributes):
 * bits 0-2 blue/green/red foreground, 3 intense, 4-6 background, 7 intense background */
int32_t SetConsoleTextAttribute(intptr_t console, uint16_t attributes)
{
    static const int ansi[8] = { 0, 4, 2, 6, 1, 5, 3, 7 };
    char escape[32];
    int fore = ansi[attributes & 7];
    int back = ansi[(attributes >> 4) & 7];

    if (isatty((int)console))
    {
        if (attributes == 0x07)
        {
            snprintf(escape, sizeof(escape), "\033[0m");
        }
        else
        {
            snprintf(escape, sizeof(escape), "\033[%d;%dm", ((attributes & 0x08) ? 90 : 30) + fore,
                     ((attributes & 0x80) ? 100 : 40) + back);
        }
        if (write((int)console, escape, strlen(escape)) < 0)
        {
            return 0;
        }
    }
    return 1;
}

/* void OutputDebugString(LPCSTR lpOutputString) */
void OutputDebugString(const char *text)
{
    fputs(text, stderr);
    fflush(stderr);
}
