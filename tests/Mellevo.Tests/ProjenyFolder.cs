using System;
using System.Collections.Generic;
using System.IO;
using ProjenyLib;

namespace Mellevo.Tests
{
    /// <summary>
    /// A Projeny setup in a temp folder: Src/Projeny (where the library looks for itself), the
    /// Projeny.yaml beside it, projects in UnityProjects, packages in Packages, templates in
    /// Templates. Tests add their own files with Write.
    /// </summary>
    sealed class ProjenyFolder : IDisposable
    {
        public const string ProjenyYaml =
            "PathVars:\n" +
            "  UnityProjectsDir: '[ConfigDir]/UnityProjects'\n" +
            "  ModestTreeUnityPackagesDir: '[ConfigDir]/Packages'\n" +
            "  ProjenyTemplatesDir: '[ConfigDir]/Templates'\n" +
            "  ProjenyForceIsCodeAssemblyPath: '[ConfigDir]/Templates/ForceIsCodeAssembly.txt'\n" +
            "  LogPath: '[ConfigDir]/Logs/build.log'\n" +
            "  LogPreviousPath: '[ConfigDir]/Logs/build.log'\n" +
            "AllPackagesConfig:\n" +
            "  PackagesFolders:\n" +
            "    - '[ConfigDir]/Packages'\n" +
            "BuildSettings:\n" +
            "  Projects:\n" +
            "    DemoBuild:\n" +
            "      BuildId: DemoBuild\n" +
            "      ProductBuildId: DemoProduct\n" +
            "      ProjectName: Demo\n";

        /// <summary>
        /// The files of the README example: project Demo uses App, which depends on Core.
        /// </summary>
        public static readonly Dictionary<string, string> ExampleFiles = new Dictionary<string, string>
        {
            ["Src/Projeny/Projeny.yaml"] = "# settings shipped with the tool\n",
            ["Projeny.yaml"] = ProjenyYaml,
            ["UnityProjects/ProjenyProject.yaml"] = "PackageFolders:\n  - '[ModestTreeUnityPackagesDir]'\n",
            ["UnityProjects/Demo.yaml"] = "Packages:\n  - App\n",
            ["Packages/App/ProjenyPackage.yaml"] = "Dependencies:\n  - Core\n",
            ["Packages/App/App.cs"] = "class App { Core Core; }\n",
            ["Packages/Core/ProjenyPackage.yaml"] = "FolderType: Normal\n",
            ["Packages/Core/Core.cs"] = "class Core { }\n",
            ["Templates/ForceIsCodeAssembly.txt"] = "",
        };

        public ProjenyFolder()
        {
            Root = Path.Combine(Path.GetTempPath(), "projeny-" + Guid.NewGuid().ToString("N"));
            foreach (var file in ExampleFiles)
            {
                Write(file.Key, file.Value);
            }
        }

        public string Root { get; }

        public string PathOf(string relativePath) => Path.Combine(Root, relativePath);

        public void Write(string relativePath, string text)
        {
            var path = PathOf(relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// The library finds its own Projeny.yaml above the working folder, so the context is made
        /// from Src/Projeny; the working folder is put back at once.
        /// </summary>
        public ProjenyContext OpenContext()
        {
            var before = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(PathOf("Src/Projeny"));
            try
            {
                return new ProjenyContext(PathOf("Projeny.yaml"));
            }
            finally
            {
                Directory.SetCurrentDirectory(before);
            }
        }

        public void Dispose()
        {
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// Stand-in of the Windows command shell on the PATH, for the one command the library gives
    /// it: "mklink /J LINK TARGET", made a symbolic link. On Windows the real shell does it.
    /// </summary>
    sealed class ShellStandIn : IDisposable
    {
        readonly string _oldPath;

        public ShellStandIn(ProjenyFolder folder)
        {
            if (OperatingSystem.IsWindows())
                return;

            var binDir = folder.PathOf("bin");
            Directory.CreateDirectory(binDir);
            var script = Path.Combine(binDir, "cmd.exe");
            File.WriteAllText(script,
                "#!/bin/sh\n" +
                "[ \"$1\" = \"/C\" ] && [ \"$2\" = \"mklink\" ] && [ \"$3\" = \"/J\" ] && exec ln -s \"$5\" \"$4\"\n" +
                "exit 1\n");
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            _oldPath = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", binDir + Path.PathSeparator + _oldPath);
        }

        public void Dispose()
        {
            if (_oldPath != null)
                Environment.SetEnvironmentVariable("PATH", _oldPath);
        }
    }

    // These tests change the working folder and PATH of the process: they run alone.
    [Xunit.CollectionDefinition("Projeny", DisableParallelization = true)]
    public class ProjenyCollection
    {
    }
}
