/*
 * Stand-in for Windows' netapi32.dll (DsGetSiteName, DsGetDcName, DsAddressToSiteNames,
 * NetApiBufferFree, NetGetJoinInformation) and WinInet.dll (InternetSetOption), mapped onto
 * this library by <dllmap> in TaldaNo.Connector.Core.dll.config, and for the kernel32.dll console
 * calls of log4net's ColoredConsoleAppender and OutputDebugStringAppender, mapped by log4net.dll.config.
 *
 * Plain answers from this machine's configuration, no lookup it can't do:
 *   DsGetSiteName          the site name in $SITENAME, else ERROR_NO_SITENAME
 *   NetGetJoinInformation  $USERDOMAIN as NetSetupDomainName, else the host name as NetSetupWorkgroupName
 *   DsGetDcName            ERROR_NO_SUCH_DOMAIN (there is no Netlogon locator here)
 *   DsAddressToSiteNames   ERROR_NO_SUCH_DOMAIN
 *   NetApiBufferFree       frees a buffer handed out above
 *   InternetSetOption      accepts (there are no per-connection WinInet settings to change)
 *   GetConsoleOutputCP     UTF-8 (65001), what a Linux terminal takes
 *   GetStdHandle           the file descriptor of standard output or error
 *   GetConsoleScreenBufferInfo  an 80 column console in grey on black
 *   SetConsoleTextAttribute     the colours as ANSI escapes, only when the descriptor is a terminal
 *   OutputDebugString      there is no debugger to hear it: the text goes to standard error
 *
 * Strings: the CharSet.Auto declarations (Ds*) are marshalled by Mono on Linux as UTF-8 char*;
 * NetGetJoinInformation is declared CharSet.Unicode, so its strings are UTF-16 as on Windows.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define NO_ERROR 0
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_NO_SUCH_DOMAIN 1355
#define ERROR_NO_SITENAME 1919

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

/* DWORD DsGetSiteName(LPCTSTR ComputerName, LPTSTR *SiteName) */
uint32_t DsGetSiteName(const char *computerName, char **siteName)
{
    const char *site = getenv("SITENAME");

    (void)computerName;
    *siteName = NULL;
    if (site == NULL || *site == 0)
    {
        return ERROR_NO_SITENAME;
    }
    *siteName = strdup(site);
    return *siteName == NULL ? ERROR_NOT_ENOUGH_MEMORY : NO_ERROR;
}

/* DWORD DsGetDcName(LPCTSTR ComputerName, LPCTSTR DomainName, GUID *DomainGuid,
 *                   LPCTSTR SiteName, ULONG Flags, PDOMAIN_CONTROLLER_INFO *DomainControllerInfo) */
uint32_t DsGetDcName(const char *computerName, const char *domainName, void *domainGuid,
                     const char *siteName, uint32_t flags, void **domainControllerInfo)
{
    (void)computerName;
    (void)domainName;
    (void)domainGuid;
    (void)siteName;
    (void)flags;
    *domainControllerInfo = NULL;
    return ERROR_NO_SUCH_DOMAIN;
}

/* DWORD DsAddressToSiteNames(LPCTSTR ComputerName, DWORD EntryCount,
 *                            PSOCKET_ADDRESS SocketAddresses, LPTSTR **SiteNames) */
uint32_t DsAddressToSiteNames(const char *computerName, uint32_t entryCount,
                              void *socketAddresses, char ***siteNames)
{
    (void)computerName;
    (void)entryCount;
    (void)socketAddresses;
    *siteNames = NULL;
    return ERROR_NO_SUCH_DOMAIN;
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
