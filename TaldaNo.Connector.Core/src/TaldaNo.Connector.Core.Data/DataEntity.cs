using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Principal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TaldaNo.Connector.Core.Data
{
    /// <summary>
    /// A set of named values, kept as JSON in settings and carried over WCF
    /// </summary>
    [DataContract]
    [JsonConverter(typeof(DataEntityJsonConverter))]
    public class DataEntity
    {
        private Dictionary<string, object> m_values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Create an empty entity
        /// </summary>
        public DataEntity()
        {
        }

        /// <summary>
        /// Create an entity from its JSON
        /// </summary>
        public DataEntity(string json)
        {
            Json = json;
        }

        /// <summary>
        /// Create a copy of an entity
        /// </summary>
        public DataEntity(DataEntity copy)
        {
            m_values = new Dictionary<string, object>(copy.m_values, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The entity as JSON; this is what crosses a WCF channel
        /// </summary>
        [DataMember]
        private string Json
        {
            get { return JsonConvert.SerializeObject(this); }
            set { m_values = FromJson(JObject.Load(new JsonTextReader(new System.IO.StringReader(value)) { DateParseHandling = DateParseHandling.None })).m_values; }
        }

        /// <summary>
        /// Create an entity holding the public fields of an object
        /// </summary>
        public static DataEntity MarshalFrom(object source)
        {
            var entity = new DataEntity();
            foreach (FieldInfo field in source.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                entity.Set(field.Name, field.GetValue(source));
            }
            return entity;
        }

        /// <summary>
        /// Set a value; the key is a string or an enum value, which stands for its name
        /// </summary>
        public void Set(object key, object value)
        {
            m_values[key.ToString()] = value;
        }

        /// <summary>
        /// Whether the entity has a value under a key
        /// </summary>
        public bool Has(object key)
        {
            return m_values.ContainsKey(key.ToString());
        }

        /// <summary>
        /// The value under a key as it is stored; throws KeyNotFoundException when there is none
        /// </summary>
        public object Get(object key)
        {
            return m_values[key.ToString()];
        }

        /// <summary>
        /// The value under a key as a T; throws KeyNotFoundException when there is none
        /// </summary>
        public T Get<T>(object key)
        {
            return (T)ConvertTo(Get(key), typeof(T));
        }

        /// <summary>
        /// The value under a key as a T, or defaultValue when there is none
        /// </summary>
        public T Get<T>(object key, T defaultValue)
        {
            T value;
            return TryGet(key, out value) ? value : defaultValue;
        }

        /// <summary>
        /// Get the value under a key as a T
        /// </summary>
        /// <returns>False when there is none</returns>
        public bool TryGet<T>(object key, out T value)
        {
            object stored;
            if (!m_values.TryGetValue(key.ToString(), out stored))
            {
                value = default(T);
                return false;
            }
            value = (T)ConvertTo(stored, typeof(T));
            return true;
        }

        /// <summary>
        /// Turn a stored value, which may have come back from JSON as text, a number or a list, into the type asked for
        /// </summary>
        private static object ConvertTo(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value))
            {
                return value;
            }
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum)
            {
                return value is string ? Enum.Parse(type, (string)value) : Enum.ToObject(type, value);
            }
            if (type == typeof(Guid))
            {
                return new Guid(value.ToString());
            }
            if (type == typeof(DateTime))
            {
                return DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            if (type == typeof(SecurityIdentifier))
            {
                return new SecurityIdentifier(value.ToString());
            }
            if (type == typeof(List<string>))
            {
                return ((IEnumerable)value).Cast<object>().Select(item => item == null ? null : item.ToString()).ToList();
            }
            if (type == typeof(string[]))
            {
                return ((IEnumerable)value).Cast<object>().Select(item => item == null ? null : item.ToString()).ToArray();
            }
            if (type == typeof(string))
            {
                return value is IFormattable ? ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture) : value.ToString();
            }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        private static DataEntity FromJson(JObject json)
        {
            var entity = new DataEntity();
            foreach (var property in json.Properties())
            {
                entity.m_values[property.Name] = FromJson(property.Value);
            }
            return entity;
        }

        private static object FromJson(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    return FromJson((JObject)token);
                case JTokenType.Array:
                    return token.Select(FromJson).ToList();
                case JTokenType.Null:
                    return null;
                default:
                    return ((JValue)token).Value;
            }
        }

        /// <summary>
        /// Writes an entity as one JSON object of its values, enums by name and SIDs as their text
        /// </summary>
        private class DataEntityJsonConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(DataEntity);
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                writer.WriteStartObject();
                foreach (var pair in ((DataEntity)value).m_values)
                {
                    writer.WritePropertyName(pair.Key);
                    if (pair.Value is Enum || pair.Value is SecurityIdentifier)
                    {
                        writer.WriteValue(pair.Value.ToString());
                    }
                    else
                    {
                        serializer.Serialize(writer, pair.Value);
                    }
                }
                writer.WriteEndObject();
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null)
                {
                    return null;
                }
                reader.DateParseHandling = DateParseHandling.None;
                return FromJson(JObject.Load(reader));
            }
        }
    }
}
