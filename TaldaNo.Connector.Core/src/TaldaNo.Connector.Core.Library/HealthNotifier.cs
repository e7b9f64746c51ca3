/*
 * Holds two process-wide notifiers, one for group-enumeration errors and one for site-name errors,
 * created once from Settings by the static constructor. Callers register events through the public
 * fields, and NotifyHealth flushes both notifiers.
 */
using System;
using log4net;

namespace TaldaNo.Connector.Core.Library
{
    public static class HealthNotifier
    {
        private static readonly ILog s_logger = LogManager.GetLogger("HealthNotifier");

        public static readonly ConnectorEventNotifier s_groupsEnumerationErrorEventNotifier;
        public static readonly ConnectorEventNotifier s_siteNameErrorEventNotifier;
        private static readonly ConnectorEventNotifier[] s_connectorEventNotifiers;

        static HealthNotifier()
        {
            // The maximum entry count defaults to 1, so unless it is configured, each notifier
            // keeps only the first event registered between posts.
            s_groupsEnumerationErrorEventNotifier = new ConnectorEventNotifier(/*name*/"GroupsEnumerationErrorEvent",
                Settings.GetInt("AD.GroupsEnumerationErrorEventNotifierMaxEventEntries", 1),
                Settings.GroupsEnumerationErrorEventNotifierInterval);

            s_siteNameErrorEventNotifier = new ConnectorEventNotifier(/*name*/"SiteNameErrorEvent",
                Settings.GetInt("AD.SiteNameErrorEventNotifierMaxEventEntries", 1),
                Settings.SiteNameErrorEventNotifierInterval);

            s_connectorEventNotifiers = new ConnectorEventNotifier[]{
                s_groupsEnumerationErrorEventNotifier,
                s_siteNameErrorEventNotifier
            };
        }

        public static void NotifyHealth()
        {
            // Each notifier is flushed in its own try block, so an exception from the first does
            // not stop the second.
            foreach (ConnectorEventNotifier notifier in s_connectorEventNotifiers)
            {
                try
                {
                    notifier.Notify();
                }
                catch (Exception ex)
                {
                    s_logger.WarnFormat("Unexpected exception encountered and swallowed in NotifyHealth: {0}", ex);
                }
            }
        }
    }
}
