namespace TaldaNo.Connector.Core.Net
{
    /// <summary>
    /// The web proxy the connector's own connections go through
    /// </summary>
    public static class NetworkProxy
    {
        /// <summary>
        /// How a proxy is found
        /// </summary>
        public enum ProxyMode
        {
            /// <summary>The proxy is given by host and port</summary>
            ProxyUri
        }

        /// <summary>
        /// A web proxy
        /// </summary>
        public class ProxyInfo
        {
            /// <summary>The proxy's host</summary>
            public string Host { get; set; }
            /// <summary>The proxy's port</summary>
            public int Port { get; set; }
            /// <summary>How the proxy is found</summary>
            public ProxyMode Mode { get; set; }
            /// <summary>The user to log on to the proxy with</summary>
            public string Username { get; set; }
            /// <summary>The password to log on to the proxy with</summary>
            public string Password { get; set; }
            /// <summary>Whether to log on with the process's own credentials</summary>
            public bool UseDefaultCredentials { get; set; }
        }

        /// <summary>
        /// The proxy in use; null for none
        /// </summary>
        public static ProxyInfo DefaultProxy { get; set; }
    }
}
