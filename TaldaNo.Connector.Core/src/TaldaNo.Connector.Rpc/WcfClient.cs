using System;
using System.Net.Sockets;
using System.ServiceModel;

namespace TaldaNo.Connector.Rpc
{
    /// <summary>
    /// Calls WCF services
    /// </summary>
    public static class WcfClient
    {
        /// <summary>
        /// Call a service over net.tcp with transport security and Windows credentials, the service
        /// identified by its service principal name
        /// </summary>
        /// <param name="uri">The service's net.tcp address</param>
        /// <param name="spn">The service principal name the service runs under</param>
        /// <param name="action">The calls to make on the channel</param>
        public static void SecureTcpRpcWithServicePrincipalName<T>(string uri, string spn, Action<T> action)
        {
            var binding = new NetTcpBinding(SecurityMode.Transport);
            binding.Security.Transport.ClientCredentialType = TcpClientCredentialType.Windows;
            var address = new EndpointAddress(new Uri(uri), spn == null ? null : EndpointIdentity.CreateSpnIdentity(spn));

            using (var factory = new ChannelFactory<T>(binding, address))
            {
                IClientChannel channel = null;
                try
                {
                    channel = (IClientChannel)factory.CreateChannel();
                    action((T)channel);
                    channel.Close();
                }
                catch (SocketException e)
                {
                    channel?.Abort();
                    throw new EndpointNotFoundException(string.Format("Could not connect to {0}: {1}", uri, e.Message), e);
                }
                catch
                {
                    channel?.Abort();
                    throw;
                }
            }
        }
    }
}
