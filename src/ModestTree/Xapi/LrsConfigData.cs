using System.Collections.Specialized;

namespace ModestTree.Xapi
{
    /// <summary>
    /// Where the learning record store is and how to authorize with it. ConfigType says which of
    /// the credential fields is used; AdditionalConfigParameters are launch parameters that are not
    /// part of the standard and are sent along on every request (may be null).
    /// </summary>
    public class LrsConfigData
    {
        public string EndPoint;
        public ConfigType ConfigType;

        /// <summary>
        /// Basic: key and secret, encoded into the auth header on each request.
        /// </summary>
        public string Key;
        public string Secret;

        /// <summary>
        /// BasicEncoded: the already Base64 encoded "key:secret".
        /// </summary>
        public string AuthEncoded;

        /// <summary>
        /// Custom: the whole auth header value, scheme included (e.g. "Bearer token").
        /// </summary>
        public string CustomAuthFull;

        public NameValueCollection AdditionalConfigParameters;

        public static LrsConfigData CreateBasicAuthConfig(string endPoint, string key, string secret, NameValueCollection additionalConfigParameters)
        {
            return new LrsConfigData
            {
                EndPoint = endPoint,
                ConfigType = ConfigType.Basic,
                Key = key,
                Secret = secret,
                AdditionalConfigParameters = additionalConfigParameters,
            };
        }

        public static LrsConfigData CreateBasicAuthEncodedConfig(string endPoint, string authEncoded, NameValueCollection additionalConfigParameters)
        {
            return new LrsConfigData
            {
                EndPoint = endPoint,
                ConfigType = ConfigType.BasicEncoded,
                AuthEncoded = authEncoded,
                AdditionalConfigParameters = additionalConfigParameters,
            };
        }

        public static LrsConfigData CreateCustomConfig(string endPoint, string customAuthFull, NameValueCollection additionalConfigParameters)
        {
            return new LrsConfigData
            {
                EndPoint = endPoint,
                ConfigType = ConfigType.Custom,
                CustomAuthFull = customAuthFull,
                AdditionalConfigParameters = additionalConfigParameters,
            };
        }
    }
}
