using System;
using System.Runtime.InteropServices;
using TaldaNo.Connector.Core.Library;
using Xunit;

namespace TaldaNo.Connector.Core.Tests
{
    public class ADUtilityParsingTests
    {
        public ADUtilityParsingTests()
        {
            TestEnvironment.ClearSettings();
        }

        [Fact]
        public void ParsesDistinguishedNamesAndPaths()
        {
            Assert.Equal("taldano.test", ADUtility.DomainFromDN("CN=PROXY1,CN=Computers,DC=Taldano,DC=Test"));
            Assert.Equal("CN=Computers,DC=taldano,DC=test", ADUtility.GetParentDN("CN=PROXY1,CN=Computers,DC=taldano,DC=test"));

            var ldap = ADUtility.ParseLdapPath("LDAP://dc1.taldano.test/CN=Users,DC=taldano,DC=test");
            Assert.Equal("LDAP://", ldap[LdapPathPart.Protocol]);
            Assert.Equal("dc1.taldano.test", ldap[LdapPathPart.Server]);
            Assert.Equal("CN=Users,DC=taldano,DC=test", ldap[LdapPathPart.ObjectName]);
            Assert.Equal("taldano.test", ldap[LdapPathPart.Fqdn]);

            var gc = ADUtility.ParseLdapPath("GC://dc1.taldano.test");
            Assert.Equal("GC://", gc[LdapPathPart.Protocol]);
            Assert.Equal("dc1.taldano.test", gc[LdapPathPart.Server]);
            Assert.Null(gc[LdapPathPart.ObjectName]);

            var wkguid = ADUtility.ParseLdapPath("LDAP://dc1/<WKGUID=22B70C67D56E4EFB91E9300FCA3DC1AA,DC=taldano,DC=test>");
            Assert.Equal("dc1", wkguid[LdapPathPart.Server]);
            Assert.Equal("taldano.test", wkguid[LdapPathPart.Fqdn]);

            var guid = ADUtility.ParseLdapPath("<GUID=0e5ab9b6-0a7b-4c4f-9d2e-1b2c3d4e5f60>");
            Assert.Null(guid[LdapPathPart.Protocol]);
            Assert.Equal("<GUID=0e5ab9b6-0a7b-4c4f-9d2e-1b2c3d4e5f60>", guid[LdapPathPart.ObjectName]);
            Assert.Null(guid[LdapPathPart.Fqdn]);

            Assert.Equal("(Group flag=80000004 Security DomainLocal)", ADUtility.GetGroupTypeDesc(0x80000004L));
        }

        [Fact]
        public void DistinguishedNameRules()
        {
            // an escaped comma and a quoted comma are part of the RDN
            Assert.Equal("CN=Users,DC=a,DC=b", ADUtility.GetParentDN(@"CN=Smith\, John,CN=Users,DC=a,DC=b"));
            Assert.Equal("DC=a", ADUtility.GetParentDN("CN=\"x,y\",DC=a"));
            Assert.Equal(string.Empty, ADUtility.GetParentDN("DC=a,"));
            Assert.Null(ADUtility.GetParentDN("DC=test"));

            // without DC= the server part of a path is taken as the domain
            Assert.Equal("dc1.taldano.test", ADUtility.DomainFromDN("DC1.Taldano.Test/CN=Users"));
            Assert.Throws<ApplicationException>(() => ADUtility.DomainFromDN("CN=Users"));

            // an escaped slash does not end the server part
            Assert.Equal(@"CN=a\/b,DC=x", ADUtility.EscapeForLdapPath("CN=a/b,DC=x"));
            var escaped = ADUtility.ParseLdapPath(@"LDAP://dc1/CN=a\/b,DC=x");
            Assert.Equal("dc1", escaped[LdapPathPart.Server]);
            Assert.Equal("CN=a/b,DC=x", escaped[LdapPathPart.ObjectName]);
            Assert.Null(ADUtility.ParseLdapPath(""));
        }

        [Fact]
        public void GroupTypeRules()
        {
            Assert.True(ADUtility.IsSecurityGroup(unchecked((int)0x80000002)));
            Assert.False(ADUtility.IsSecurityGroup(0x8));
            Assert.True(ADUtility.IsDomainLocalGroup(0x4));
            Assert.False(ADUtility.IsDomainLocalGroup(0x2));
            Assert.Equal("(Group flag=2 Distribution Global)", ADUtility.GetGroupTypeDesc(0x2));
            Assert.Equal("(Group flag=8 Distribution Universal)", ADUtility.GetGroupTypeDesc(0x8));
        }

        [Fact]
        public void ServerDownIsLogonFailureUnknownAuthOrServerNotOperational()
        {
            Assert.True(ADUtility.IsServerDown(new COMException("logon", unchecked((int)0x8007052E))));
            Assert.True(ADUtility.IsServerDown(new COMException("auth", unchecked((int)0x8007202A))));
            Assert.True(ADUtility.IsServerDown(new COMException("down", unchecked((int)0x8007203A))));
            Assert.False(ADUtility.IsServerDown(new COMException("no such object", unchecked((int)0x80072030))));
        }

        [Fact]
        public void DirectorySearcherTimeoutFollowsContextAndBounds()
        {
            ProxyOperationContext.Current.SetExpiryTimeout(0);
            try
            {
                // an unbounded context is capped at the largest timeout ADSI takes
                Assert.Equal(TimeSpan.FromSeconds(0x7fffffff), ADUtility.GetDirectorySearcher(null).ClientTimeout);

                Settings.SetInt("AD.ClientTimeoutMax", 30);
                Assert.Equal(TimeSpan.FromSeconds(30), ADUtility.GetDirectorySearcher(null).ClientTimeout);

                // a context about to expire still gets at least the minimum
                ProxyOperationContext.Current.SetExpiryTimeout(2);
                Settings.SetInt("AD.ClientTimeoutMin", 10);
                Assert.Equal(TimeSpan.FromSeconds(10), ADUtility.GetDirectorySearcher(null).ClientTimeout);

                Settings.SetInt("AD.ClientTimeoutMin", -1);
                Assert.InRange(ADUtility.GetDirectorySearcher(null).ClientTimeout.TotalSeconds, 1, 2);
            }
            finally
            {
                ProxyOperationContext.Current.SetExpiryTimeout(0);
            }
        }
    }
}
