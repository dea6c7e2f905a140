using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ProjenyLib.Util
{
	/// <summary>
	/// NuGet names and versions: "3.0.0-preview1" is version 3.0.0 with suffix "-preview1";
	/// "Google.Protobuf.3.19.6" is id "Google.Protobuf" with version "3.19.6" (only the trailing
	/// version is split off, so digits inside an id stay in it).
	/// </summary>
	static class NuGetUtil
	{
		public static readonly Regex VersionRegex = new Regex(
			@"^(?<version>\d+(?:\.\d+)*)(?<suffix>-[0-9A-Za-z\-.]+)?$");

		public static readonly Regex ReferenceRegex = new Regex(
			@"^(?<id>.+?)(?:\.(?<version>\d+(?:\.\d+)+(?:-[0-9A-Za-z\-]+)?))?$");

		/// <summary>
		/// The index of the highest available version inside the range, or -1.
		/// </summary>
		public static int FindBestMatchIndex(NuGetVersionRange versionRange, IList<NuGetVersion> availableVersions)
		{
			int bestIndex = -1;
			for (int i = 0; i < availableVersions.Count; i++)
			{
				var version = availableVersions[i];
				if (versionRange.Contains(version) && (bestIndex == -1 || version > availableVersions[bestIndex]))
				{
					bestIndex = i;
				}
			}
			return bestIndex;
		}

		/// <summary>
		/// The assemblies of the package's NuGet packages, taken from the restored packages folder
		/// (NUGET_PACKAGES, else ~/.nuget/packages): for each package the best version that its
		/// range allows, and of that the lib folder's assemblies. A package that is not restored
		/// there is reported by id.
		/// </summary>
		public static IEnumerable<string> CollectAssemblyFiles(IPackageContext pc, PackageSchema packageInfo)
		{
			if (packageInfo.NuGetPackages.Count == 0)
			{
				return Enumerable.Empty<string>();
			}

			var packagesRoot = Environment.GetEnvironmentVariable("NUGET_PACKAGES");
			if (string.IsNullOrEmpty(packagesRoot))
			{
				packagesRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages");
			}

			var result = new List<string>();
			foreach (var package in packageInfo.NuGetPackages)
			{
				var packageDir = Path.Combine(packagesRoot, package.Name.ToLowerInvariant());
				var versionDirs = Directory.Exists(packageDir) ? Directory.GetDirectories(packageDir) : new string[0];
				var versions = versionDirs.Select(x => NuGetVersion.Parse(Path.GetFileName(x))).ToList();
				var range = package.HasVersion() ? NuGetVersionRange.Parse(package.Version) : NuGetVersionRange.Parse("0.0");
				var index = FindBestMatchIndex(range, versions);

				if (index == -1)
				{
					throw new ProjenyException($"Package '{packageInfo.PackageName}': NuGet package '{package.Name}' ({package.Version}) not found in '{packagesRoot}'.");
				}

				var libDir = Path.Combine(versionDirs[index], "lib");
				if (Directory.Exists(libDir))
				{
					result.AddRange(Directory.GetFiles(libDir, "*.dll", SearchOption.AllDirectories));
				}
			}
			return result;
		}
	}
}
