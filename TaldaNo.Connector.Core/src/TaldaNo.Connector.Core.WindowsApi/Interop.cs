using System;
using System.Runtime.InteropServices;

namespace TaldaNo.Connector.Core.WindowsApi
{
    /// <summary>
    /// Calls into the Windows API
    /// </summary>
    public static class Interop
    {
        /// <summary>
        /// NETSETUP_JOIN_STATUS: the machine is joined to a domain
        /// </summary>
        private const int NetSetupDomainName = 3;

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int NetGetJoinInformation(string server, out IntPtr nameBuffer, out int joinStatus);

        [DllImport("netapi32.dll", SetLastError = true)]
        private static extern int NetApiBufferFree(IntPtr buffer);

        /// <summary>
        /// Whether this machine is joined to a domain
        /// </summary>
        public static bool DomainJoinedCheck()
        {
            IntPtr nameBuffer;
            int joinStatus;
            int error = NetGetJoinInformation(null, out nameBuffer, out joinStatus);
            if (nameBuffer != IntPtr.Zero)
            {
                NetApiBufferFree(nameBuffer);
            }
            if (error != 0)
            {
                throw new System.ComponentModel.Win32Exception(error);
            }
            return joinStatus == NetSetupDomainName;
        }
    }
}
