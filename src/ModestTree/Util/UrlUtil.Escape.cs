using System;

namespace ModestTree.Util
{
    /// <summary>
    /// Escaping of local paths and URLs before they are handed to a web request, and back again
    /// when a "file://" URL is turned into a path.
    /// </summary>
    public static partial class UrlUtil
    {
        public static string EscapeUrl(this string url)
        {
            return url == null ? null : Uri.EscapeUriString(url);
        }

        public static string UnescapeUrl(this string url)
        {
            return url == null ? null : Uri.UnescapeDataString(url);
        }

        /// <summary>
        /// The host part of a URL ("portal.example.com" from "https://portal.example.com:443/api");
        /// the text itself when it is not an absolute URL.
        /// </summary>
        public static string GetHostname(string url)
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return uri.Host;
            }
            return url;
        }
    }
}
