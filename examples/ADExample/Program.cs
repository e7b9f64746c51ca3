using System;
using System.IO;
using System.Linq;
using log4net.Config;
using TaldaNo.Connector.Core.Library;
using ZENMEZO.Core.Helpers.Log4net;

namespace ADExample
{
    /// <summary>
    /// Shows how a caller uses the connector core: the AD environment, the current site and a directory search.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            XmlConfigurator.Configure(new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log4net.config")));
            CommonAppenderHelper.InitThreadInfo("example");
            var filter = args.Length > 0 ? args[0] : "(&(objectCategory=serviceConnectionPoint)(keywords=zenmezo.proxyScp:true))";
            Console.WriteLine("Current site: {0}", ADUtility.ObtainCurrentSiteName() ?? "(none)");

            foreach (var forest in ADUtility.Environment.GetForests(f => true))
            {
                Console.WriteLine("Forest: {0} (current: {1})", forest.Get<string>(ForestFields.Name), forest.Get(ForestFields.IsCurrentForest, false));
            }
            foreach (var domain in ADUtility.Environment.GetDomains(d => true))
            {
                Console.WriteLine("Domain: {0} ({1})", domain.Get<string>(DomainFields.Fqdn), domain.Get(DomainFields.NetBiosName, "?"));
            }
            foreach (var dc in ADUtility.Environment.GetAvailableDomainControllers(dc => true, null))
            {
                Console.WriteLine("Domain controller: {0} site {1} online {2}", dc.Get<string>(DomainControllerFields.Name),
                    dc.Get(DomainControllerFields.SiteName, "?"), dc.Get(DomainControllerFields.IsOnline, false));
            }

            Console.WriteLine("Search: {0}", filter);
            foreach (var result in ADHelper.SearchForMultiple(filter, new[] { "distinguishedName", "keywords" }))
            {
                Console.WriteLine("  {0}", result.Path);
                foreach (var keyword in result.Properties["keywords"].OfType<string>())
                {
                    Console.WriteLine("    {0}", keyword);
                }
            }

            HealthNotifier.NotifyHealth();
            CustomAppenderBase.FlushAll();
            return 0;
        }
    }
}
