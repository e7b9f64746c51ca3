/*
 * Resolves the local computer's account name and its SID string through Windows API calls.
 * GetComputerAccountName asks Secur32 for the SAM-compatible computer name by first probing for
 * the buffer size and then calling again with a buffer of that size. LookupAccountName resolves a
 * name to a SID with the same two-call pattern, allocates unmanaged memory for the SID, converts
 * it to string form and frees the memory in a finally block. GetComputerSid chains the two and
 * lets failures throw, while TryGetComputerSid logs them and returns null.
 */
using log4net;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace TaldaNo.Connector.Core.Library
{
    public class Account
    {
        private static readonly ILog s_logger = LogManager.GetLogger("Account");

        /// <summary>
        /// Values follow the Win32 extended name format numbering; the shown code passes only
        /// NameSamCompatible.
        /// </summary>
        private enum ExtendedNameFormat
        {
            NameUnknown = 0,
            NameFullyQualifiedDN = 1,
            NameSamCompatible = 2,
            NameDisplayNameDisplayA = 3,
            NameUniqueIdNameUniqueIdGuid = 6,
            NameCanonicalName = 7,
            NameUserPrincipalName = 8,
            NameCanonicalEX = 9,
            NameServicePrincipal = 10,
            NameDnsDomain = 12
        };

        [DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool ConvertSidToStringSid([In] IntPtr pSID, [In, Out] ref String pStringSid);
        [DllImport("Secur32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetComputerObjectName(int nameFormat, StringBuilder nameBuffer, ref int size);
        [DllImport("advapi32.dll", EntryPoint = "LookupAccountName", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool LookupAccountName(string lpSystemName, string lpAccountName, IntPtr psid, ref int cbsid, StringBuilder domainName, ref int cbdomainLength, ref int use);

        public static string GetComputerAccountName() 
        {
            var name = new StringBuilder();
            int size = 0;
            // With a zero size this call cannot fill the buffer, so its result is ignored; it only
            // writes the required length into size.
            GetComputerObjectName((int) ExtendedNameFormat.NameSamCompatible, name, ref size);
            name = new StringBuilder(size);
            // The second call uses a buffer sized from the probe, so a failure here is a real
            // error and throws.
            if (!GetComputerObjectName((int) ExtendedNameFormat.NameSamCompatible, name, ref size))
                throw new Exception("Unable to get comuter account name");
            return name.ToString();
        }

        public static string GetComputerSid()
        {
            return LookupAccountName(null, GetComputerAccountName());
        }

        /// <summary>
        /// Lookup account name or well-known name and return respective SID
        /// </summary>
        /// <param name="system">Remote/local system name (for local machine pass null) </param>
        /// <param name="account">Account name or alias for well known accounts</param>
        /// <returns>String contains SID name</returns>
        public static string LookupAccountName(string system, string account)
        {
            string sid_value = string.Empty;
            IntPtr ptr_sid = IntPtr.Zero;
            int cbsid = 0;
            StringBuilder domainName = new StringBuilder();
            int cbdomainLength = 0;
            // Set when the function executes to indicate the type of the specified account.
            int use = 0;

            // With a null SID pointer and zero sizes the call is expected to fail and report the
            // needed sizes in cbsid and cbdomainLength, so a success means nothing was resolved.
            if (LookupAccountName(system, account, ptr_sid, ref cbsid, domainName, ref cbdomainLength, ref use)) {
                throw new IdentityNotMappedException("No memory is allocated to store SID");
            } else {
                int lastError = Marshal.GetLastWin32Error();
                // 122 == ERROR_INSUFFICIENT_BUFFER, expected when only querying the buffer sizes
                if (lastError != 122)
                    throw new Win32Exception(lastError);

                if (cbsid == 0) {
                    throw new IdentityNotMappedException("Matched SID has 0 lenght");
                }
                // Buffers are sized from the probe; ptr_sid is unmanaged memory that only the
                // finally block below releases.
                domainName = new StringBuilder(cbdomainLength);
                ptr_sid = Marshal.AllocHGlobal(cbsid);
            }

            try {
                // The second call fills the SID and domain buffers; it uses the same account name
                // as the probe, so the sizes match.
                if (!LookupAccountName(system, account, ptr_sid, ref cbsid, domainName, ref cbdomainLength, ref use))
                {
                    int lastError = Marshal.GetLastWin32Error();
                    throw new Win32Exception(lastError);
                }
                ConvertSidToStringSid(ptr_sid, ref sid_value);
            }
            finally {
                // Runs whether the lookup or conversion succeeded or threw, so the allocated SID
                // memory is always released.
                if (ptr_sid != IntPtr.Zero)
                    Marshal.FreeHGlobal(ptr_sid);

            }
            return sid_value;
        }

        /// <summary>
        /// Same chain as GetComputerSid, but any exception is logged as a warning and null is
        /// returned, so callers must check for null.
        /// </summary>
        public static string TryGetComputerSid()
        {
            try
            {
                return LookupAccountName(null, GetComputerAccountName());
            }
            catch (Exception ex)
            {
                s_logger.WarnFormat("Account: GetComputerSid Failed with exception: {0}", ex);
                return null;
            }
        }
    }
}
