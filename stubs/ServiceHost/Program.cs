// Stand-in for the Windows service host that loads service plug-ins (ZENMEZO.ServiceModel.Service): the
// host's part and no more. It loads the plug-in assembly, creates each public ICSEService implementation
// in it, calls Start with the remaining arguments, waits for SIGTERM or Ctrl+C, then calls Stop on each.
//
//   ServiceHost.exe [plug-in.dll [start arguments...]]   (default: TaldaNo.Connector.Core.dll next to it)
//
// Logging is configured from log4net.config next to the host, when there is one.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Mono.Unix;
using Mono.Unix.Native;
using ZENMEZO.ServiceModel.Service;

namespace ServiceHost
{
    /// <summary>
    /// The host's entry point
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Load the plug-in, start its services, wait for a signal, stop them
        /// </summary>
        public static int Main(string[] args)
        {
            var hostFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var log4netConfig = Path.Combine(hostFolder, "log4net.config");
            if (File.Exists(log4netConfig))
            {
                log4net.Config.XmlConfigurator.Configure(log4net.LogManager.GetRepository(Assembly.GetExecutingAssembly()), new FileInfo(log4netConfig));
            }

            var pluginPath = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(hostFolder, "TaldaNo.Connector.Core.dll"));
            var services = Assembly.LoadFrom(pluginPath).GetExportedTypes()
                .Where(type => typeof(ICSEService).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract)
                .Select(type => (ICSEService)Activator.CreateInstance(type))
                .ToList();
            if (services.Count == 0)
            {
                Console.Error.WriteLine("no ICSEService implementation in {0}", pluginPath);
                return 1;
            }

            var startArgs = args.Skip(1).ToArray();
            foreach (var service in services)
            {
                Console.WriteLine("starting {0}", service.GetType().FullName);
                service.Start(startArgs);
            }
            Console.WriteLine("started; stop with SIGTERM or Ctrl+C");

            var signal = UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });
            Console.WriteLine("{0}: stopping", signal == 0 ? "SIGINT" : "SIGTERM");
            foreach (var service in services)
            {
                service.Stop();
                Console.WriteLine("stopped {0}", service.GetType().FullName);
            }
            return 0;
        }
    }
}
