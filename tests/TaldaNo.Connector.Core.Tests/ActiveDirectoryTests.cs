using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Repository.Hierarchy;
using Newtonsoft.Json;
using TaldaNo.Connector.Core.Data;
using TaldaNo.Connector.Core.Interfaces;
using TaldaNo.Connector.Core.Library;
using Xunit;

namespace TaldaNo.Connector.Core.Tests
{
    /// <summary>
    /// The AD jobs against the Samba DC stand-in (stubs/samba-dc: TALDANO.TEST, dc1.taldano.test; dc2 maps to a dead address).
    /// </summary>
    public class ActiveDirectoryTests : IDisposable
    {
        public const string Domain = "taldano.test";
        public const string ScpFilter = "(&(objectCategory=serviceConnectionPoint)(keywords=zenmezo.proxyScp:true))";
        private readonly Hierarchy m_hierarchy = (Hierarchy)LogManager.GetRepository();
        private readonly MemoryAppender m_memory = new MemoryAppender();

        public ActiveDirectoryTests()
        {
            TestEnvironment.ClearSettings();
            Environment.SetEnvironmentVariable("USERDNSDOMAIN", Domain);
            m_hierarchy.ResetConfiguration();
            BasicConfigurator.Configure(m_hierarchy, m_memory);
        }

        public void Dispose()
        {
            m_hierarchy.ResetConfiguration();
        }

        private bool Logged(string start)
        {
            // discovery goes on in the background after the current forest is cached
            for (int i = 0; i < 100 && !m_memory.GetEvents().Any(e => e.RenderedMessage.StartsWith(start)); i++)
            {
                Thread.Sleep(100);
            }
            return m_memory.GetEvents().Any(e => e.RenderedMessage.StartsWith(start));
        }

        private static string[] Names(System.Collections.Generic.IEnumerable<DataEntity> dcs)
        {
            return dcs.Select(dc => dc.Get<string>(DomainControllerFields.Name)).ToArray();
        }

        [Fact]
        public void LegacyCacheDiscoversTheForestAndAnswersItsQueries()
        {
            var cache = new ADEnvCache();

            var forest = Assert.Single(cache.GetForests(f => true));
            Assert.Equal(Domain, forest.Get<string>(ForestFields.Name));
            Assert.True(forest.Get<bool>(ForestFields.IsCurrentForest));
            Assert.True(forest.Get<bool>(ForestFields.HasSiteInfo));
            Assert.True(Logged("Failed to resolve 'partner.example'"));
            // the order of a link's sites is the directory's, not the seed's
            Assert.True(Logged("Link HQ-BRANCH cost: 50 sites: "));

            var domain = Assert.Single(cache.GetDomains(d => true));
            Assert.Equal("TALDANO", domain.Get<string>(DomainFields.NetBiosName));
            Assert.True(domain.Get<bool>(DomainFields.IsCurrentDomain));
            Assert.Equal("DC=taldano,DC=test", domain.Get<string>(DomainFields.NamingContext));
            Assert.Equal("CN=ForeignSecurityPrincipals,DC=taldano,DC=test", domain.Get<string>(DomainFields.ForeignSecurityPrincipalsContainerDN));
            Assert.Equal(Domain, cache.GetDomain("TALDANO").Get<string>(DomainFields.Fqdn));

            var dc = Assert.Single(cache.GetAvailableDomainControllers(d => true, null));
            Assert.Equal("dc1.taldano.test", dc.Get<string>(DomainControllerFields.Name));
            Assert.True(dc.Get<bool>(DomainControllerFields.IsOnline));
            Assert.True(dc.Get<bool>(DomainControllerFields.IsGC));
            Assert.False(dc.Get<bool>(DomainControllerFields.IsReadOnly));
            Assert.Equal("Default-First-Site-Name", dc.Get<string>(DomainControllerFields.SiteName));
            Assert.NotNull(cache.GetDomainController("DC1.taldano.test"));

            var sid = domain.Get<SecurityIdentifier>(DomainFields.Sid);
            var administrator = new SecurityIdentifier(sid.Value + "-500");
            Assert.Equal(Domain, cache.GetDomainNameFromUserOrComputerSid(administrator));
            Assert.Equal(Domain, cache.GetForestNameFromUserOrComputerSid(administrator));
            Assert.Null(cache.GetDomainNameFromUserOrComputerSid(new SecurityIdentifier("S-1-5-21-9-9-9-500")));
        }

