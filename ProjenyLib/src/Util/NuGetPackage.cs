/*
 * Holds a NuGet package name and version. Parse builds one from three text forms, tried in order:
 * a PackageReference XML element, a nuget.org v2 download URL, or text matched by
 * NuGetUtil.ReferenceRegex. The first form that succeeds wins. Each Try method catches its own
 * exceptions and reports false, so Parse throws ProjenyException only when all three fail. Through
 * INuGetPackage, an unset name or version reads as an empty string.
 */
namespace ProjenyLib.Util
{
    public class NuGetPackage : INuGetPackage
    {
        public string? Name { get; set; }
        public string? Version { get; set; }
        public string? PackageReference { get; set; }

        /// <summary>
        /// Explicit interface members hide the nullable properties behind non-null strings for
        /// INuGetPackage callers.
        /// </summary>
        string INuGetPackage.Name
        {
            get
            {
                return Name ?? string.Empty;
            }
        }

        string INuGetPackage.Version
        {
            get
            {
                return Version ?? string.Empty;
            }
        }

        public static NuGetPackage Parse(string source)
        {
            NuGetPackage? package = null;

            if (TryParsePackageReference(source, out package))
            {
                return package!;
            }
            else if (TryParseDownloadUrl(source, out package))
            {
                return package!;
            }
            else if (TryParsePackageAndVersion(source, out package))
            {
                return package!;
            }

            throw new ProjenyException("Failed to parse NuGetPackage '" + source + "'");
        }

        static bool TryParsePackageReference(string source, out NuGetPackage? output)
        {
            try
            {
                // A cheap substring test runs before XML parsing. Given <PackageReference
                // Include="Foo" Version="1.2.3" />, the result is name Foo and version 1.2.3. If
                // an attribute is missing, Attribute returns null and .Value throws, and the catch
                // turns that into false.
                var isPackageReference = source.IndexOf("PackageReference") >= 0;

                if (isPackageReference)
                {
                    var xml = System.Xml.Linq.XElement.Parse(source);
                    var name = xml.Attribute("Include").Value;
                    var version = xml.Attribute("Version").Value;
                    output = new NuGetPackage() { Name = name, Version = version };
                    return true;
                }
            }
            catch { }

            output = null;
            return false;
        }

        static bool TryParseDownloadUrl(string source, out NuGetPackage? output)
        {
            try
            {
                var matches = System.Text.RegularExpressions.Regex.Matches(source, @"https://www\.nuget\.org/api/v2/package/(?<id>.*)/(?<version>.*)");

                if (matches.Count > 0)
                {
                    var name = matches[0].Groups["id"].Value;
                    var version = matches[0].Groups["version"].Value;
                    output = new NuGetPackage() { Name = name, Version = version };
                    return true;
                }
            }
            catch { }

            output = null;
            return false;
        }

        static bool TryParsePackageAndVersion(string source, out NuGetPackage? output)
        {
            try
            {
                // A group name missing from the regex yields an empty Value rather than an
                // exception.
                var matches = NuGetUtil.ReferenceRegex.Matches(source);

                if (matches.Count > 0)
                {
                    var name = matches[0].Groups["id"].Value;
                    var version = matches[0].Groups["version"].Value;
                    output = new NuGetPackage() { Name = name, Version = version };
                    return true;
                }
            }
            catch { }

            output = null;
            return false;
        }
    }
}
