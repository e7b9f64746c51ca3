using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using TaldaNo.Connector.Core.Data;
using TaldaNo.Connector.Core.Interfaces;

namespace TaldaNo.Connector.Core.Tests
{
    /// <summary>
    /// The far side of ConnectorEventNotifier for the tests: an ICoreService on loopback that keeps each post.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class CoreServiceRecorder : ICoreService, IDisposable
    {
        private readonly ServiceHost m_host;
        public readonly List<List<DataEntity>> Posts = new List<List<DataEntity>>();
        public readonly string Url;

        public CoreServiceRecorder()
        {
            Url = "http://127.0.0.1:" + FreePort() + "/";
            m_host = new ServiceHost(this);
            m_host.AddServiceEndpoint(typeof(ICoreService), new BasicHttpBinding(), Url);
            m_host.Open();
        }

        public void PostEvent(List<DataEntity> events)
        {
            lock (Posts)
            {
                Posts.Add(events);
            }
        }

        public void Dispose()
        {
            m_host.Close();
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
