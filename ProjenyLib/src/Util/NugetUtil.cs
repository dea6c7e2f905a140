/*
 * Plain data classes that describe NuGet packages. Each NuGetPackageSummary holds an id, a version
 * and files to copy, and each PackageSummary links a package name to NuGet package ids;
 * NuGetSummary gathers lists of both. All members start as empty strings or empty lists, not null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

using Path = System.IO.Path;
using File = System.IO.File;
using Directory = System.IO.Directory;
using SearchOption = System.IO.SearchOption;

namespace ProjenyLib.Util
{
public class NuGetPackageSummary
{
    public string Id { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public List<string> FilesToCopy { get; set; } = new List<string>();
}

public class PackageSummary
{
    public string PackageName { get; set; } = string.Empty;
    public List<string> NugetPackageIds { get; set; } = new List<string>();
}

public class NuGetSummary
{
    public List<NuGetPackageSummary> NuGetPackages { get; set; } = new List<NuGetPackageSummary>();
    public List<PackageSummary> Packages { get; set; } = new List<PackageSummary>();
}
}
