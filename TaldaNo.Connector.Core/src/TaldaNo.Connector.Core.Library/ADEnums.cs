using System;

namespace TaldaNo.Connector.Core.Library
{
    /// <summary>
    /// The ForestFields enum is an enumeration of the AD forest fields.
    /// It is used with the DataEntity indexer, allowing retrieval of the
    /// fields in an AD forest.
    /// </summary>
    public enum ForestFields
    {
        /// <summary>
        /// Forest name
        /// </summary>
        Name = 0,

        /// <summary>
        /// Determines whether the forest is the current forest.
        /// </summary>
        IsCurrentForest,

        /// <summary>
        /// LDAP path of the AD Configuration naming context.
        /// </summary>
        ConfigurationNamingContext,

        /// <summary>
        /// LDAP path of the AD Schema naming context.
        /// </summary>
        SchemaNamingContext,

        /// <summary>
        /// Determines whether the forest contains site information.
        /// </summary>
        HasSiteInfo
    }

    /// <summary>
    /// The DomainFields enum is an enumeration of domain fields.
    /// It is used with the DataEntity indexer.
    /// </summary>
    public enum DomainFields
    {
        /// <summary>
        /// Fully qualified domain name
        /// </summary>
        Fqdn = 0,

        /// <summary>
        /// Netbios (NetBT) name.
        /// </summary>
        NetBiosName,

        /// <summary>
        /// Name of the forest containing this domain.
        /// </summary>
        ForestName,

        /// <summary>
        /// Determines whether this domain is located in the current forest.
        /// </summary>
        IsCurrentForest,

        /// <summary>
        /// Determines whether this is the domain of the current context.
        /// </summary>
        IsCurrentDomain,

        /// <summary>
        /// The objectGuid of the domain.
        /// </summary>
        Guid,

        /// <summary>
        /// The objectSid of the domain.
        /// </summary>
        Sid,

        /// <summary>
        /// LDAP path of the domain naming context.
        /// </summary>
        NamingContext,

        /// <summary>
        /// The ForeignSecurityPrincipals container DN
        /// </summary>
        ForeignSecurityPrincipalsContainerDN,
    }

    /// <summary>
    /// The DomainControllerFields enum is an enumeration of domain controller fields.
    /// It is used with the DataEntity indexer.
    /// </summary>
    public enum DomainControllerFields
    {
        /// <summary>
        /// Domain controller FQDN.
        /// </summary>
        Name = 0,

        /// <summary>
        /// Name of the domain containing this domain controller.
        /// </summary>
        DomainName,

        /// <summary>
        /// Name of the forest containing this domain controller.
        /// </summary>
        ForestName,

        /// <summary>
        /// AD site name the domain controller is assigned to (may be different from the
        /// Netlogon determined site).
        /// </summary>
        SiteName,

        /// <summary>
        /// The functionalityLevel of the domain controller.
        /// </summary>
        FunctionalityLevel,

        /// <summary>
        /// the value of the ds-Supported-Control attribute.
        /// </summary>
        SupportedControl,

        /// <summary>
        /// Determines whether this domain controller is located in the current forest.
        /// </summary>
        IsCurrentForest,

        /// <summary>
        /// Determines whether the domain controller is a GC;
        /// </summary>
        IsGC,

        /// <summary>
        /// Determines whether the domain controller is an RODC;
        /// </summary>
        IsReadOnly,

        /// <summary>
        /// Determines whether the domain controller is reachable.
        /// </summary>
        IsOnline,

        /// <summary>
        /// The timestamp of the last connection to the domain controller.
        /// </summary>
        LastConnected,

        /// <summary>
        /// The value of the LastCostCalculated field.
        /// </summary>
        LastCostCalculated,
    }

    // Enumerated functional level as defined in
    // http://msdn.microsoft.com/en-us/library/cc223748.aspx
    // Removed 1 as it is undefined.
    /// <summary>
    /// The DomainControllerFunctionalLevel enum specifies a set of functional
    /// levels of a domain controller.
    /// </summary>
    public enum DomainControllerFunctionalLevel
    {
        /// <summary>
        /// Win2000
        /// </summary>
        DS_BEHAVIOR_WIN2000,

        /// <summary>
        /// Win2003
        /// </summary>
        DS_BEHAVIOR_WIN2003 = 2,

        /// <summary>
        /// Win2008
        /// </summary>
        DS_BEHAVIOR_WIN2008,

        /// <summary>
        /// Win2008r2
        /// </summary>
        DS_BEHAVIOR_WIN2008R2,

        /// <summary>
        /// Win2012
        /// </summary>
        DS_BEHAVIOR_WIN2012,

        /// <summary>
        /// Win2012r2
        /// </summary>
        DS_BEHAVIOR_WIN2012R2
    }

    /// <summary>
    /// The type of a logged event.
    /// </summary>
    public enum ConnectorEventLevel
    {
        /// <summary>
        /// Error
        /// </summary>
        Error = 0,

        /// <summary>
        /// Warning
        /// </summary>
        Warning,

        /// <summary>
        /// Information
        /// </summary>
        Info
    }

    /// <summary>
    /// Indicate the part of the AD source LDAP path.
    /// </summary>
    public enum LdapPathPart
    {
        /// <summary>
        /// The whole path (i.e. LDAP[S]://DcName/Path/CN=Name.
        /// </summary>
        All = 0,

        /// <summary>
        /// The LDAP protocol (i.e. LDAP, LDAPS, WinNT, GC)
        /// </summary>
        Protocol,

        /// <summary>
        /// The distinguished server name
        /// </summary>
        Server,

        /// <summary>
        /// The provider specific LDAP path (i.e. Path/CN=Name)
        /// </summary>
        ObjectName,

        /// <summary>
        /// The Fully Qualified Domain Name of the path.
        /// </summary>
        Fqdn,
    }

    /// <summary>
    /// Denotes the LDAP protocol to use when inspecting the target.
    /// </summary>
    public enum SearchProtocol
    {
        Ldap = 0,
        GC
    }

    /// <summary>
    /// The SiteLinkFields enum is an enumeration of siteLink fields.
    /// It is used with the DataEntity indexer.
    /// </summary>
    public enum SiteLinkFields
    {
        /// <summary>
        /// Site link  name
        /// </summary>
        Name = 0,

        /// <summary>
        /// Cost of the site link.
        /// </summary>
        Cost,

        /// <summary>
        /// The names of the sites in the site link.
        /// </summary>
        Sites
    }
}
