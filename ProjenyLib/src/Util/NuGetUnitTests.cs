/*
 * Self-checks for NuGet version and reference parsing. RunUnitTests feeds fixed inputs to
 * NuGetUtil's two regexes, to NuGetVersionRange parsing and containment, and to
 * NuGetUtil.FindBestMatchIndex; each helper compares the result with expected values. Failures are
 * reported by throwing, mostly as a ProjenyException that names the input, so the first failing
 * case ends the run. The checks share no state, and their order only decides which failure is
 * reported first.
 */
using System.Collections.Generic;

namespace ProjenyLib.Util
{
    public static class NuGetUnitTests
    {
        /// <summary>
        /// Cases run one after another, and the first exception escapes to the caller.
        /// </summary>
        public static void RunUnitTests()
        {
            // The version regex splits a prerelease tail from the numeric part and keeps the
            // leading dash in the suffix. For example, '3.0.0-preview2022-04-11' gives '3.0.0' and
            // '-preview2022-04-11', while a plain version gives an empty suffix.
            TestVersionRegex("3.19.6", "3.19.6", "");
            TestVersionRegex("3.0.0-preview2022-04-11", "3.0.0", "-preview2022-04-11");

            // The arguments are the source, whether the minimum is inclusive, the minimum, the
            // maximum, and whether the maximum is inclusive. A bare version means an inclusive
            // minimum with no maximum, a parenthesis marks an exclusive bound, and an empty side
            // gives a null bound.
            TestVersionRange("1.0", true, "1.0", null, false);
            TestVersionRange("(1.0,)", false, "1.0", null, false);
            TestVersionRange("[1.0]", true, "1.0", "1.0", true);
            TestVersionRange("(,1.0]", false, null, "1.0", true);
            TestVersionRange("(,1.0)", false, null, "1.0", false);
            TestVersionRange("[1.0,2.0]", true, "1.0", "2.0", true);
            TestVersionRange("(1.0,2.0)", false, "1.0", "2.0", false);
            TestVersionRange("[1.0,2.0)", true, "1.0", "2.0", false);
            // A space before the closing parenthesis is accepted, and the empty upper side still
            // gives no maximum.
            TestVersionRange("[4.1.0, )", true, "4.1.0", null, false);

            // A parenthesised single version would exclude its only value, so TryParse must reject
            // this form.
            TestVersionRange_Failure("(1.0)");

            {
                // Each block parses one range and probes values below, on and above its bounds. A
                // bare '1.0' accepts 1.0 itself and anything higher.
                NuGetVersionRange versionRange = NuGetVersionRange.Parse("1.0");
                TestVersionRange_Contains(versionRange, "0.5", false);
                TestVersionRange_Contains(versionRange, "1.0", true);
                TestVersionRange_Contains(versionRange, "1.5", true);
            }

            {
                NuGetVersionRange versionRange = NuGetVersionRange.Parse("(1.0,)");
                TestVersionRange_Contains(versionRange, "0.5", false);
                TestVersionRange_Contains(versionRange, "1.0", false);
                TestVersionRange_Contains(versionRange, "1.5", true);
            }

            {
                NuGetVersionRange versionRange = NuGetVersionRange.Parse("[1.0]");
                TestVersionRange_Contains(versionRange, "0.5", false);
                TestVersionRange_Contains(versionRange, "1.0", true);
                TestVersionRange_Contains(versionRange, "1.5", false);
            }

            {
                NuGetVersionRange versionRange = NuGetVersionRange.Parse("(,1.0]");
                TestVersionRange_Contains(versionRange, "0.5", true);
                TestVersionRange_Contains(versionRange, "1.0", true);
                TestVersionRange_Contains(versionRange, "1.5", false);
            }

            {
                NuGetVersionRange versionRange = NuGetVersionRange.Parse("(,1.0)");
                TestVersionRange_Contains(versionRange, "0.5", true);
                TestVersionRange_Contains(versionRange, "1.0", false);
                TestVersionRange_Contains(versionRange, "1.5", false);
            }

            {
                NuGetVersionRange versionRange = NuGetVersionRange.Parse("[1.0,2.0]");
                TestVersionRange_Contains(versionRange, "0.5", false);
                TestVersionRange_Contains(versionRange, "1.0", true);
                TestVersionRange_Contains(versionRange, "1.5", true);
                TestVersionRange_Contains(versionRange, "2.0", true);
                TestVersionRange_Contains(versionRange, "2.5", false);
            }

            {
                NuGetVersionRange versionRange = NuGetVersionRange.Parse("(1.0,2.0)");
                TestVersionRange_Contains(versionRange, "0.5", false);
                TestVersionRange_Contains(versionRange, "1.0", false);
                TestVersionRange_Contains(versionRange, "1.5", true);
                TestVersionRange_Contains(versionRange, "2.0", false);
                TestVersionRange_Contains(versionRange, "2.5", false);
            }

            {
                NuGetVersionRange versionRange = NuGetVersionRange.Parse("[1.0,2.0)");
                TestVersionRange_Contains(versionRange, "0.5", false);
                TestVersionRange_Contains(versionRange, "1.0", true);
                TestVersionRange_Contains(versionRange, "1.5", true);
                TestVersionRange_Contains(versionRange, "2.0", false);
                TestVersionRange_Contains(versionRange, "2.5", false);
            }

            {
                // The list is in ascending order and holds no 1.0, so an exact request for 1.0
                // finds nothing.
                var availableVersions = new List<NuGetVersion> {
                    NuGetVersion.Parse("0.9"),
                    NuGetVersion.Parse("1.1"),
                    NuGetVersion.Parse("1.2"),
                    NuGetVersion.Parse("2.0"),
                    NuGetVersion.Parse("2.1"),
                    NuGetVersion.Parse("2.2"),
                };

                // The expected values show that the best match is the highest available version
                // inside the range. With no upper bound that is 2.2, and '(,2.0)' passes over 2.0,
                // 2.1 and 2.2 to land on 1.2. An empty expected string means no version should
                // match.
                TestVersionRange_FindBestMatch("1.0", "2.2", availableVersions);
                TestVersionRange_FindBestMatch("2.0", "2.2", availableVersions);
                TestVersionRange_FindBestMatch("(1.0,)", "2.2", availableVersions);
                TestVersionRange_FindBestMatch("(2.0,)", "2.2", availableVersions);

                TestVersionRange_FindBestMatch("[1.0]", "", availableVersions);
                TestVersionRange_FindBestMatch("[2.0]", "2.0", availableVersions);
                TestVersionRange_FindBestMatch("(,1.0]", "0.9", availableVersions);
                TestVersionRange_FindBestMatch("(,2.0]", "2.0", availableVersions);
                TestVersionRange_FindBestMatch("(,1.0)", "0.9", availableVersions);
                TestVersionRange_FindBestMatch("(,2.0)", "1.2", availableVersions);

                TestVersionRange_FindBestMatch("[1.0,2.0]", "2.0", availableVersions);
                TestVersionRange_FindBestMatch("(1.0,2.0)", "1.2", availableVersions);
                TestVersionRange_FindBestMatch("[1.0,2.0)", "1.2", availableVersions);
            }

            // A reference is an id, optionally followed by a version taken from the trailing
            // dotted number. Ids with inner numbers such as '8-x64' or '13.2-x64' must stay whole,
            // and a name with no version gives an empty version.
            TestReferenceRegex("Newtonsoft.Json", "Newtonsoft.Json", "");
            TestReferenceRegex("Google.Protobuf.3.19.6", "Google.Protobuf", "3.19.6");
            TestReferenceRegex("hellolib.3.0.0-preview2022-04-11", "hellolib", "3.0.0-preview2022-04-11");
            TestReferenceRegex("runtime.debian.8-x64.runtime.native.System.Security.Cryptography.OpenSsl.4.3.0", "runtime.debian.8-x64.runtime.native.System.Security.Cryptography.OpenSsl", "4.3.0");
            TestReferenceRegex("runtime.opensuse.13.2-x64.runtime.native.System.Security.Cryptography.OpenSsl.4.3.0", "runtime.opensuse.13.2-x64.runtime.native.System.Security.Cryptography.OpenSsl", "4.3.0");
        }

