using System;
using System.Collections.Generic;
using System.Diagnostics;
using Quartz;
using Quartz.Impl;
using System.ServiceModel;
using log4net;
using ZENMEZO.ServiceModel.Service;
using System.IO;
using System.Reflection;
using TaldaNo.Connector.Core;
using TaldaNo.Connector.Core.Interfaces;
using ZENMEZO.Core.Helpers.Quartz;
using System.Threading;
using System.Globalization;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using TaldaNo.Connector.Rpc;
using System.Net;
using System.Linq;
using System.Net.Sockets;
using TaldaNo.Connector.Core.Library;
using System.Runtime.Serialization;
using PriveVik.Properties;

namespace PriveVik
{


    public class ProxyInfo
    {

            public string Spn { get; set; }

            public string Uri { get; set; }

            public static ProxyInfo Create(string uri, string spn)
            {
                return new ProxyInfo()
                {
                    Uri = uri,
                    Spn = spn
                };  
            } 

    }

    public static class InternalProxyClient
    {
        private static readonly ILog s_logger = LogManager.GetLogger("InternalProxyClient");


        private const string PROXY_LOCATOR_ATTR = "zenmezo.proxyUri";
        private const string PROXY_CONTAINER_ATTR = "zenmezo.proxyScp";

        private const string PROXY_CONTAINER_SYSID_ATTR = "zenmezo.proxySysId";

        // Need to parse this attribute and get the spn from it. See below
        private const string PROXY_CONTAINER_PROXY_SPN_ATTR = "zenmezo.proxySPN";

        #region ExecuteCall 
        public static AuthorizedActionResult ExecuteCall<T>(Func<T, AuthorizedActionResult> action) where T : class, IPingable
        {
            return ExecuteCall<T>(action, null);
        }

        public static AuthorizedActionResult ExecuteCall<T>(string proxyid, Func<T, AuthorizedActionResult> action, WindowsIdentity impersonate) where T : class, IPingable
        {

            return ExecuteCall<T>(action, impersonate);

        }

        private static AuthorizedActionResult ExecuteCall<T>(Func<T, AuthorizedActionResult> action, WindowsIdentity impersonate) where T : class, IPingable
        {
            s_logger.Debug("ExecuteCall");
            AuthorizedActionResult actionResult;

            WindowsImpersonationContext newcontext = null;
            IEnumerable<ProxyInfo> proxyInfos = GetProxyUris().ToList();
            if (impersonate != null)
            {
                newcontext = impersonate.Impersonate();
            }

            try
            {
                actionResult = RunChannelAction(proxyInfos, action);
            }
            finally
            {
                if (newcontext != null)
                {
                    newcontext.Undo();
                }
            }

            return actionResult;
        }
        #endregion



        public static IEnumerable<ProxyInfo> GetProxyUris()
        {
            s_logger.Debug("GetProxyUris");
            var proxyUris = new List<string>();
            List<ProxyInfo> proxyInfos = new List<ProxyInfo>();
            var searchAttrValue = string.Format("{0}:true", PROXY_CONTAINER_ATTR);
            var foundScp = false;
            var currentSite = GetCurrentSite();
            var searchFilter = string.Format("(&(objectCategory=serviceConnectionPoint)(keywords={0}))", searchAttrValue);

            s_logger.Debug("Start Search");
            foreach (var result in ADHelper.SearchForMultiple(searchFilter, new[] { "distinguishedName", "keywords" }))
            {
                s_logger.Debug("In Search Loop");

                //Check if parent of SCP is disabled or not.
                try
                {
                    var adEntry = result.GetDirectoryEntry();
                    var parent = adEntry.Parent;
                    var userAccountControl = (UserAccountControl)parent.Properties["userAccountControl"].Value;
                    if (userAccountControl.HasFlag(UserAccountControl.ADS_UF_ACCOUNTDISABLE))
                    {
                        continue;
                    }
                }
                catch (Exception e)
                {
                    s_logger.ErrorFormat("Failed to get computer's UserAccountControl property. Exception: {0}", e);                   
                }

                var serviceSPN = ReadMultiCrammedIdentity(result, "keywords", PROXY_CONTAINER_PROXY_SPN_ATTR).FirstOrDefault();
                var uris = GetProxyUrisFromScp(result).Where(u => !proxyUris.Contains(u)).ToList();
                proxyUris.AddRange(uris);


                if (!GetSitesFromURIs(uris).Contains(currentSite))
                {
                    proxyInfos.AddRange(uris.Select(uri => ProxyInfo.Create(uri, serviceSPN)));

                }
                else
                {
                    foreach (var uri in uris)
                    {
                        
                        yield return ProxyInfo.Create(uri,serviceSPN); 
                    }

                }

                foundScp = true;
            }

            if (!foundScp)
            {
                throw new ProxyScpNotFoundException(Resources.ERROR_PROXY_SCP_NOT_FOUND);
            }

            foreach (var proxyinfo in proxyInfos)
            {
                
 
                    yield return proxyinfo;
                

            }

        }

