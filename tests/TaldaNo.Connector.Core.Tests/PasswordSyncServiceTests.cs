using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Repository.Hierarchy;
using PriveVik;
using TaldaNo.Connector.Core.Data;
using TaldaNo.Connector.Core.Interfaces;
using TaldaNo.Connector.Core.Library;
using TaldaNo.Connector.Core.Net;
using Xunit;
using ZENMEZO.ServiceModel.Service;

namespace TaldaNo.Connector.Core.Tests
{
    /// <summary>
    /// The password-sync plug-in as the service host starts it, against the Samba DC stand-in and a proxy on loopback.
    /// </summary>
    public class PasswordSyncServiceTests : IDisposable
    {
        private const string CpwsFolder = @"C:\Windows\System32\config\systemprofile\AppData\Local\ZENMEZO_Education_Systems\";
        private const string Proxy1Uri = "net.tcp://127.0.0.3:9521/OnPremRpc";
        private const string Proxy2Uri = "net.tcp://127.0.0.1:9522/OnPremRpc";
        private const string Proxy3Uri = "net.tcp://127.0.0.1:9523/OnPremRpc";
        private readonly Hierarchy m_hierarchy = (Hierarchy)LogManager.GetRepository();
        private readonly MemoryAppender m_memory = new MemoryAppender();
        private readonly ICSEService m_service;

        public PasswordSyncServiceTests()
        {
            TestEnvironment.ClearSettings();
            Environment.SetEnvironmentVariable("USERDNSDOMAIN", ActiveDirectoryTests.Domain);
            m_hierarchy.ResetConfiguration();
            BasicConfigurator.Configure(m_hierarchy, m_memory);
            if (Directory.Exists(CpwsFolder))
            {
                Directory.Delete(CpwsFolder, true);
            }
            File.Delete("CSEADPwSyncHelper.log");

            // as the host does: every ICSEService of the plug-in assembly
            var plugin = typeof(ADPwSyncService).Assembly;
            m_service = plugin.GetExportedTypes().Where(t => typeof(ICSEService).IsAssignableFrom(t)).Select(t => (ICSEService)Activator.CreateInstance(t)).Single();
        }

        public void Dispose()
        {
            m_service.Stop();
            m_hierarchy.ResetConfiguration();
        }

