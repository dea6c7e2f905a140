/*
 * Writes the solution file by filling placeholders in a template. It emits one Project entry per
 * non-ignored project, in name order, each with a ProjectDependencies section that sets build
 * order. It adds a ProjectConfigurationPlatforms section mapping each project's Debug
 * configuration and a second one. The template and output paths come from the
 * [CsSolutionTemplatePath] and [SolutionPath] variables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ProjenyLib.Util;

namespace ProjenyLib.PackageManager.CustomSolution
{

    internal static class VsSolutionWriter
    {
        /// <summary>
        /// Project-type GUID written at the start of each Project line to mark it as a C# project.
        /// </summary>
        private static readonly string CsProjTypeGuid = "FAE04EC0-301F-11D3-BF4B-00C04F79EFBC";

        public static void WriteSolution(IProjectContext pc, List<VsProjectInfo> allProjects)
        {
            List<VsProjectInfo> includeList = allProjects
                .Where(x => !x.IsIgnored)
                .OrderBy(x => x.CsProjectName)
                .ToList();
            
            // The generator calls this only after checking CreateCustomVsSolution, so on that path
            // the second configuration is Release.
            bool isForRelease = pc.ProjectSchema.CreateCustomVsSolution;

            string solutionTemplatePath = pc.Vars.Expand("[CsSolutionTemplatePath]");
            string solutionPath = pc.Vars.Expand("[SolutionPath]");
            string solutionDir = Path.GetDirectoryName(solutionPath);

            // Collect main project list
            var projectEntries = string.Empty;
            {
                var entryString = string.Empty;
                foreach (var item in includeList)
                {
                    // Project paths are written relative to the folder holding the solution file.
                    string relativePath = PathUtil.GetRelativePath(solutionDir, item.OutputPath);
                    // Produces lines like Project("{type}") = "Name", "Pkg\Name.csproj", "{GUID}".
                    entryString = entryString + "Project(\"{" + VsSolutionWriter.CsProjTypeGuid + "}\") = \"" +
                                 item.CsProjectName +
                                 "\", \"" + relativePath + "\", \"{" + item.ProjectGuid + "}\"\n";

                    // Collect 'Dependency' list, which means that whichever project we depend on has to be built first.
                    if (item.Dependencies.Any())
                    {
                        entryString += "\tProjectSection(ProjectDependencies) = postProject\n";
                        foreach (var refItem in item.Dependencies)
                        {
                            // Ignored dependencies are left out, since they have no entry in this
                            // solution.
                            if (refItem.IsIgnored) continue;
                            entryString = entryString + "\t\t{" + refItem.ProjectGuid + "} = {" + refItem.ProjectGuid +
                                          "}\n";
                        }

                        entryString += "\tEndProjectSection\n";
                    }

                    entryString += "EndProject\n";
                }

                projectEntries = entryString;
            }

            // Collect build configuration list
            var postSolution = string.Empty;
            {
                foreach (var inProj in includeList)
                {
                    postSolution = postSolution + "\t\t{" + inProj.ProjectGuid + "}.Debug|Any CPU.ActiveCfg = Debug|Any CPU\n";
                    postSolution = postSolution + "\t\t{" + inProj.ProjectGuid + "}.Debug|Any CPU.Build.0 = Debug|Any CPU\n";
                    string configName = isForRelease ? "Release" : "NotUnity";
                    postSolution = postSolution + "\t\t{" + inProj.ProjectGuid + "}."+configName+"|Any CPU.ActiveCfg = " + configName + "|Any CPU\n";
                    postSolution = postSolution + "\t\t{" + inProj.ProjectGuid + "}."+configName+"|Any CPU.Build.0 = " + configName + "|Any CPU\n";
                }

                // With no projects the whole section is left out, and [PostSolution] becomes
                // empty.
                if (!string.IsNullOrEmpty(postSolution))
                {
                    postSolution = "GlobalSection(ProjectConfigurationPlatforms) = postSolution\n" + postSolution +
                                   "EndGlobalSection\n";
                }
            }

            // Fill in the template
            {
                var fileContents = pc.Sys.ReadAllText(solutionTemplatePath, Encoding.UTF8);
                fileContents = fileContents.Replace("[ProjectList]", projectEntries);
                fileContents = fileContents.Replace("[PostSolution]", postSolution);
                // The folder placeholders are always cleared, so the solution has no solution
                // folders.
                fileContents = fileContents.Replace("[ProjectFolders]", string.Empty);
                fileContents = fileContents.Replace("[ProjectFolderMaps]", string.Empty);
                pc.Sys.WriteAllText(solutionPath, fileContents, Encoding.UTF8);
            }
        }
    }
}