        [Fact]
        public void WhitelistedControllersAndOfflineRetries()
        {
            Settings.ActiveDirectoryWhiteListedDomainControllers = new[] { "dc1.taldano.test", "dc2.taldano.test" };
            var cache = new ADEnvCache();

            Assert.Equal(new[] { "dc1.taldano.test" }, Names(cache.GetAvailableDomainControllers(d => true, null)));
            Assert.True(Logged("Failed to update DC 'dc2.taldano.test' from registry"));

            // a caller that found dc2 down marks it offline: it is offered after the online one, as many as configured
            var dc2 = new DataEntity();
            dc2.Set(DomainControllerFields.Name, "dc2.taldano.test");
            dc2.Set(DomainControllerFields.DomainName, Domain);
            dc2.Set(DomainControllerFields.ForestName, Domain);
            cache.MarkDomainControllerOffline(dc2);
            Assert.Equal(new[] { "dc1.taldano.test", "dc2.taldano.test" }, Names(cache.GetAvailableDomainControllers(d => true, null)));
            Settings.SetInt("AD.DcOfflineRetryCount", 0);
            Assert.Equal(new[] { "dc1.taldano.test" }, Names(cache.GetAvailableDomainControllers(d => true, null)));

            // back online, it comes after the one connected to less recently, unless the caller prefers it
            cache.MarkDomainControllerOnline(dc2);
            Assert.Equal(new[] { "dc1.taldano.test", "dc2.taldano.test" }, Names(cache.GetAvailableDomainControllers(d => true, null)));
            Assert.Equal(new[] { "dc2.taldano.test", "dc1.taldano.test" },
                Names(cache.GetAvailableDomainControllers(d => true, d => d.Get<string>(DomainControllerFields.Name) == "dc2.taldano.test")));
            Assert.Equal(new[] { "dc2.taldano.test" }, Names(cache.GetDomainControllers(d => d.Get(DomainControllerFields.Name, "").StartsWith("dc2"))));
        }

        [Fact]
        public void LegacyCacheLearnsTheSiteOfThisComputer()
        {
            Assert.Equal("Default-First-Site-Name", TopologyScenario.SiteOfANewLegacyCache());
        }

        [Fact]
        public void ComputerSidIsTheObjectSidOfThisComputersAccount()
        {
            var host = Dns.GetHostName().Split('.')[0].ToUpperInvariant();
            var account = host.Substring(0, Math.Min(15, host.Length)) + "$";
            var found = Assert.Single(ADHelper.SearchForMultiple("(sAMAccountName=" + account + ")", new[] { "objectSid" }, Domain));
            Environment.SetEnvironmentVariable("USERDOMAIN", "TALDANO");
            try
            {
                Assert.Equal(new SecurityIdentifier((byte[])found.Properties["objectSid"][0], 0).Value, Account.GetComputerSid());
                Assert.Equal(1332, Assert.Throws<Win32Exception>(() => Account.LookupAccountName(null, @"TALDANO\nobody")).NativeErrorCode);
            }
            finally
            {
                Environment.SetEnvironmentVariable("USERDOMAIN", null);
            }
            Assert.Null(Account.TryGetComputerSid());
        }

