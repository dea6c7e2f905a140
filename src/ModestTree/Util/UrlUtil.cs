/*
 * Builds and takes apart URL strings. Combine joins parts with one slash at each seam, and
 * JoinSplitUrl assembles a URL from the pieces TrySplitUrl returns.
 * SerializeToQueryParameterString turns an object's public members into an escaped query string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ModestTree.Util
{
    /// <summary>
    /// Joins and splits URLs the way the portal calls build them: parts joined with single
    /// slashes, a URL split into protocol ("https://"), domain, port and path.
    /// </summary>
    public static partial class UrlUtil
    {
        public static readonly char[] PathSeparators = { '/', '\\' };

        public static string Combine(params string[] parts)
        {
            var result = string.Empty;
            foreach (var part in parts.Where(p => !string.IsNullOrEmpty(p)))
            {
                // Separators are trimmed only at the seams, so leading ones on the first part and
                // trailing ones on the last part stay. Backslashes at a seam become a single
                // forward slash, and null and empty parts are skipped.
                result = result.Length == 0
                    ? part
                    : result.TrimEnd(PathSeparators) + "/" + part.TrimStart(PathSeparators);
            }
            return result;
        }

        public static string JoinSplitUrl(string protocol, string domain, int? port = null, string path = null)
        {
            // The protocol must already end in "://", as TrySplitUrl returns it.
            var url = (protocol ?? string.Empty) + domain;
            if (port.HasValue)
            {
                url += ":" + port.Value;
            }
            return string.IsNullOrEmpty(path) ? url : Combine(url, path);
        }

        /// <summary>
        /// Parts that the URL does not hold come back null; false when there is no domain.
        /// </summary>
        public static bool TrySplitUrl(string url, out string protocol, out string domain, out int? port, out string path)
        {
            protocol = null;
            domain = null;
            port = null;
            path = null;

            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            var rest = url.Trim();
            var schemeEnd = rest.IndexOf("://", StringComparison.Ordinal);
            if (schemeEnd >= 0)
            {
                protocol = rest.Substring(0, schemeEnd + 3);
                rest = rest.Substring(schemeEnd + 3);
            }

            var pathStart = rest.IndexOfAny(PathSeparators);
            if (pathStart >= 0)
            {
                // The path excludes its leading slash and may be empty. The port is then looked
                // for only before that slash, so colons in the path are ignored.
                path = rest.Substring(pathStart + 1);
                rest = rest.Substring(0, pathStart);
            }

            var portStart = rest.LastIndexOf(':');
            if (portStart >= 0)
            {
                if (!int.TryParse(rest.Substring(portStart + 1), out var portValue))
                {
                    // A colon without a number after it fails. Protocol and path may already be
                    // set when false comes back.
                    return false;
                }
                port = portValue;
                rest = rest.Substring(0, portStart);
            }

            domain = rest;
            return domain.Length > 0;
        }

        /// <summary>
        /// "?name=value&..." from the public fields and properties of the model; null members are
        /// left out.
        /// </summary>
        public static string SerializeToQueryParameterString(object model)
        {
            var pairs = new List<string>();
            var flags = BindingFlags.Public | BindingFlags.Instance;
            // Fields come first, then readable non-indexer properties, each in the order
            // reflection returns them. A null model throws at GetType.
            foreach (var field in model.GetType().GetFields(flags))
            {
                AddPair(pairs, field.Name, field.GetValue(model));
            }
            foreach (var property in model.GetType().GetProperties(flags).Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
            {
                AddPair(pairs, property.Name, property.GetValue(model));
            }
            return pairs.Count == 0 ? string.Empty : "?" + string.Join("&", pairs);
        }

        static void AddPair(List<string> pairs, string name, object value)
        {
            if (value != null)
            {
                // Values are formatted with the invariant culture, so 1.5 gives "1.5" and true
                // gives "True". Names and values are both percent-escaped.
                pairs.Add(Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)));
            }
        }
    }
}