        private static IEnumerable<string> GetProxyUrisFromScp(SearchResult result)
        {
            s_logger.Debug("GetProxyUrisFromScp");
            IEnumerable<string> adServiceConnectionPoint;
            try
            {
                s_logger.DebugFormat("Get proxy URI from scp: {0}", result.Path);
                adServiceConnectionPoint = ReadMultiCrammedIdentity(result, "keywords", PROXY_LOCATOR_ATTR);
                var count = adServiceConnectionPoint.Count();
                s_logger.Info("GetProxyUrisFromScp count " + count);
                foreach (var item in adServiceConnectionPoint)
                {
                    
                s_logger.Info(item);
                }
            }

            
            catch (Exception ex)
            {
                s_logger.WarnFormat("Failed to get proxy URI: {0}", ex);
                adServiceConnectionPoint = Enumerable.Empty<string>();
            }

            return adServiceConnectionPoint;
        }

        #region RunChannelAction
        private static AuthorizedActionResult RunChannelAction<T>(IEnumerable<ProxyInfo> proxyInfos, Func<T, AuthorizedActionResult> actionFunc)
            where T : class, IPingable
        {
           
            AuthorizedActionResult result = null;
            

            foreach (var proxyInfo in proxyInfos)
            {


                try
                {
                    AuthorizedActionResult temp = null;
                    WcfClient.SecureTcpRpcWithServicePrincipalName(proxyInfo.Uri, proxyInfo.Spn, (T channel) => { temp = actionFunc(channel); });

                    if (temp == null || temp.Code != AuthorizedActionResult.ResultCode.Successful)
                    {
                        if (temp != null) s_logger.Debug ("authorizedActionResult Code:" + temp.Code + ", Message: " +temp.Message);
                        HandleAuthorizedActionResult(temp == null ? AuthorizedActionResult.ResultCode.ActionFailed : temp.Code);
                    }
                    else
                    {
                        result = temp;
                        return result;
                    }
                }
                catch (ProxyClientException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Log.Information("Failed to connect to address {0} with spn {1}.\nDetails: {2}", proxyInfo.Uri, proxyInfo.Spn ?? "null", ex);
                    
                    if (IsExceptionUnexpected(ex, proxyInfos, proxyInfo))
                    {
                        throw new ProxyClientException(ex.Message, ex);
                    }
                }


            }

            return result;
        }
        #endregion
        private static bool IsExceptionUnexpected(Exception ex, IEnumerable<ProxyInfo> proxyInfos, ProxyInfo proxyInfo)
        {

            var endpointNotFoundException = ex as EndpointNotFoundException ?? (ex.InnerException as EndpointNotFoundException);
            if (endpointNotFoundException == null || proxyInfos.Last().Equals(proxyInfo))
            {
                return true;
            }

            s_logger.WarnFormat("Failed to connect to address {0} with spn {1}.\nDetails: {2}", proxyInfo.Uri, proxyInfo.Spn ?? "null", endpointNotFoundException);
            return false;
        }



        public static void HandleAuthorizedActionResult(AuthorizedActionResult.ResultCode result)
        {
            switch (result)
            {
                case AuthorizedActionResult.ResultCode.Successful:
                    break;
                case AuthorizedActionResult.ResultCode.ActionFailed:
                    throw new Exception("ActionFailed:Failed to perform the action.");


                case AuthorizedActionResult.ResultCode.AccessDenied:
                    throw new Exception("AccessDenied:Permission is denied to perform this action.");


                case AuthorizedActionResult.ResultCode.UnknownFailure:
                    throw new Exception("UnknownFailure:Error occurred in the Cloud Service.");


                case AuthorizedActionResult.ResultCode.UnknownCustomerId:
                    throw new Exception("UnknownCustomerId:Error occurred in the Cloud Service.");


                case AuthorizedActionResult.ResultCode.CommunicationFailure:
                    throw new Exception("CommunicationFailure:Error occurred in the Cloud Service.");


                case AuthorizedActionResult.ResultCode.OperationTimeout:
                    throw new Exception("OperationTimeout:Error occurred in the Cloud Service.");
            }
        }

