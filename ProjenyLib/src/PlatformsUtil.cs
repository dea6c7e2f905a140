/*
 * Maps each listed Platforms value to a fixed PlatformInfo holding its directory name and Unity
 * build target, and finds entries by enum value, by directory name, or by a user string that may
 * be either. Every lookup builds a PlatformInfoSearchKey and passes it to FindPlatformInfo, which
 * returns null on no match; GetPlatformInfo turns that null into an ArgumentException, while
 * TryParseEnum reports it as false. The table is built once in a static field and only read
 * afterwards.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace ProjenyLib
{
    public static class PlatformsUtil
    {
        public static PlatformInfo GetPlatformInfo(Platforms enumValue)
        {
            var key = new PlatformInfoSearchKey()
            {
                EnumValue = enumValue,
            };

            return GetPlatformInfo(key);
        }

        // This is only used by early stages of setup / bootstrap
        // Should not use this in code that relies on an IProjectContext (eg. ModuleWindows)
        public static PlatformInfo GetPlatformInfoFromPlatformDirName(string platformDirName)
        {
            // Only the directory name is set, so an enum name such as "Windows" does not match
            // here, while "win" matches "Win" because the comparison ignores case.
            var key = new PlatformInfoSearchKey()
            {
                PlatformDirName = platformDirName,
            };

            return GetPlatformInfo(key);
        }

        public static IEnumerable<Platforms> GetAllPlatforms()
        {
            // Yields every member of the enum, including any that PopulatePlatformInfos has no
            // entry for; GetPlatformInfo throws for such a member.
            foreach (var value in Enum.GetValues(typeof(Platforms)))
            {
                yield return (Platforms)value;
            }
        }

        /// <summary>
        /// Example: "osx" matches the directory name "OSx" and yields OsX with true, while "foo"
        /// matches nothing and yields false.
        /// </summary>
        public static bool TryParseEnum(string enumOrDirName, out Platforms enumValue)
        {
            var searchKey = new PlatformInfoSearchKey()
            {
                UserString = enumOrDirName,
            };

            var info = FindPlatformInfo(searchKey);

            if (info != null)
            {
                enumValue = info.EnumValue;
                return true;
            }

            // The out value must be assigned even on failure, so callers must check the return
            // value rather than read Windows as a match.
            enumValue = Platforms.Windows;
            return false;
        }

        // Can accept either dir name or enum as 'enumOrPlatformDir'
        // Throws exception on failure
        public static Platforms ParseEnum(string enumOrDirName)
        {
            var searchKey = new PlatformInfoSearchKey()
            {
                UserString = enumOrDirName,
            };

            // Throws ArgumentException naming the search key when neither a directory name nor an
            // enum name matches.
            return GetPlatformInfo(searchKey).EnumValue;
        }

        // Can accept either dir name or enum as 'enumOrPlatformDir'
        public static IEnumerable<Platforms> ParseEnums(IEnumerable<string> enumOrDirNames)
        {
            // Select is lazy, so a bad name throws only when the result is enumerated, and each
            // enumeration parses the names again.
            return enumOrDirNames.Select(x =>
            {
                return ParseEnum(x);
            });
        }

        static List<PlatformInfo> PopulatePlatformInfos()
        {
            // Arguments are enum value, directory name, then Unity build target; name lookups
            // return the first entry in this list order.
            var windows = new PlatformInfo(Platforms.Windows, "Win", "win64");
            var web = new PlatformInfo(Platforms.WebGL, "WebGL", "WebGl");
            var android = new PlatformInfo(Platforms.Android, "And", "android");
            var osx = new PlatformInfo(Platforms.OsX, "OSx", "osx");
            var ios = new PlatformInfo(Platforms.Ios, "iOS", "ios");
            var wsa = new PlatformInfo(Platforms.WindowsStoreApp, "Wsa", "WindowsStoreApps");
            var linux = new PlatformInfo(Platforms.Linux, "Linux", "Linux64");
            return new List<PlatformInfo>
            {
                windows, web, android, osx, ios, wsa, linux
            };
        }

        /// <summary>
        /// Initialized once when the class is first used; lookups only read it.
        /// </summary>
        static readonly List<PlatformInfo> _platforms = PopulatePlatformInfos();

        /// <summary>
        /// Each set field is tried in order and a later step runs only while result is still null,
        /// so EnumValue wins over PlatformDirName, and for UserString the directory name is tried
        /// before the enum name.
        /// </summary>
        static PlatformInfo FindPlatformInfo(PlatformInfoSearchKey searchKey)
        {
            PlatformInfo result = null;

            if (searchKey.EnumValue != null)
            {
                result = result ?? _platforms.Where(x => x.EnumValue == searchKey.EnumValue.Value)
                    .FirstOrDefault();
            }

            if (!string.IsNullOrEmpty(searchKey.PlatformDirName))
            {
                result = result ?? _platforms.Where(x => string.Compare(x.PlatformDirName, searchKey.PlatformDirName, true) == 0)
                    .FirstOrDefault();
            }

            if (!string.IsNullOrEmpty(searchKey.UserString))
            {
                // Example: "WebGL" equals the directory name "WebGL" ignoring case, so WebGL is
                // found here; "WindowsStoreApp" matches no directory name and is found by enum
                // name on the next line.
                result = result ?? _platforms.Where(x => string.Compare(searchKey.UserString, x.PlatformDirName, true) == 0)
                    .FirstOrDefault();
                result = result ?? _platforms.Where(x => string.Compare(searchKey.UserString, x.EnumValue.ToString(), true) == 0)
                    .FirstOrDefault();
            }

            return result;
        }

        static PlatformInfo GetPlatformInfo(PlatformInfoSearchKey searchKey)
        {
            var info = FindPlatformInfo(searchKey);

            if (info != null)
            {
                return info;
            }

            // The message embeds the key's ToString, which lists only the fields that were set.
            throw new ArgumentException("PlatformInfo not found for '{0}'.".Fmt(searchKey));
        }

        public class PlatformInfo
        {
            public Platforms EnumValue;
            public string PlatformDirName;
            public string UnityBuildTarget;

            internal PlatformInfo(
                Platforms enumValue, string platformDirName, string unityBuildTarget)
            {
                EnumValue = enumValue;
                PlatformDirName = platformDirName;
                UnityBuildTarget = unityBuildTarget;
            }
        }

        /// <summary>
        /// Only the fields a caller sets take part in the search; unset strings and the unset enum
        /// stay null and are skipped.
        /// </summary>
        struct PlatformInfoSearchKey
        {
            public Platforms? EnumValue;
            public string PlatformDirName;
            public string UserString;

            public override string ToString()
            {
                var result = string.Empty;

                if (EnumValue != null)
                {
                    result += " EnumValue={0}".Fmt(EnumValue.Value);
                }

                if (!string.IsNullOrEmpty(PlatformDirName))
                {
                    result += " PlatformDirName=" + PlatformDirName;
                }

                if (!string.IsNullOrEmpty(UserString))
                {
                    result += " UserString=" + UserString;
                }

                // Example: a key with only UserString "foo" prints "UserString=foo" once Trim
                // drops the leading space; a key with nothing set prints "None".
                if (string.IsNullOrEmpty(result))
                {
                    result = "None";
                }

                return result.Trim();
            }
        }
    }
}
