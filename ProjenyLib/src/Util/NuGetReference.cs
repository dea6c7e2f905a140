/*
 * Represents a package reference parsed into an id and a NuGetVersion, keeping the raw source
 * text. Equality, the == and != operators and the hash code all use that source string, not the
 * parsed values. FolderName and ToString give the "id.version" form.
 */
namespace ProjenyLib.Util
{
    class NuGetReference
    {
        string _source;
        string _id;
        NuGetVersion _version;

        public string Id
        {
            get
            {
                return _id;
            }
        }

        public NuGetVersion Version
        {
            get
            {
                return _version;
            }
        }

        public string FolderName
        {
            get
            {
                // Id Foo with version text 1.2.3 gives "Foo.1.2.3"; NuGetVersion.ToString returns
                // its source text, so the version keeps its original spelling.
                return string.Format("{0}.{1}", Id, Version);
            }
        }

        public static NuGetReference Parse(string source)
        {
            try
            {
                // With no match, matches[0] throws; that error and any version parse error are
                // wrapped in a ProjenyException naming the source.
                var matches = NuGetUtil.ReferenceRegex.Matches(source);
                var id = matches[0].Groups["id"].Value;
                var version = matches[0].Groups["version"].Value;
                return new NuGetReference
                {
                    _source = source,
                    _id = id,
                    _version = NuGetVersion.Parse(version)
                };
            }
            catch (System.Exception e)
            {
                throw new ProjenyException("NuGetReference failed to parse '" + source + "'", e);
            }
        }

        /// <summary>
        /// The raw source strings are compared, so references with the same id and version but
        /// written differently are unequal. Two nulls are equal, and null against non-null is not.
        /// </summary>
        public static bool Equals(NuGetReference versionA, NuGetReference versionB)
        {
            return versionA?._source == versionB?._source;
        }

        public static bool operator ==(NuGetReference versionA, NuGetReference versionB)
        {
            return Equals(versionA, versionB);
        }

        public static bool operator !=(NuGetReference versionA, NuGetReference versionB)
        {
            return !Equals(versionA, versionB);
        }

        /// <summary>
        /// The hash uses the same source string as Equals, so equal references hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return _source.GetHashCode();
        }

        public override string ToString()
        {
            return FolderName;
        }

        /// <summary>
        /// Any object that is not a NuGetReference becomes null here and compares unequal, since
        /// this is never null.
        /// </summary>
        public override bool Equals(object other)
        {
            return Equals(this, other as NuGetReference);
        }
    }
}
