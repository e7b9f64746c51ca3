using System;
using System.Collections.Generic;
using System.ServiceModel;
using TaldaNo.Connector.Core.Interfaces;

namespace TaldaNo.Connector.Core.Tests
{
    /// <summary>
    /// The far side of InternalProxyClient for the tests: an IInternalProxy on net.tcp, with the binding WcfClient uses,
    /// that keeps what it is sent and answers a given result code.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class ProxyRecorder : IInternalProxy, IDisposable
    {
        private readonly ServiceHost m_host;
        private readonly AuthorizedActionResult.ResultCode m_answer;
        public readonly List<string> Received = new List<string>();

        public ProxyRecorder(string uri, AuthorizedActionResult.ResultCode answer = AuthorizedActionResult.ResultCode.Successful)
        {
            m_answer = answer;
            var binding = new NetTcpBinding(SecurityMode.Transport);
            binding.Security.Transport.ClientCredentialType = TcpClientCredentialType.Windows;
            m_host = new ServiceHost(this);
            m_host.AddServiceEndpoint(typeof(IInternalProxy), binding, uri);
            m_host.Open();
        }

        public AuthorizedActionResult SendDataToConnector(string data)
        {
            lock (Received)
            {
                Received.Add(data);
            }
            return new AuthorizedActionResult { Code = m_answer, Message = m_answer.ToString() };
        }

        public void Dispose()
        {
            m_host.Close();
        }
    }
}