        private static List<string> ReadMultiCrammedIdentity(SearchResult adComputer, string attributeName, string crammedAttributeName)
        {
            s_logger.Debug("ReadMultiCrammedIdentity");
            var identities = new List<string>();
            if (adComputer.Properties.Contains(attributeName))
            {
                var attributeList = new List<string>();
                if (adComputer.Properties[attributeName].Count >= 2)
                {
                    var attributeValues = adComputer.Properties[attributeName];
                    if (attributeValues != null)
                    {
                        attributeList.AddRange(attributeValues.OfType<string>());
                    }
                }
                else
                {
                    var attributeValue = (string)adComputer.Properties[attributeName][0];
                    if (attributeValue != null)
                        attributeList.Add(attributeValue);
                }

                var identityPrefix = string.Format("{0}:", crammedAttributeName);
                foreach (var attribute in attributeList)
                {
                    if (attribute.StartsWith(identityPrefix))
                    {
                        identities.Add(attribute.Replace(identityPrefix, string.Empty).Trim());
                    }
                }
            }
            foreach (string identity in identities)
            {
                s_logger.Debug("ReadMultiCrammedIdentity Items " + identity);
            }
            return identities;
        }

        /// <summary>
        /// Function to get the site names for the addresses of a host.
        /// </summary>
        private static List<string> GetSites(string hostname)
        {
            IPHostEntry hostEntry = Dns.GetHostEntry(hostname);

            //Get site name for a list of IP addresses in a server
            if (hostEntry.AddressList.Length == 0)
            {
                return null;
            }



            //Convert the IP addresses obtained to SOCKADDR structure  
            var resultList = new List<string>();
            var winsockSockAddrList = new List<WinsockSockAddr>();
            var ptrSiteNames = IntPtr.Zero;
            var ptrDomainControllerPtr = IntPtr.Zero;
            try
            {
                winsockSockAddrList.AddRange(hostEntry.AddressList.Select(addr => new WinsockSockAddr(addr)));
                var socketAddresses = winsockSockAddrList.Select(s => s.GetSockAddr()).ToArray();


                var err = NativeMethods.DsGetDcName(null, null, IntPtr.Zero, null,
                    0, out ptrDomainControllerPtr);

                if (err == 0)
                {
                    var domainControllerInfo =
                        (NativeMethods.DomainControllerInfo)Marshal.PtrToStructure(ptrDomainControllerPtr,
                            typeof(NativeMethods.DomainControllerInfo));

                    err = NativeMethods.DsAddressToSiteNames(domainControllerInfo.m_domainControllerName,
                        socketAddresses.Length, socketAddresses, out ptrSiteNames);

                    if (err == 0)
                    {
                        resultList.AddRange(socketAddresses.Select((t, i) =>
                            new IntPtr(ptrSiteNames.ToInt64() + (IntPtr.Size * i))).Select(ptr => Marshal.ReadIntPtr(ptr)).Where(ip => ip != IntPtr.Zero).Select(ip=>Marshal.PtrToStringAuto(ip)));
                    }

                    return resultList;
                }

            }

            finally
            {
                if (ptrDomainControllerPtr != IntPtr.Zero)
                {
                    NativeMethods.NetApiBufferFree(ptrDomainControllerPtr);
                }

                winsockSockAddrList.ForEach(s => { s.Close(); });

                if (ptrSiteNames != IntPtr.Zero)
                {
                    NativeMethods.NetApiBufferFree(ptrSiteNames);
                }
            }

            return resultList;
        }



