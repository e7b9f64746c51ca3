/*
 * Buffers events keyed case-insensitively by registration id and posts them as one batch to the
 * core service at Settings.CoreUrl, at most once per interval. Register adds entries under a
 * shared lock, up to the configured maximum. Notify builds a WCF channel, and NotifyHelper applies
 * the throttle, posts, and then clears the buffer. The entry dictionary and the last-notified time
 * are shared by both paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using TaldaNo.Connector.Core.Data;
using TaldaNo.Connector.Core.Interfaces;
using log4net;

namespace TaldaNo.Connector.Core.Library
{
    public class ConnectorEventNotifier
    {
        private static readonly ILog s_logger = LogManager.GetLogger("ConnectorEventNotifier");

        private string m_name;
        private int m_maxEventEntries;
        private TimeSpan m_notifierInterval;
        private object m_eventEntriesLock = new object();
        private Dictionary<string, DataEntity> m_eventEntries = new Dictionary<string, DataEntity>(StringComparer.OrdinalIgnoreCase);
        private DateTime m_lastNotifiedTime = DateTime.MinValue;

        public ConnectorEventNotifier(string name, int maxEventEntries, TimeSpan notifierInterval) : base()
        {
            this.m_name = name;
            this.m_maxEventEntries = maxEventEntries;
            this.m_notifierInterval = notifierInterval;
        }

        public void Notify()
        {
            try
            {
                // An https URL selects transport security; any other URL uses an unsecured
                // binding.
                var binding = Settings.CoreUrl.StartsWith("https:", StringComparison.OrdinalIgnoreCase) ? new BasicHttpBinding(BasicHttpSecurityMode.Transport) : new BasicHttpBinding();
                using (var factory = new ChannelFactory<ICoreService>(binding, new EndpointAddress(Settings.CoreUrl)))
                {
                    NotifyHelper(factory.CreateChannel());
                }
            }
            catch (Exception e)
            {
                // Any failure, including a failed post, is logged and swallowed. The buffered
                // entries and the last-notified time stay unchanged, so a later call tries again.
                s_logger.WarnFormat("Failed to notify {0} to the core service at {1}: {2}", m_name, Settings.CoreUrl, e);
            }
        }

        private void NotifyHelper(ICoreService channel)
        {
            // With a 10-minute interval and a last post 4 minutes ago, the call returns and the
            // entries stay buffered. The time is set only after a non-empty post, so empty rounds
            // don't restart the wait.
            if (DateTime.UtcNow - m_lastNotifiedTime < m_notifierInterval)
            {
                s_logger.InfoFormat("Skip {0} notification. m_lastNotifiedTime={1}, m_notifierInterval={2}", m_name, m_lastNotifiedTime, m_notifierInterval);
                return;
            }

            lock (m_eventEntriesLock)
            {
                List<DataEntity> eventEntries = m_eventEntries.Values.ToList();
                if (eventEntries.Count > 0)
                {
                    channel.PostEvent(eventEntries);
                    s_logger.InfoFormat("Notified {0} {1}(s)", eventEntries.Count, m_name);
                    m_eventEntries.Clear();
                    m_lastNotifiedTime = DateTime.UtcNow;
                }
                else
                {
                    s_logger.InfoFormat("No {0} to be notified", m_name);
                }
            }
        }

        public void Register(ConnectorEvent connectorEvent)
        {
            lock (m_eventEntriesLock)
            {
                string registrationID = connectorEvent.GetRegistrationId();
                // Once the buffer holds the maximum, new entries are dropped. A repeated
                // registration id keeps the first entry until the buffer is cleared.
                if ((m_eventEntries.Count < m_maxEventEntries) &&
                    !m_eventEntries.ContainsKey(registrationID))
                {
                    m_eventEntries[registrationID] = connectorEvent.ToDataEntity();

                    // Notify right away if nothing has been notified yet.
                    if (m_lastNotifiedTime == DateTime.MinValue)
                    {
                        // This runs while the lock is held. NotifyHelper's lock on the same object
                        // still succeeds because Monitor locks are re-entrant on one thread. Until
                        // a first post succeeds, every added entry triggers another attempt.
                        Notify();
                    }
                }
            }
        }
    }
}