        [Fact]
        public void TopologyManagerSavesLoadsAndRediscovers()
        {
            var store = Path.Combine(Path.GetTempPath(), "taldano-topology-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(store);
            Settings.SetBool("AD.UseLegacyADEnvCache", false);
            Settings.SetString("MonitorStoreFolderPath", store);
            var file = string.Format(@"{0}\{1}\{2}", store, "Zalmevik.Cloud.Proxy.ADTopologyFinder", "EnvironmentInfo.txt");

            // each scenario is a fresh start of the program (the finder keeps the last topology in statics)
            var discovered = TopologyScenario.Run();
            Assert.Equal(new[] { "dc1.taldano.test" }, discovered.Controllers);
            Assert.Equal(Domain, discovered.Forests[0]);
            Assert.Equal("TALDANO", discovered.NetBiosName);
            var saved = JsonConvert.DeserializeObject<EnvironmentInfo>(File.ReadAllText(file));
            Assert.Equal(Domain, saved.CurrentForest);
            Assert.Equal("Default-First-Site-Name", saved.CurrentSite);
            Assert.Contains(saved.Forests[0].Links, link => link.Name.Contains("HQ-BRANCH") && link.Cost == 50);

            // a fresh saved topology is loaded, not discovered: a controller only the file names is taken, and is offline
            var controllers = saved.Forests[0].Domains[0].Controllers;
            controllers.Add(new ControllerInfo { Name = "dc2.taldano.test", WhiteListed = true, SiteName = "Branch-Site" });
            File.WriteAllText(file, JsonConvert.SerializeObject(saved));
            var loaded = TopologyScenario.Run();
            Assert.Equal(new[] { "dc1.taldano.test", "dc2.taldano.test" }, loaded.Controllers);
            Assert.Equal(new[] { true, false }, loaded.Online);

            // a stale one is discovered again
            saved.CurrentDtUtc = DateTime.UtcNow.AddMinutes(-10);
            File.WriteAllText(file, JsonConvert.SerializeObject(saved));
            Settings.SetInt("AD.StaleEnvironmentInfoThreadholdInMinutes", 5);
            Assert.Equal(new[] { "dc1.taldano.test" }, TopologyScenario.Run().Controllers);
            Assert.True(JsonConvert.DeserializeObject<EnvironmentInfo>(File.ReadAllText(file)).CurrentDtUtc > DateTime.UtcNow.AddMinutes(-1));
        }

        [Fact]
        public void DirectorySearchOnTheGlobalCatalogAndInTheDomain()
        {
            Assert.Equal(Domain, ADHelper.GetCurrentDomainName());

            var attributes = new[] { "distinguishedName", "keywords" };
            var onGc = ADHelper.SearchForMultiple(ScpFilter, attributes).ToList();
            Assert.Equal(3, onGc.Count);
            Assert.All(onGc, r => Assert.StartsWith("GC://dc1.taldano.test/CN=ZenmezoProxy", r.Path));

            // searching the domains as well finds each SCP twice; the results are made distinct by objectGUID
            Settings.SetBool("searchGCOnly", false);
            var both = ADHelper.SearchForMultiple(ScpFilter, attributes).ToList();
            Assert.Equal(3, both.Count);
            Assert.All(both, r => Assert.StartsWith("LDAP://dc1.taldano.test/", r.Path));

            var inDomain = ADHelper.SearchForMultiple(ScpFilter, attributes, Domain).ToList();
            Assert.Equal(3, inDomain.Count);
            Assert.All(inDomain, r => Assert.StartsWith("LDAP://", r.Path));

            var underProxy1 = Assert.Single(ADHelper.SearchForMultiple(ScpFilter, attributes, "CN=PROXY1,CN=Computers,DC=taldano,DC=test"));
            Assert.Contains("zenmezo.proxyUri:net.tcp://127.0.0.3:9521/OnPremRpc", underProxy1.Properties["keywords"].OfType<string>());
            Assert.Empty(ADHelper.SearchForMultiple(ScpFilter, attributes, "CN=Users,DC=taldano,DC=test"));
        }

        [Fact]
        public void SiteNameFromSettingOrComputerAndServerDown()
        {
            Settings.SetString("AD.SiteName", "Branch-Site");
            Assert.Equal("Branch-Site", ADUtility.ObtainCurrentSiteName());
            Assert.Equal("Branch-Site", ADUtility.GetCurrentSiteName());
            Settings.SetString("AD.SiteName", null);
            Assert.Equal("Default-First-Site-Name", ADUtility.ObtainCurrentSiteName());
        }
    }

    /// <summary>
    /// Runs the topology manager in an AppDomain of its own, as a fresh start of the program would.
    /// </summary>
    public class TopologyScenario : MarshalByRefObject
    {
        [Serializable]
        public class Result
        {
            public string[] Forests;
            public string[] Controllers;
            public bool[] Online;
            public string NetBiosName;
        }

        public static Result Run()
        {
            return InNewDomain(scenario => scenario.RunHere(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")));
        }

        /// <summary>
        /// The site ADUtility knows once a fresh start has created the legacy cache.
        /// </summary>
        public static string SiteOfANewLegacyCache()
        {
            return InNewDomain(scenario => scenario.SiteOfANewLegacyCacheHere(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")));
        }

        private static T InNewDomain<T>(Func<TopologyScenario, T> run)
        {
            // Mono keeps registry writes in memory for a while: put them on disk for the new domain to read
            Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\ZENMEZO\Trinidad\Cloud").Flush();
            var domain = AppDomain.CreateDomain("topology-" + Guid.NewGuid().ToString("N"), null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                return run((TopologyScenario)domain.CreateInstanceAndUnwrap(typeof(TopologyScenario).Assembly.FullName, typeof(TopologyScenario).FullName));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        public string SiteOfANewLegacyCacheHere(string registryPath)
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registryPath);
            new ADEnvCache();
            return ADUtility.GetCurrentSiteName();
        }

        public Result RunHere(string registryPath)
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registryPath);
            var manager = new ADEnvManager();
            var controllers = manager.GetDomainControllers(d => true).OrderBy(d => d.Get<string>(DomainControllerFields.Name)).ToList();
            return new Result
            {
                Forests = manager.GetForests(f => true).Select(f => f.Get<string>(ForestFields.Name)).ToArray(),
                Controllers = controllers.Select(d => d.Get<string>(DomainControllerFields.Name)).ToArray(),
                Online = controllers.Select(d => d.Get(DomainControllerFields.IsOnline, false)).ToArray(),
                NetBiosName = manager.GetDomain(ActiveDirectoryTests.Domain).Get<string>(DomainFields.NetBiosName)
            };
        }
    }
}
