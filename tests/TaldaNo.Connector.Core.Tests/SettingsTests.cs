using System;
using System.Collections.Generic;
using System.Net;
using TaldaNo.Connector.Core.Data;
using TaldaNo.Connector.Core.Library;
using Xunit;

namespace TaldaNo.Connector.Core.Tests
{
    public class SettingsTests
    {
        public SettingsTests()
        {
            TestEnvironment.ClearSettings();
        }

        [Fact]
        public void TypedValuesRoundTripThroughTheRegistry()
        {
            Settings.SetInt("adChangeCheckInterval", 42);
            Settings.ActiveDirectoryDiscoverForeignForests = false;
            Settings.CoreUrl = "http://127.0.0.1:9580/";
            Settings.ActiveDirectoryWhiteListedDomainControllers = new[] { "dc1.taldano.test", "dc2.taldano.test" };
            var guid = Guid.NewGuid();
            Settings.SetGuid("proxyGuid", guid);
            Settings.AutoUpdateSchedule = new byte[] { 0x01, 0xAB, 0xFF };
            Settings.WebProxyPassword = "pa55 word";

            var entity = new DataEntity();
            entity.Set(DomainFields.Fqdn, "taldano.test");
            entity.Set(DomainFields.IsCurrentDomain, true);
            entity.Set(DomainFields.Guid, guid);
            entity.Set(DomainFields.Sid, new System.Security.Principal.SecurityIdentifier("S-1-5-21-1-2-3"));
            entity.Set(DomainControllerFields.LastConnected, new DateTime(2026, 12, 18, 10, 0, 0, DateTimeKind.Utc));
            entity.Set(DomainControllerFields.FunctionalityLevel, DomainControllerFunctionalLevel.DS_BEHAVIOR_WIN2008R2);
            entity.Set(SiteLinkFields.Sites, new List<string> { "hq", "branch" });
            entity.Set(DomainControllerFields.SupportedControl, new[] { "1.2.3" });
            Settings.SetDataEntity("AD.Entity", entity);

            Assert.Equal(42, Settings.ADChangeCheckInterval);
            Assert.False(Settings.ActiveDirectoryDiscoverForeignForests);
            Assert.Equal("http://127.0.0.1:9580/", Settings.CoreUrl);
            Assert.Equal(new[] { "dc1.taldano.test", "dc2.taldano.test" }, Settings.ActiveDirectoryWhiteListedDomainControllers);
            Assert.Equal(guid, Settings.GetGuid("proxyGuid", Guid.Empty));
            Assert.Equal(new byte[] { 0x01, 0xAB, 0xFF }, Settings.AutoUpdateSchedule);
            Assert.Equal("pa55 word", Settings.WebProxyPassword);
            Assert.NotEqual("pa55 word", Settings.GetString("webProxyPassword", null));

            var read = Settings.GetDataEntity("AD.Entity");
            Assert.Equal("taldano.test", read.Get<string>(DomainFields.Fqdn));
            Assert.True(read.Get<bool>(DomainFields.IsCurrentDomain, false));
            Assert.Equal(guid, read.Get<Guid>(DomainFields.Guid, Guid.Empty));
            Assert.Equal("S-1-5-21-1-2-3", read.Get<System.Security.Principal.SecurityIdentifier>(DomainFields.Sid, null).Value);
            Assert.Equal(new DateTime(2026, 12, 18, 10, 0, 0, DateTimeKind.Utc), read.Get(DomainControllerFields.LastConnected, DateTime.MinValue).ToUniversalTime());
            Assert.Equal(DomainControllerFunctionalLevel.DS_BEHAVIOR_WIN2008R2, read.Get<DomainControllerFunctionalLevel>(DomainControllerFields.FunctionalityLevel));
            Assert.Equal(new List<string> { "hq", "branch" }, read.Get<List<string>>(SiteLinkFields.Sites, null));
            Assert.Equal(new[] { "1.2.3" }, read.Get<string[]>(DomainControllerFields.SupportedControl, null));

            var dump = Settings.DumpAllSetttings();
            Assert.Contains("adChangeCheckInterval=42\n", dump);
            Assert.Contains("desiredDomainControllers=dc1.taldano.test|dc2.taldano.test\n", dump);
            Assert.Contains("url=http://127.0.0.1:9580/\n", dump);
        }

        [Fact]
        public void DefaultsAndDeletion()
        {
            Assert.Equal(600, Settings.ADChangeCheckInterval);
            Assert.Null(Settings.GetInt("adChangeCheckInterval"));
            Assert.Empty(Settings.ActiveDirectoryWhiteListedDomainControllers);
            Assert.Equal(Guid.Empty, Settings.GetGuid("proxyGuid", Guid.Empty));
            Assert.Equal("", Settings.WebProxyPassword);
            Assert.Equal(0, Settings.GetDataEntity("AD.Entity").Get("missing", 0));

            Settings.SetGuid("proxyGuid", Guid.Empty);
            Assert.Null(Settings.GetString("proxyGuid", null));
            Settings.SetString("domainName", "TALDANO");
            Settings.SetString("domainName", null);
            Assert.Equal(Environment.UserDomainName, Settings.DomainName);
        }

        [Fact]
        public void WebProxySettingsChooseTheAction()
        {
            string setUri = null, setUser = null, setPassword = null;
            int noProxy = 0, errors = 0;
            Action run = () => Settings.RefreshWebProxySettings(
                (uri, user, password) => { setUri = uri; setUser = user; setPassword = password; },
                () => noProxy++,
                () => errors++);

            run();
            Assert.Equal(1, noProxy);
            Assert.Null(setUri);

            Settings.UseManualWebProxy = true;
            Settings.WebProxyHost = "proxy.taldano.test";
            Settings.WebProxyPort = 3128;
            Settings.WebProxyUsername = "svc";
            Settings.WebProxyPassword = "secret";
            run();
            Assert.Equal("http://proxy.taldano.test:3128", setUri);
            Assert.Equal("svc", setUser);
            Assert.Equal("secret", setPassword);
            Assert.Equal(1, noProxy);

            Settings.WebProxyHost = "bad host";
            run();
            Assert.Equal(1, errors);
            Assert.Equal(2, noProxy);
        }
    }
}
