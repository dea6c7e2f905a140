/*
 * Converts PipelinePlatforms flag values to and from lists and text. A fixed array names the six
 * single-platform flags, a map gives each a display name, and the helpers test, split or print a
 * combined value against them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace ModestTree.Pipeline
{
    public static class PipelinePlatformsExtensions
    {
        /// <summary>
        /// The order of this array sets the order in which GetFlags yields flags.
        /// </summary>
        public static readonly PipelinePlatforms[] UniquePlatforms = new[]
        {
            PipelinePlatforms.Pc, PipelinePlatforms.Android, PipelinePlatforms.Ios, PipelinePlatforms.WebGl, PipelinePlatforms.Wsa, PipelinePlatforms.OculusQuest
        };
        public static readonly Dictionary<PipelinePlatforms, string> PlatformMap = new Dictionary<PipelinePlatforms, string>
        {
            [PipelinePlatforms.Pc] = "Pc",
            [PipelinePlatforms.Android] = "Android",
            [PipelinePlatforms.Ios] = "iOS",
            [PipelinePlatforms.WebGl] = "Web",
            [PipelinePlatforms.Wsa] = "WSA",
            [PipelinePlatforms.OculusQuest] = "OculusQuest",
        };

        /// <summary>
        /// True only for a value equal to one listed flag; None, All and any combination of flags
        /// give false.
        /// </summary>
        public static bool IsSinglePlatform(this PipelinePlatforms value)
        {
            return UniquePlatforms.Contains(value);
        }
        public static IEnumerable<PipelinePlatforms> GetFlags(this PipelinePlatforms value)
        {
            foreach (var flag in UniquePlatforms)
                if (value.HasFlag(flag))
                    yield return flag;
        }

        /// <summary>
        /// None and All get their own words. Any other value lists the display name of each mapped
        /// flag whose bits are all set, joined with "|"; for example, a value with the Android and
        /// Ios flags yields "Android" and "iOS" separated by "|". Bits that belong to no mapped
        /// flag are left out of the text.
        /// </summary>
        public static void ToFlagsString(this PipelinePlatforms value, StringBuilder sb)
        {
            if (value == PipelinePlatforms.None)
            {
                sb.Append("None");
                return;
            }
            if (value == PipelinePlatforms.All)
            {
                sb.Append("All");
                return;
            }

            var uniques = new List<string>();
            foreach (var platformMapping in PlatformMap)
            {
                if (value.HasFlag(platformMapping.Key))
                {
                    uniques.Add(platformMapping.Value);
                }
            }
            sb.Append(string.Join("|", uniques));
        }
        /// <summary>
        /// Handles None and All without allocating a StringBuilder; other values go through the
        /// appending overload.
        /// </summary>
        public static string ToFlagsString(this PipelinePlatforms value)
        {
            if (value == PipelinePlatforms.None)
            {
                return "None";
            }
            else if(value == PipelinePlatforms.All)
            {
                return "All";
            }
            StringBuilder sb = new StringBuilder();
            ToFlagsString(value, sb);
            return sb.ToString();
        }
    }
}
