using System;

namespace TaldaNo.Connector.Core.Interfaces
{
    /// <summary>
    /// Flags of an account's userAccountControl attribute
    /// </summary>
    [Flags]
    public enum UserAccountControl
    {
        /// <summary>The account is disabled</summary>
        ADS_UF_ACCOUNTDISABLE = 2
    }
}
