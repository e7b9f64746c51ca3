/*
 * Declares the operations for querying forests, domains and domain controllers, each filtered by a
 * caller predicate. It also maps a user or computer SID to a domain or forest name, refreshes the
 * data, and marks controllers offline or online.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading;
using TaldaNo.Connector.Core.Data;

namespace TaldaNo.Connector.Core.Library
{
    public interface IADEnvManager
    {
        /// <summary>
        /// Takes two delegates: one filters the controllers, and a separate one identifies
        /// preferred controllers.
        /// </summary>
        IEnumerable<DataEntity> GetAvailableDomainControllers(Func<DataEntity, bool> predicate, Func<DataEntity, bool> isPreferredDC);
        DataEntity GetDomain(string domainName);
        DataEntity GetDomainController(string serverName);
        IEnumerable<DataEntity> GetDomainControllers(Func<DataEntity, bool> predicate);
        string GetDomainNameFromUserOrComputerSid(SecurityIdentifier principalSid);
        List<DataEntity> GetDomains(Func<DataEntity, bool> predicate);
        string GetForestNameFromUserOrComputerSid(SecurityIdentifier principalSid);
        List<DataEntity> GetForests(Func<DataEntity, bool> predicate);

        void Update(CancellationToken cancelToken, bool force, string tag);

        void MarkDomainControllerOffline(DataEntity dcInfo);
        void MarkDomainControllerOnline(DataEntity dcInfo);
    }
}
