using System;
using System.Linq;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Repository.Hierarchy;
using TaldaNo.Connector.Core.Library;
using Xunit;

namespace TaldaNo.Connector.Core.Tests
{
    public class HealthEventTests : IDisposable
    {
        private readonly Hierarchy m_hierarchy = (Hierarchy)LogManager.GetRepository();
        private readonly MemoryAppender m_memory = new MemoryAppender();
        private readonly CoreServiceRecorder m_core = new CoreServiceRecorder();

        public HealthEventTests()
        {
            TestEnvironment.ClearSettings();
            m_hierarchy.ResetConfiguration();
            BasicConfigurator.Configure(m_hierarchy, m_memory);
        }

        public void Dispose()
        {
            m_core.Dispose();
            m_hierarchy.ResetConfiguration();
        }

        [Fact]
        public void SiteNameErrorReachesTheCoreServiceOnce()
        {
            Environment.SetEnvironmentVariable("USERDNSDOMAIN", null);

            // the core service is down: the site is still answered (none) and the event waits
            Assert.Null(ADUtility.ObtainCurrentSiteName());

            Settings.CoreUrl = m_core.Url;
            HealthNotifier.NotifyHealth();
            var posted = Assert.Single(Assert.Single(m_core.Posts));
            Assert.Equal("Connector.AD.Health.SiteNameError", posted.Get<string>("EventType"));
            Assert.Equal("_I18N_Connector_AD_Health_SiteNameError", posted.Get<string>("MessageID"));
            Assert.Equal(System.Net.Dns.GetHostName(), posted.Get<string>("MachineName"));
            Assert.Equal(ConnectorEventLevel.Info, posted.Get<ConnectorEventLevel>("Level"));
            Assert.True(Guid.TryParse(posted.Get<string>("Id"), out _));
            Assert.InRange(posted.Get<DateTime>("WhenOccurred").ToUniversalTime(), DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow);

            // inside the interval another one is kept back and the skip is logged
            Assert.Null(ADUtility.ObtainCurrentSiteName());
            HealthNotifier.NotifyHealth();
            Assert.Single(m_core.Posts);
            Assert.Contains(m_memory.GetEvents(), e => e.RenderedMessage.StartsWith("Skip SiteNameErrorEvent notification"));
        }

        [Fact]
        public void NotifierKeepsOneEntryPerRegistrationAndAtMostMax()
        {
            Settings.CoreUrl = m_core.Url;
            var notifier = new ConnectorEventNotifier("TestEvent", 2, TimeSpan.Zero);

            // the first registration is sent at once
            notifier.Register(new ConnectorEvent { MessageID = "first" });
            Assert.Equal("first", Assert.Single(Assert.Single(m_core.Posts)).Get<string>("MessageID"));

            // later ones wait for Notify; a repeated registration id is kept once, past max none are kept
            notifier.Register(new SiteNameErrorEvent());
            notifier.Register(new SiteNameErrorEvent());
            notifier.Register(new ConnectorEvent { MessageID = "second" });
            notifier.Register(new ConnectorEvent { MessageID = "third" });
            Assert.Single(m_core.Posts);
            notifier.Notify();
            Assert.Equal(new[] { "_I18N_Connector_AD_Health_SiteNameError", "second" },
                m_core.Posts[1].Select(e => e.Get<string>("MessageID")).ToArray());

            notifier.Notify();
            Assert.Equal(2, m_core.Posts.Count);
            Assert.Contains(m_memory.GetEvents(), e => e.RenderedMessage == "No TestEvent to be notified");
        }

        [Fact]
        public void UnreachableCoreServiceIsLoggedAndTheEventsWait()
        {
            var notifier = new ConnectorEventNotifier("TestEvent", 5, TimeSpan.FromHours(1));
            Settings.CoreUrl = "http://127.0.0.1:" + CoreServiceRecorder.FreePort() + "/";
            notifier.Register(new ConnectorEvent { MessageID = "waiting" });
            Assert.Contains(m_memory.GetEvents(), e => e.RenderedMessage.StartsWith("Failed to notify TestEvent to the core service"));

            Settings.CoreUrl = m_core.Url;
            notifier.Notify();
            Assert.Equal("waiting", Assert.Single(Assert.Single(m_core.Posts)).Get<string>("MessageID"));
        }
    }
}
