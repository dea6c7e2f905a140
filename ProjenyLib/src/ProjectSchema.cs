/*
 * Holds the resolved state of a project: its name, target platform, the map of package schemas by
 * name and its direct dependencies, along with build and solution settings. Its lists are created
 * empty and filled in place through get-only properties.
 */
using System.Collections.Generic;

namespace ProjenyLib;

public class ProjectSchema {
    public string ProjectName { get; set; } = string.Empty;
    public Platforms Platform { get; set; }
    public Dictionary<string, PackageSchema> Packages { get; set; } = new Dictionary<string, PackageSchema>();
    /// <summary>
    /// Unlike the other collections, this one has no initializer, so it stays null until assigned.
    /// </summary>
    public IEnumerable<string> DirectDependencies { get; set; }
    public List<string> SkippedPackages { get { return _skippedPackages; } }
    public bool CreateCustomVsSolution { get; set; }
    public BuildEngines? CsBuildEngine { get; set; }
    public List<string> PackageFolders { get { return _packageFolders; } }
    public List<string> SolutionProjects { get { return _solutionProjects; } }
    public List<BuildEvent> PostBuildEvents { get { return _postBuildEvents; } }

    public override string ToString() {
        return base.ToString() + ": '" + ProjectName + "'";
    }

    List<string> _skippedPackages = new List<string>();
    List<string> _packageFolders = new List<string>();
    List<string> _solutionProjects = new List<string>();
    List<BuildEvent> _postBuildEvents = new List<BuildEvent>();
}
