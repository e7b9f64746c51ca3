/*
 * Event class that adds no members to its ADEvent base.
 */
using log4net;

namespace TaldaNo.Connector.Core.Library
{
    public class HealthEvent : ADEvent
    {
        public HealthEvent() : base()
        {
        }
    }
}
