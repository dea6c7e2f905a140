/*
 * Parses NuGet version range text into an optional minimum and maximum NuGetVersion, each with an
 * inclusive flag, and tests versions against them. Accepted forms are a bare "1.0.0", meaning at
 * least 1.0.0, an exact "[1.0.0]", and two-sided ranges such as "[1.0,2.0)" where either side may
 * be empty. ToVersionRange can first turn a bare version into an exact range. TryParse reports
 * every failure as false, and Parse turns false into ProjenyException.
 */
using System;

namespace ProjenyLib.Util
{
    class NuGetVersionRange
    {
        string _source;
        NuGetVersion _minimum;
        NuGetVersion _maximum;
        bool _isMinumumInclusive;
        bool _isMaximumInclusive;

        public string SourceString
        {
            get
            {
                return _source;
            }
        }

        public NuGetVersion Minimum
        {
            get
            {
                return _minimum;
            }
        }

        public NuGetVersion Maximum
        {
            get
            {
                return _maximum;
            }
        }

        public bool IsMinimumInclusive
        {
            get
            {
                return _isMinumumInclusive;
            }
        }

        public bool IsMaximumInclusive
        {
            get
            {
                return _isMaximumInclusive;
            }
        }

        /// <summary>
        /// Text containing any of these characters is treated as already being a range; for
        /// example, "[1.0.0,2.0.0)" contains '['.
        /// </summary>
        static readonly char[] _rangeSymbols = new char[] {
            '[',
            ']',
            '{',
            '}',
            ',',
        };

        /// <summary>
        /// With exactMatch, "1.2.3" becomes "[1.2.3]", which pins both bounds to 1.2.3 inclusive.
        /// Without it, "1.2.3" means 1.2.3 or higher.
        /// </summary>
        public static NuGetVersionRange ToVersionRange(string versionStr, bool exactMatch)
        {
            // Check if exact version was queried.
            var isExactVersion = versionStr.IndexOfAny(_rangeSymbols) == -1;

            if (isExactVersion && exactMatch)
            {
                // For example "[1.0.0,1.0.0]" instead of "1.0.0"
                return Parse("[" + versionStr + "]");
            }
            else
            {
                return Parse(versionStr);
            }
        }

        public static NuGetVersionRange Parse(string source)
        {
            NuGetVersionRange result;

            if (TryParse(source, out result))
            {
                return result;
            }

            throw new ProjenyException("NuGetVersionRange failed to parse '" + source + "'");
        }

        public static bool TryParse(string source, out NuGetVersionRange versionRange)
        {
            // The out value is null whenever TryParse returns false.
            versionRange = null;

            // this is required for the range output at the end
            string rawSource = source;

            try
            {
                source = source.Trim();

                // An empty or whitespace-only source throws here, and the catch turns that into
                // false.
                char firstChar = source[0];
                char lastChar = source[source.Length - 1];

                // These two flags only record that an opening or closing bracket of either kind is
                // present; whether each bound is inclusive is decided further down.
                bool isMinInclusive = firstChar == '(' || firstChar == '[';
                bool isMaxInclusive = lastChar == ')' || lastChar == ']';

                // Both brackets present means a bracketed range; exactly one present is rejected
                // just below.
                bool isNotSimpleVersion = isMinInclusive && isMaxInclusive;
                if (isMinInclusive != isMaxInclusive)
                {
                    throw new ArgumentException("Range brackets mismatch.", nameof(source));
                }

                if (isNotSimpleVersion)
                {
                    // strip the leading & trailing brackets
                    source = source.Substring(1, source.Length - 2);
                }

                NuGetVersion minVersion = null;
                NuGetVersion maxVersion = null;
                bool isMinInclusive2 = false;
                bool isMaxInclusive2 = false;

                if (isNotSimpleVersion)
                {
                    // '[' and ']' include the bound while '(' and ')' exclude it: "[1.0,2.0)"
                    // includes 1.0 and excludes 2.0.
                    isMinInclusive2 = (firstChar == '[');
                    isMaxInclusive2 = (lastChar == ']');
                }

                // One part is a single version, two parts are a min and a max, and three or more
                // parts are rejected.
                var parts = source.Split(',');

                if (parts.Length == 2)
                {
                    // 2 inputs have been provided. Min & Max were explicitly stated.
                    if (!isNotSimpleVersion)
                    {
                        // Don't allow: 1.0.0,2.0.0
                        // Do allow   : [1.0.0,2.0.0]
                        throw new ArgumentException("Range requires brackets.", nameof(source));
                    }

                    // Get the source for both sides here
                    string minVersionString = parts[0].Trim();
                    string maxVersionString = parts[1].Trim();

                    // parse out the minimum
                    if (!string.IsNullOrEmpty(minVersionString))
                    {
                        minVersion = NuGetVersion.Parse(minVersionString);
                    }

                    // parse out the maximum
                    if (!string.IsNullOrEmpty(maxVersionString))
                    {
                        maxVersion = NuGetVersion.Parse(maxVersionString);
                    }
                }
                else if (parts.Length == 1)
                {
                    // this is a single value, create a fixed range out of it
                    minVersion = NuGetVersion.Parse(source);
                    maxVersion = null;

                    if (!isNotSimpleVersion)
                    {
                        // Example: "1.0.0" <-- unwrapped version means >= 1.0.0
                        isMinInclusive2 = true;
                        isMaxInclusive2 = false;
                    }
                    else if (firstChar == '[' && lastChar == ']')
                    {
                        // Example: "[1.0.0]"
                        isMinInclusive2 = true;
                        isMaxInclusive2 = true;
                        maxVersion = minVersion;
                    }
                    else if (firstChar == '(' && lastChar == ')')
                    {
                        throw new ArgumentException("Empty range.", nameof(source));
                    }
                    else
                    {
                        throw new ArgumentException("Invalid format.", nameof(source));
                    }
                }
                else
                {
                    // For example, "[1,2,3]" splits into three parts.
                    throw new ArgumentException("Invalid format.", nameof(source));
                }

                versionRange = new NuGetVersionRange
                {
                    _source = rawSource,
                    _minimum = minVersion,
                    _maximum = maxVersion,
                    _isMinumumInclusive = isMinInclusive2,
                    _isMaximumInclusive = isMaxInclusive2
                };

                return true;
            }
            catch
            {
                // This bare catch also swallows ProjenyException from NuGetVersion.Parse, so a bad
                // bound makes TryParse return false.
                return false;
            }
        }

        /// <summary>
        /// Contains version with proper inclusive/exclusive handling
        /// </summary>
        public bool Contains(NuGetVersion version)
        {
            // null cannot be in any range
            if (version == null)
            {
                return false;
            }

            // At least one side must be defined for this to make sense
            if (Minimum == null && Maximum == null)
            {
                return false;
            }

            if (Minimum != null)
            {
                // The comparisons use the NuGetVersion operators. For [1.0.0,2.0.0), 1.5.0 is
                // inside and 2.0.0 is excluded as an equal but non-inclusive maximum. 2.0.0-beta
                // is also outside because a suffixed version compares above 2.0.0.
                if (version < Minimum)
                {
                    return false;
                }
                else if (version == Minimum && !IsMinimumInclusive)
                {
                    return false;
                }
            }

            if (Maximum != null)
            {
                if (version > Maximum)
                {
                    return false;
                }
                else if (version == Maximum && !IsMaximumInclusive)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
