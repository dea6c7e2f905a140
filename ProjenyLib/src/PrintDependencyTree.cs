/*
 * Builds a text tree of a project's package dependencies, starting from the project's direct
 * dependencies. The static GetText creates a one-off printer from a ProjectSchema. The printer
 * sorts the root packages and walks each one depth-first, writing an indented line per package. A
 * dictionary shared across the whole walk records printed packages, so a package already shown is
 * printed again only as a "|~" marker, without its subtree.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ProjenyLib;

class PrintDependencyTree {
    public static string GetText(ProjectSchema ps) {
        var printer = new PrintDependencyTree(ps.ProjectName, ps.Packages, ps.DirectDependencies);
        return printer.GetText();
    }

    /// <summary>
    /// Shared by all roots, so a package printed under one root appears only as a marker under
    /// later roots; the value stored is never read, only whether the key is present.
    /// </summary>
    readonly Dictionary<string, bool> _packagesDone = new Dictionary<string, bool>();
    private PrintDependencyTree(string projectName, Dictionary<string, PackageSchema> fullPackageMap, IEnumerable<string> printPackageList) {
        _projectName = projectName;
        _fullPackageMap = fullPackageMap;
        _printPackageList = printPackageList;
    }

    private string GetText() {
        var output = new StringBuilder();
        WalkTree(output);
        return output.ToString();
    }

    void WalkTree(StringBuilder output) {
        // Only packages that are both in the full map and in the direct list become roots; names
        // missing from the map are dropped.
        var beginPackages
            = _fullPackageMap.Where(package => _printPackageList.Contains(package.Key))
                             .Select(package => package.Value).ToList();

        // Sort main packages by putting the editor packages first, then by the number of direct dependencies
        // (most first) and then by name.
        beginPackages.Sort((a, b) => {
            // A package with IsPluginsDir true sorts before one without.
            bool aIsEditor = a.IsPluginsDir;
            bool bIsEditor = b.IsPluginsDir;
            if (aIsEditor != bIsEditor) {
                if (!aIsEditor)
                    return 1;
                return -1;
            }

            int aInputCount = a.DirectDependencies.Count;
            int bInputCount = b.DirectDependencies.Count;
            if (aInputCount != bInputCount) {
                // More direct dependencies sort earlier, for example 5 before 2.
                if (aInputCount < bInputCount)
                    return 1;
                return -1;
            }

            string an = a.PackageName;
            string bn = b.PackageName;
            // Ties fall back to string.Compare, which uses the current culture's ordering.
            return string.Compare(an, bn);
        });

        output.AppendLine("\nDependency Tree for '" + _projectName + "':");
        foreach(var pkg in beginPackages) {
            WalkTreeRecursive(output, pkg, 1);
        }
    }

    void WalkTreeRecursive(StringBuilder output, PackageSchema packageInfo, int indentCount) {
        // Marked before the children are walked, so a dependency cycle back to this package prints
        // a marker instead of recursing forever.
        _packagesDone[packageInfo.PackageName] = true;

        var indentSize = "    ";
        // Repeat is passed indentCount - 1, so a root at depth 1 gets only the trailing four
        // spaces. Each deeper level adds a four-space-and-dot segment before them.
        var indentStr = StringUtil.Repeat(indentSize + ".", indentCount - 1) + indentSize;

        output.AppendLine($"{indentStr}|-{packageInfo.PackageName}");

        foreach(var depName in packageInfo.DirectDependencies) {
            // Dependencies not present in the package map are skipped without any output.
            if(_fullPackageMap.TryGetValue(depName, out var childPackageInfo)) {
                if (_packagesDone.ContainsKey(depName)) { // Indicate dependency already done
                    output.AppendLine($"{indentStr}.{indentSize}|~{childPackageInfo.PackageName}");
                } else {
                    WalkTreeRecursive(output, childPackageInfo, indentCount + 1);
                }
            }
        }
    }

    readonly string _projectName;
    readonly IEnumerable<string> _printPackageList;
    readonly Dictionary<string, PackageSchema> _fullPackageMap;
}