        /// <summary>
        /// Only the first match is read; if there is none, indexing matches[0] throws and the catch
        /// reports the source as unparsable.
        /// </summary>
        private static void TestVersionRegex(string source, string expectedVersion, string expectedSuffix)
        {
            try
            {
                var matches = NuGetUtil.VersionRegex.Matches(source);
                var version = matches[0].Groups["version"].Value;
                var suffix = matches[0].Groups["suffix"].Value;

                Assert.That(version == expectedVersion);
                Assert.That(suffix == expectedSuffix);
            }
            catch
            {
                throw new ProjenyException("Failed to parse '" + source + "'");
            }
        }

        static void TestVersionRange(
            string source,
            bool expectedMinInclusive,
            string expectedMinVersionStr,
            string expectedMaxVersionStr,
            bool expectedMaxInclusive)
        {
            try
            {
                // Expected strings are parsed first, with null or empty meaning no bound on that
                // side.
                NuGetVersion expectedMinVersion = null;
                NuGetVersion expectedMaxVersion = null;

                if (!string.IsNullOrEmpty(expectedMinVersionStr))
                {
                    expectedMinVersion = NuGetVersion.Parse(expectedMinVersionStr);
                }

                if (!string.IsNullOrEmpty(expectedMaxVersionStr))
                {
                    expectedMaxVersion = NuGetVersion.Parse(expectedMaxVersionStr);
                }

                var v = NuGetVersionRange.Parse(source);
                Assert.That(v.IsMinimumInclusive == expectedMinInclusive);
                Assert.That(v.IsMaximumInclusive == expectedMaxInclusive);
                // The bound checks compare NuGetVersion values with ==, including against null for
                // an open side.
                Assert.That(v.Minimum == expectedMinVersion);
                Assert.That(v.Maximum == expectedMaxVersion);
            }
            catch
            {
                // Any exception inside the try, from parsing or from a failed check, is replaced
                // by this one. The message names the source but not which field differed.
                throw new ProjenyException("Failed to parse '" + source + "'");
            }
        }