        private static List<String> GetSitesFromURIs(IEnumerable<string> uris)
        {
            return uris.Select(uri =>
            {
                try
                {
                    return new Uri(uri).Host;
                }
                catch (Exception ex)
                {
                    s_logger.DebugFormat("Failed to parse hostname for {0}. Exception: {1}", uri, ex);
                    return null;
                }
            })
            .Where(hostname => hostname != null)
            .Distinct()
            .SelectMany(hostname =>
            {
                try
                {
                    return GetSites(hostname) ?? Enumerable.Empty<string>();
                }
                catch (Exception ex)
                {
                    s_logger.DebugFormat("Failed to get site infomation for {0}. Exception: {1}", hostname, ex);
                    return Enumerable.Empty<string>();
                }
            }).Distinct().ToList();
        }
        /// <summary>
        /// Function to get the site name for the server that we are currently on. 
        /// </summary>
        public static string GetCurrentSite()
        {
            
            s_logger.Debug("GetCurrentSite");
            string siteName = null;
            IntPtr ptrSiteName = IntPtr.Zero;
            try
            {
                if (NativeMethods.DsGetSiteName(null, out ptrSiteName) == 0)
                {
                    siteName = Marshal.PtrToStringAuto(ptrSiteName);
                }
            }
            finally
            {
                if (ptrSiteName != IntPtr.Zero)
                {
                    NativeMethods.NetApiBufferFree(ptrSiteName);
                }
            }

            
            s_logger.Debug("GetCurrentSite returning " + siteName);
            return siteName;
        }



        private class WinsockSockAddr
        {
            private const short AF_INET = 2;
            private const short AF_INET6 = 23;

            private object m_addr;
            private GCHandle m_pinAddr;
            private IntPtr m_pinnedSockAddr;
            private readonly int m_size;


            public WinsockSockAddr(IPAddress source)
            {

                var temp4 = new NativeMethods.SockAddrIn();
                var temp6 = new NativeMethods.SockAddrIn6();
                m_pinnedSockAddr = IntPtr.Zero;

                if (source.AddressFamily == AddressFamily.InterNetwork)
                {
                    var addressBytes = source.GetAddressBytes();

                    temp4.m_family = AF_INET;
                    temp4.m_port = IPAddress.HostToNetworkOrder((short)0);
                    temp4.m_addr0 = addressBytes[0];
                    temp4.m_addr1 = addressBytes[1];
                    temp4.m_addr2 = addressBytes[2];
                    temp4.m_addr3 = addressBytes[3];
                    temp4.m_nothing = 0;

                    m_addr = temp4;
                    m_size = Marshal.SizeOf(temp4);
                }
                else if (source.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    var addressBytes = source.GetAddressBytes();

                    temp6.m_family = AF_INET6;
                    temp6.m_port = IPAddress.HostToNetworkOrder((short)0);
                    temp6.m_flowInfo = 0;
                    temp6.m_addr0 = addressBytes[0];
                    temp6.m_addr1 = addressBytes[1];
                    temp6.m_addr2 = addressBytes[2];
                    temp6.m_addr3 = addressBytes[3];
                    temp6.m_addr4 = addressBytes[4];
                    temp6.m_addr5 = addressBytes[5];
                    temp6.m_addr6 = addressBytes[6];
                    temp6.m_addr7 = addressBytes[7];
                    temp6.m_addr8 = addressBytes[8];
                    temp6.m_addr9 = addressBytes[9];
                    temp6.m_addr10 = addressBytes[10];
                    temp6.m_addr11 = addressBytes[11];
                    temp6.m_addr12 = addressBytes[12];
                    temp6.m_addr13 = addressBytes[13];
                    temp6.m_addr14 = addressBytes[14];
                    temp6.m_addr15 = addressBytes[15];
                    temp6.m_scopeID = (int)source.ScopeId;

                    m_addr = temp6;
                    m_size = Marshal.SizeOf(temp6);
                }
                else
                    throw new ArgumentException();

                m_pinAddr = GCHandle.Alloc(m_addr, GCHandleType.Pinned);
                m_pinnedSockAddr = m_pinAddr.AddrOfPinnedObject();
            }


            public void Close()
            {
                if (m_pinAddr.IsAllocated)
                    m_pinAddr.Free();

                m_addr = null;
                m_pinnedSockAddr = IntPtr.Zero;
            }

            ~WinsockSockAddr()
            {
                Close();
            }


            public NativeMethods.SocketAddress GetSockAddr()
            {
                return new NativeMethods.SocketAddress
                {
                    m_sockAddr = m_pinnedSockAddr,
                    m_sockAddrLength = m_size
                };
            }
        }

