/*
 * Wraps Newtonsoft.Json so callers can turn objects into compact JSON text or Base64-encoded BSON
 * and back. The JSON overloads that take no settings use StandardSettings, which registers the
 * stack-trace and stack-frame converters and camel-cases ordinary property names. The BSON pair
 * uses a plain serializer with none of these settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Serialization;

namespace ModestTree.Util
{
    public static class JsonSerializerHelper
    {
        /// <summary>
        /// These converters write stack traces and frames with literal property names, so the
        /// camel-case resolver below does not rename those properties.
        /// </summary>
        public static readonly List<JsonConverter> StandardConverters = new List<JsonConverter>()
        {
            new MtStackTraceConverter(),
            new MtStackFrameConverter(),
        };

        public static readonly JsonSerializerSettings StandardSettings = new JsonSerializerSettings()
        {
            Converters = StandardConverters,
            // PropertyCase to camelCase for first word of each property
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
        };

        public static string Serialize(object value)
        {
            return Serialize(value, StandardSettings);
        }

        public static string Serialize(object value, JsonSerializerSettings settings)
        {
            // Formatting.None writes the whole value on one line with no indentation.
            return JsonConvert.SerializeObject(value, Formatting.None, settings);
        }

        public static T Deserialize<T>(string jsonStr)
        {
            return Deserialize<T>(jsonStr, StandardSettings);
        }

        public static T Deserialize<T>(string jsonStr, JsonSerializerSettings settings)
        {
            return JsonConvert.DeserializeObject<T>(jsonStr, settings);
        }

        public static string SerializeBson(object value)
        {
            // ToArray is called only after the writer's using block ends, so everything the writer
            // buffered has reached the stream. A MemoryStream still returns its bytes after it has
            // been closed.
            using (MemoryStream ms = new MemoryStream())
            {
                using (BsonWriter writer = new BsonWriter(ms))
                {
                    JsonSerializer serializer = new JsonSerializer();
                    serializer.Serialize(writer, value);
                }

                return Convert.ToBase64String(ms.ToArray());
            }

        }

        public static T DeserializeBson<T>(string data)
        {
            // FromBase64String throws FormatException on text that is not valid Base64, before any
            // BSON is read.
            using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(data)))
            {
                using (BsonReader reader = new BsonReader(ms))
                {
                    JsonSerializer serializer = new JsonSerializer();
                    return serializer.Deserialize<T>(reader);
                }
            }
        }
    }
}