        private static string Send(string text)
        {
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, 5999);
                var stream = client.GetStream();
                var writer = new StreamWriter(stream);
                writer.Write(text);
                writer.Flush();
                return new StreamReader(stream).ReadLine();
            }
        }

        private static bool Listening()
        {
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, 5999);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private static void WaitFor(Func<bool> condition, int seconds)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(seconds))
            {
                Thread.Sleep(100);
            }
        }

        private string[] Errors()
        {
            return m_memory.GetEvents().Where(e => e.Level >= log4net.Core.Level.Error).Select(e => e.RenderedMessage).ToArray();
        }

        [Fact]
        public void StartListensAndMonitorsStopClosesBoth()
        {
            m_service.Start(new string[0]);
            WaitFor(Listening, 10);
            Assert.True(Listening());
            m_service.Start(new string[0]);
            Assert.Contains(m_memory.GetEvents(), e => e.RenderedMessage == "ADPwSyncService Start skipped. Service already started");
            Assert.Equal("ERROR", Send("hello\n"));

            // the CPWS monitor runs at once: no .cpws file, no helper
            WaitFor(() => m_memory.GetEvents().Any(e => e.RenderedMessage == "MonitorCPWS :- Finished"), 10);
            Assert.False(File.Exists("CSEADPwSyncHelper.log"));

            m_service.Shutdown();
            WaitFor(() => !Listening(), 10);
            Assert.False(Listening());
            Assert.Contains(m_memory.GetEvents(), e => e.RenderedMessage == "Shut down Job Background Manager successfully.");

            // started again with a .cpws file waiting, the helper beside the plug-in runs
            Directory.CreateDirectory(CpwsFolder);
            File.WriteAllText(Path.Combine(CpwsFolder, "user.cpws"), "");
            m_service.Start(new string[0]);
            WaitFor(() => File.Exists("CSEADPwSyncHelper.log"), 20);
            Assert.Contains("user.cpws", File.ReadAllText("CSEADPwSyncHelper.log"));
            WaitFor(Listening, 10);
            Assert.True(Listening());
        }

        [Fact]
        public void ClosingTheListenerEndsMainQuietly()
        {
            var service = new NetworkService();
            Exception escaped = null;
            var thread = new Thread(() =>
            {
                try
                {
                    service.main();
                }
                catch (Exception e)
                {
                    escaped = e;
                }
            });
            thread.Start();
            WaitFor(Listening, 10);
            Assert.True(Listening());

            service.Close();
            Assert.True(thread.Join(TimeSpan.FromSeconds(10)));
            Assert.Null(escaped);
            Assert.False(Listening());
        }

        [Fact]
        public void ProxiesOfThisComputersSiteComeFirst()
        {
            // PROXY3 (127.0.0.1) is in this computer's site, PROXY1 (127.0.0.3/32) in Branch-Site; PROXY2's computer is disabled
            Assert.Equal("Default-First-Site-Name", InternalProxyClient.GetCurrentSite());
            Assert.Equal(new[] { Proxy3Uri, Proxy1Uri }, InternalProxyClient.GetProxyUris().Select(p => p.Uri));
        }

        [Fact]
        public void PasswordIsHandedToTheProxyOfAnEnabledScp()
        {
            // nothing listens on PROXY3's URI, tried first: PROXY1 answers
            using (var disabledProxy = new ProxyRecorder(Proxy2Uri))
            using (var proxy = new ProxyRecorder(Proxy1Uri))
            {
                m_service.Start(new string[0]);
                WaitFor(Listening, 10);
                Assert.Equal("true", Send("test\nS3cret\n"));
                Assert.Equal(new[] { "S3cret" }, proxy.Received);
                Assert.Empty(disabledProxy.Received);
                Assert.Contains(m_memory.GetEvents(), e => e.RenderedMessage.StartsWith("Failed to connect to address " + Proxy3Uri));
            }
        }

        [Fact]
        public void ProxyRefusalAndMissingScpAreReportedWithoutTrue()
        {
            // no proxy listens: the failure of the last one is reported, not swallowed
            Assert.Throws<ProxyClientException>(() => InternalProxyClient.ExecuteCall<IInternalProxy>(channel => channel.SendDataToConnector("S3cret")));

            m_service.Start(new string[0]);
            WaitFor(Listening, 10);
            using (var first = new ProxyRecorder(Proxy3Uri, AuthorizedActionResult.ResultCode.AccessDenied))
            {
                Assert.Null(Send("test\nS3cret\n"));
                Assert.Equal(new[] { "S3cret" }, first.Received);
                Assert.Contains(Errors(), e => e.Contains("AccessDenied:Permission is denied to perform this action."));
            }

            // no domain controller left to search: no SCP
            var dc1 = ADUtility.Environment.GetDomainController("dc1.taldano.test");
            Settings.SetInt("AD.DcOfflineRetrySeconds", 0);
            Settings.SetInt("AD.DcOfflineRetryCount", 0);
            ADUtility.Environment.MarkDomainControllerOffline(dc1);
            try
            {
                Assert.Null(Send("test\nS3cret\n"));
                Assert.Contains(Errors(), e => e.Contains("ProxyScpNotFoundException: " + PriveVikResources.ScpNotFound));
            }
            finally
            {
                ADUtility.Environment.MarkDomainControllerOnline(dc1);
            }
        }

        [Fact]
        public void DomainJoinAndWebProxyThroughTheNativeCalls()
        {
            Environment.SetEnvironmentVariable("USERDOMAIN", "TALDANO");
            Assert.True(ADHelper.IsADIntegrated);
            Environment.SetEnvironmentVariable("USERDOMAIN", null);
            Assert.False(ADHelper.IsADIntegrated);

            Settings.UseManualWebProxy = true;
            Settings.WebProxyHost = "proxy.taldano.test";
            Settings.WebProxyPort = 3128;
            Settings.WebProxyUsername = "svc";
            Settings.WebProxyPassword = "secret";
            Settings.RefreshWebProxySettings();
            Assert.Equal(new Uri("http://proxy.taldano.test:3128/"), ((WebProxy)WebRequest.DefaultWebProxy).Address);
            Assert.Equal("svc", ((NetworkCredential)WebRequest.DefaultWebProxy.Credentials).UserName);
            Assert.Equal("proxy.taldano.test", NetworkProxy.DefaultProxy.Host);
            Assert.Equal(3128, NetworkProxy.DefaultProxy.Port);
            Assert.False(NetworkProxy.DefaultProxy.UseDefaultCredentials);

            Settings.UseManualWebProxy = false;
            Settings.RefreshWebProxySettings();
            Assert.Null(((WebProxy)WebRequest.DefaultWebProxy).Address);
            Assert.Null(NetworkProxy.DefaultProxy);
        }
    }

    /// <summary>
    /// The plug-in's resource strings, read as the plug-in reads them.
    /// </summary>
    public static class PriveVikResources
    {
        public static string ScpNotFound
        {
            get { return new System.Resources.ResourceManager("PriveVik.Properties.Resources", typeof(ADPwSyncService).Assembly).GetString("ERROR_PROXY_SCP_NOT_FOUND"); }
        }
    }
}
