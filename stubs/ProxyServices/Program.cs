// Stand-in for the on-premises proxy (IInternalProxy over net.tcp, with WcfClient's secure binding) and
// the cloud core service (ICoreService over BasicHttpBinding). It prints each call it receives, one line
// each, and answers the proxy calls with the result code given on its command line.
//
//   ProxyServices.exe [--uri net.tcp://127.0.0.1:9521/OnPremRpc] [--result Successful] [--core-port 9580]
//
// It prints "listening ..." once its hosts are open and runs until stdin closes, SIGTERM or Ctrl+C.
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;
using Newtonsoft.Json;
using TaldaNo.Connector.Core.Data;
using TaldaNo.Connector.Core.Interfaces;

namespace ProxyServices
{
    /// <summary>
    /// The on-premises proxy: prints each password handed to it and answers with a fixed result code
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class InternalProxy : IInternalProxy
    {
        private readonly AuthorizedActionResult.ResultCode m_result;

        /// <summary>
        /// Create the proxy answering with a result code
        /// </summary>
        public InternalProxy(AuthorizedActionResult.ResultCode result)
        {
            m_result = result;
        }

        /// <summary>
        /// Print the data and answer the result code
        /// </summary>
        public AuthorizedActionResult SendDataToConnector(string data)
        {
            Program.Report("SendDataToConnector: " + data);
            return new AuthorizedActionResult { Code = m_result, Message = "ProxyServices answers " + m_result };
        }
    }

    /// <summary>
    /// The cloud core service: prints each event posted to it as JSON
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class CoreService : ICoreService
    {
        /// <summary>
        /// Print each event, one line each
        /// </summary>
        public void PostEvent(List<DataEntity> events)
        {
            foreach (var entity in events ?? new List<DataEntity>())
            {
                Program.Report("PostEvent: " + JsonConvert.SerializeObject(entity));
            }
        }
    }

    /// <summary>
    /// Hosts the services
    /// </summary>
    public static class Program
    {
        private static readonly object s_outputLock = new object();

        /// <summary>
        /// Print a line and flush it at once, so a reader of a redirected stdout sees it
        /// </summary>
        public static void Report(string line)
        {
            lock (s_outputLock)
            {
                Console.WriteLine(line);
                Console.Out.Flush();
            }
        }

        /// <summary>
        /// Parse the command line, open the hosts and run until stdin closes or a signal comes
        /// </summary>
        public static int Main(string[] args)
        {
            var uri = "net.tcp://127.0.0.1:9521/OnPremRpc";
            var result = AuthorizedActionResult.ResultCode.Successful;
            var corePort = 0;
            for (var i = 0; i < args.Length; i += 2)
            {
                var value = i + 1 < args.Length ? args[i + 1] : null;
                if (args[i] == "--uri" && value != null)
                {
                    uri = value;
                }
                else if (args[i] == "--result" && value != null)
                {
                    result = (AuthorizedActionResult.ResultCode)Enum.Parse(typeof(AuthorizedActionResult.ResultCode), value, true);
                }
                else if (args[i] == "--core-port" && value != null)
                {
                    corePort = int.Parse(value);
                }
                else
                {
                    return Usage(args[i]);
                }
            }

            // the binding of TaldaNo.Connector.Rpc.WcfClient.SecureTcpRpcWithServicePrincipalName
            var binding = new NetTcpBinding(SecurityMode.Transport);
            binding.Security.Transport.ClientCredentialType = TcpClientCredentialType.Windows;
            var proxyHost = new ServiceHost(new InternalProxy(result), new Uri(uri));
            proxyHost.AddServiceEndpoint(typeof(IInternalProxy), binding, "");
            proxyHost.Open();

            ServiceHost coreHost = null;
            var coreUri = string.Format("http://127.0.0.1:{0}/", corePort);
            if (corePort != 0)
            {
                coreHost = new ServiceHost(new CoreService(), new Uri(coreUri));
                coreHost.AddServiceEndpoint(typeof(ICoreService), new BasicHttpBinding(), "");
                coreHost.Open();
            }
            Report(string.Format("listening: proxy {0} answering {1}, core service {2}", uri, result, coreHost == null ? "off" : coreUri));

            WaitForEnd();
            proxyHost.Close(TimeSpan.FromSeconds(2));
            coreHost?.Close(TimeSpan.FromSeconds(2));
            Report("stopped");
            return 0;
        }

        /// <summary>
        /// Print the usage for an unknown argument or one without its value; the exit code to return
        /// </summary>
        private static int Usage(string argument)
        {
            Console.Error.WriteLine("unknown argument or missing value: {0}", argument);
            Console.Error.WriteLine("usage: ProxyServices.exe [--uri net.tcp://127.0.0.1:9521/OnPremRpc] [--result Successful|AccessDenied|...] [--core-port 9580]");
            return 2;
        }

        /// <summary>
        /// Wait until stdin closes, SIGTERM or SIGINT (Ctrl+C)
        /// </summary>
        private static void WaitForEnd()
        {
            var ended = new ManualResetEvent(false);
            var signals = new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) };
            new Thread(() => { while (Console.In.ReadLine() != null) { } ended.Set(); }) { IsBackground = true }.Start();
            new Thread(() => { UnixSignal.WaitAny(signals); ended.Set(); }) { IsBackground = true }.Start();
            ended.WaitOne();
        }
    }
}
