/*
 * Base for events sent to the core service. Each instance gets a new GUID Id, the local host name,
 * a level that defaults to Info and a UTC creation time. ToDataEntity marshals the event and tags
 * it with a dotted type name built from its class hierarchy. The registration id, which defaults
 * to the Id, is the key notifiers use to buffer events.
 */
using System;
using System.ServiceModel;
using System.Text;
using log4net;
using TaldaNo.Connector.Core.Data;

namespace TaldaNo.Connector.Core.Library
{
    public class ConnectorEvent
    {
        private static readonly ILog s_logger = LogManager.GetLogger("ConnectorEvent");

        public string MachineName;
        public string Id;
        public string MessageID;
        public DataEntity Entity;

        public ConnectorEventLevel Level = ConnectorEventLevel.Info;
        public DateTime WhenOccurred = DateTime.UtcNow;

        public ConnectorEvent()
        {
            // Id is assigned before the host lookup, so if GetHostName throws, the event keeps its
            // Id and only MachineName stays null.
            try
            {
                Id = Guid.NewGuid().ToString();
                MachineName = System.Net.Dns.GetHostName();
            }
            catch (Exception e)
            {
                s_logger.WarnFormat("Unable to get GetHostName: {0}", e);
            }
        }

        public virtual string GetEventType()
        {
            return GetEventTypeStatic(GetType());
        }

        public static string GetEventTypeStatic(Type t)
        {
            StringBuilder builder = new StringBuilder();
            // Walks from t up to object. Each step prepends the class name, with every "Event"
            // removed, plus a leading dot, and the final Remove drops the first dot. For a
            // HealthEvent derived directly from ConnectorEvent this gives ".Health", then
            // ".Connector.Health", and finally "Connector.Health".
            while (t != typeof(object))
            {
                builder.Insert(0, t.Name.Replace("Event", ""));
                builder.Insert(0, '.');
                t = t.BaseType;
            }
            builder.Remove(0, 1);
            return builder.ToString();
        }

        /// <summary>
        /// Derived class needs to override this method to provide a different registration id,
        /// if it wants a specific event class (or instance) to register with different events.
        /// </summary>
        public virtual string GetRegistrationId()
        {
            // Id is a fresh GUID per instance, so without an override every event gets its own
            // buffer slot.
            return Id;
        }

        public virtual DataEntity ToDataEntity()
        {
            DataEntity entity = DataEntity.MarshalFrom(this);
            entity.Set("EventType", GetEventType());
            return entity;
        }
    }
}
