using System.Collections.Generic;
using System.ServiceModel;
using TaldaNo.Connector.Core.Data;

namespace TaldaNo.Connector.Core.Interfaces
{
    /// <summary>
    /// The cloud core service the connector reports to
    /// </summary>
    [ServiceContract]
    public interface ICoreService
    {
        /// <summary>
        /// Post connector events
        /// </summary>
        [OperationContract]
        void PostEvent(List<DataEntity> events);
    }
}
