using System.Runtime.Serialization;
using System.ServiceModel;

namespace TaldaNo.Connector.Core.Interfaces
{
    /// <summary>
    /// A service a client can reach through the on-premises proxy
    /// </summary>
    public interface IPingable
    {
    }

    /// <summary>
    /// The on-premises proxy, reached over net.tcp
    /// </summary>
    [ServiceContract]
    public interface IInternalProxy : IPingable
    {
        /// <summary>
        /// Hand data to the connector
        /// </summary>
        [OperationContract]
        AuthorizedActionResult SendDataToConnector(string data);
    }

    /// <summary>
    /// The outcome of an action the proxy ran for a caller
    /// </summary>
    [DataContract]
    public class AuthorizedActionResult
    {
        /// <summary>
        /// The outcomes
        /// </summary>
        public enum ResultCode
        {
            Successful,
            ActionFailed,
            AccessDenied,
            UnknownFailure,
            UnknownCustomerId,
            CommunicationFailure,
            OperationTimeout
        }

        /// <summary>The outcome</summary>
        [DataMember]
        public ResultCode Code { get; set; }

        /// <summary>What the proxy says of it</summary>
        [DataMember]
        public string Message { get; set; }
    }
}
