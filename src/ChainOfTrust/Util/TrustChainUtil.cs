/*
 * Turns objects into UTF-8 JSON bytes and back for chain payloads, using IsoDateTimeConverter in
 * both directions so dates round-trip as ISO 8601 text. It also reads the device identifier from
 * Unity.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Text;

namespace ChainOfTrust.Util
{
    public static class TrustChainUtil
    {
        /// <summary>
        /// Deserialize byte[] payload to given type.
        /// </summary>
        /// <typeparam name="T">Target type</typeparam>
        /// <param name="payload"></param>
        /// <returns></returns>
        public static T DeserializeData<T>(byte[] payload)
        {
            try
            {
                var s = new JsonSerializerSettings();
                s.Converters.Add(new IsoDateTimeConverter());
                // Any failure, such as invalid JSON or a null payload, surfaces as a plain
                // Exception naming the target type.
                return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(payload), s);
            }
            catch (Exception)
            {
                throw new Exception("Error deserializing object with type: " + typeof(T));
            }
        }

        public static byte[] SerializeData(object data)
        {
            var s = new JsonConverter[]
            {
                new IsoDateTimeConverter()
            };
            // The converter here must match DeserializeData's so that stored payloads read back
            // unchanged.
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data, s));
        }

        public static string GetMachineKey()
        {
            // The identifier comes from Unity's SystemInfo.
            return UnityEngine.SystemInfo.deviceUniqueIdentifier;
        }
    }
}