        private static class NativeMethods
        {
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
            public struct DomainControllerInfo
            {
                public string m_domainControllerName;
                public string m_domainControllerAddress;
                public uint m_domainControllerAddressType;
                public Guid m_domainGuid;
                public string m_domainName;
                public string m_dnsForestName;
                public uint m_flags;
                public string m_dcSiteName;
                public string m_clientSiteName;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct SockAddrIn
            {
                public Int16 m_family;
                public Int16 m_port;

                public Byte m_addr0;
                public Byte m_addr1;
                public Byte m_addr2;
                public Byte m_addr3;

                public Int32 m_nothing;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct SockAddrIn6
            {
                public Int16 m_family;
                public Int16 m_port;
                public Int32 m_flowInfo;

                public Byte m_addr0;
                public Byte m_addr1;
                public Byte m_addr2;
                public Byte m_addr3;
                public Byte m_addr4;
                public Byte m_addr5;
                public Byte m_addr6;
                public Byte m_addr7;
                public Byte m_addr8;
                public Byte m_addr9;
                public Byte m_addr10;
                public Byte m_addr11;
                public Byte m_addr12;
                public Byte m_addr13;
                public Byte m_addr14;
                public Byte m_addr15;

                public Int32 m_scopeID;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct SocketAddress
            {
                public IntPtr m_sockAddr;
                public Int32 m_sockAddrLength;
            }

            [DllImport("netapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern int DsAddressToSiteNames(
                [MarshalAs(UnmanagedType.LPTStr)] String computerName,
                int entryCount,
                SocketAddress[] socketAddresses,
                out IntPtr siteNames);

            [DllImport("Netapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern int DsGetDcName(
                [MarshalAs(UnmanagedType.LPTStr)] String computerName,
                [MarshalAs(UnmanagedType.LPTStr)] String domainName,
                IntPtr domainGuid,
                [MarshalAs(UnmanagedType.LPTStr)] String siteName,
                Int32 flags,
                out IntPtr domainControllerInfo);

            [DllImport("NetApi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
            public static extern int DsGetSiteName(
                [MarshalAs(UnmanagedType.LPTStr)] String computerName,
                out IntPtr siteNameBuffer);

            [DllImport("netapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
            public static extern int NetApiBufferFree(
                IntPtr buffer);
        }

    }

    public class NetworkService
    {
        private Socket listener;
        private log4net.ILog m_logger = LogManager.GetLogger("NetworkService");

        private bool Running = true;
        private int restarted = 0;

        
        public void main()
        {
                   

            IPEndPoint ipLocal = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 5999);
            // Create a TCP/IP socket.
            listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Bind the socket to the local endpoint and listen for incoming connections.
            try
            {

                listener.Bind(ipLocal);
                listener.Listen(64);

                while (Running)
                {
                    m_logger.Debug("NetworkService listener");
                    var client = listener.Accept();

                    var clientThread = new Thread(() =>
                    {

                        handle(client);
                    });
                    clientThread.Start();

                }
            }
            catch (Exception e)
            {
                m_logger.Error("NetworkService main. ERROR:" + e.ToString());
                if (e.ToString().Contains("Only one usage of each socket address") && restarted < 4)
                {
                    restarted++;
                    listener.Close();
                    Thread.Sleep(new TimeSpan(0, 0, 30));
                    main();
                }
                else if (Running)
                    throw;
            }
        }

        public void Close()
        {

            restarted = 0;
            Running = false;
            try
            {
                if (listener != null)
                    listener.Close();
            }
            catch (Exception)
            {
            }


        }

        public void handle(Socket client)
        {
           
            
            try
            {
                m_logger.Debug("NetworkService. handle: called");
                NetworkStream ns = new NetworkStream(client);
                StreamReader sr = new StreamReader(ns);
                StreamWriter sw = new StreamWriter(ns);
                if (sr.ReadLine() == "test")
                {
                    var password = sr.ReadLine();
                    AuthorizedActionResult SResult = null;

                    AuthorizedActionResult cb(IInternalProxy channel)
                    {
                        return SResult = channel.SendDataToConnector(password);
                    }
                    InternalProxyClient.ExecuteCall<IInternalProxy>(cb);

                    m_logger.Debug("NetworkService. handle: data sent to cloud");
                    m_logger.Debug("NetworkService. SResult Code: "+ SResult.Code +" Message: "+SResult.Message);

                    sw.WriteLine("true");
                    sw.Flush();
                }
                else
                {
                    m_logger.Error("NetworkService. ERROR: command sequence incorrect");
                    sw.WriteLine("ERROR");
                    sw.Flush();
                }
            }
            catch (Exception e)
            {
                m_logger.Error("NetworkService. ERROR:" + e.ToString());
            }
            client.Close();
        }
    }

    public class ADPwSyncService : ICSEService
    {
        private readonly ILog m_logger;

        private BackgroundJobManager m_backgroundMgr;

        private Thread m_startThread;
        private CancellationTokenSource m_cancel;
        NetworkService svc;
        protected readonly string monitorPath;
        private bool isMonitorCPWSRunning;

        public ADPwSyncService()
        {


            m_logger = LogManager.GetLogger("ADPwSyncService");
            monitorPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location).Replace("\\ServicePlugins",""), "CSEADPwSyncHelper.exe");


        }

        public void Continue()
        {
        }

        public void Pause()
        {
        }

        public bool PowerEvent(PowerChangeEvent powerEvent)
        {
            return true;
        }

        public void SessionChange(SessionChangeEvent changeEvent, Int32 sessionId)
        {
        }

        private void MonitorCPWS()
        {
            if (isMonitorCPWSRunning)
            {
                return;
            }
            isMonitorCPWSRunning = true;
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-GB");
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-GB");

            try
            {
                m_logger.Debug("MonitorCPWS :- Running");
                string cpwsFolder = "C:\\Windows\\System32\\config\\systemprofile\\AppData\\Local\\ZENMEZO_Education_Systems\\";

                var files = Directory.GetFiles(cpwsFolder, "*.cpws");
                if (files.Count() > 0)
                {
                    m_logger.Info("MonitorCPWS :- Launching Monitor");
                    using (Process process = Process.Start(monitorPath))
                    {
                        process.WaitForExit((int)TimeSpan.FromSeconds(30).TotalMilliseconds);
                    }
                }
            }
            catch (Exception e)
            {
                m_logger.Error("MonitorCPWS Error:- " + e.ToString());
            }

            finally
            {
                isMonitorCPWSRunning = false;
                m_logger.Debug("MonitorCPWS :- Finished");
            }

        }

        public void Start(string[] args)
        {
            if (m_startThread != null)
            {
                m_logger.Debug("ADPwSyncService Start skipped. Service already started");
                return;
            }
            m_logger.Debug("ADPwSyncService Start");

            var scheduler = new StdSchedulerFactory().GetScheduler();

            m_backgroundMgr = new BackgroundJobManager(scheduler, "ADPwSyncServiceJobs", false);
            svc = new NetworkService();
            m_startThread = new Thread(() =>
            {
                svc.main();
            });
            m_startThread.Start();

            m_backgroundMgr.AddInfiniteJob("monitorCPWS", TimeSpan.FromSeconds(30), MonitorCPWS);
            scheduler.Start();




        }

        public void Shutdown()
        {
            Stop();
        }

        public void Stop()
        {
            m_logger.Debug("ADPwSyncService Stop");
            if (svc != null)
            {
                svc.Close();
                svc = null;
            }
            try
            {

                if (m_startThread != null)
                {
                    if (m_startThread.ThreadState == System.Threading.ThreadState.Running)
                    {
                        m_logger.Warn("Trying to stop Socket Listerner...");
                    }

                    m_startThread.Abort();
                    m_startThread = null;


                }
            }
            catch (Exception)
            {
            }
            try
            {
                m_backgroundMgr.Dispose();
                m_backgroundMgr = null;
                m_logger.Debug("Shut down Job Background Manager successfully.");
            }
            catch (Exception e)
            {

                m_logger.Error("Background Manager shut down thrown exception. error = " + e.Message);
            }


        }

        public void WebEvent(WebEvent eventType, object sender, EventArgs args)
        {
        }


    }
    [Serializable]
    public class ProxyClientException : TrinidadException
    {
        public ProxyClientException()
        {
        }
        public ProxyClientException(string message) : base(message) { }
        public ProxyClientException(string message, Exception inner) : base(message, inner) { }



        protected ProxyClientException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }

    [Serializable]
    public class ProxyScpNotFoundException : ProxyClientException
    {
        public ProxyScpNotFoundException()
        {
        }
        public ProxyScpNotFoundException(string message) : base(message) { }
        public ProxyScpNotFoundException(string message, Exception inner) : base(message, inner) { }



        protected ProxyScpNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