        /// <summary>
        /// Only the boolean result is checked; the out value is ignored, and there is no catch
        /// around the check.
        /// </summary>
        static void TestVersionRange_Failure(string source)
        {
            NuGetVersionRange versionRange;
            var result = NuGetVersionRange.TryParse(source, out versionRange);
            Assert.That(!result);
        }

        static void TestVersionRange_Contains(NuGetVersionRange versionRange, string versionStr, bool expectedResult)
        {
            try
            {
                var version = NuGetVersion.Parse(versionStr);
                bool result = versionRange.Contains(version);
                Assert.That(result == expectedResult);
            }
            catch
            {
                // The message omits the range and the version, so finding the failing case means
                // stepping through the calls.
                throw new ProjenyException("TestVersionRange_Contains failed");
            }
        }

        static void TestVersionRange_FindBestMatch(string versionRangeStr, string expectedBestMatchStr, IList<NuGetVersion> availableVersions)
        {
            var versionRange = NuGetVersionRange.Parse(versionRangeStr);
            // An index of -1 means no available version lies in the range.
            var index = NuGetUtil.FindBestMatchIndex(versionRange, availableVersions);

            if (index == -1)
            {
                if (string.IsNullOrEmpty(expectedBestMatchStr))
                {
                    return;
                }
            }
            else
            {
                var expectedVersion = NuGetVersion.Parse(expectedBestMatchStr);

                // The element at the returned index is compared, not the index itself.
                if (expectedVersion == availableVersions[index])
                {
                    return;
                }
            }

            // This is reached when a match was expected but none was found, when no match was
            // expected but one was found, or when the found version differs.
            throw new ProjenyException("TestVersionRange_FindBestMatch failed");
        }

        private static void TestReferenceRegex(string source, string expectedId, string expectedVersion)
        {
            try
            {
                // As with the version regex, a missing match makes matches[0] throw, and the catch
                // turns that into a parse failure for the source.
                var matches = NuGetUtil.ReferenceRegex.Matches(source);
                var id = matches[0].Groups["id"].Value;
                var version = matches[0].Groups["version"].Value;

                Assert.That(id == expectedId);
                Assert.That(version == expectedVersion);
            }
            catch
            {
                throw new ProjenyException("Failed to parse '" + source + "'");
            }
        }
    }
}
