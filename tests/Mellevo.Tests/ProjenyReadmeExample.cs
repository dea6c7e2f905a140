using System.Collections.Generic;
using System.IO;
using ProjenyLib;
using ProjenyLib.PackageManager;
using ProjenyLib.Util;
using Xunit;
using Assert = Xunit.Assert;

namespace Mellevo.Tests
{
    /// <summary>
    /// The example of README.md ("ProjenyLib"), line for line, on the folder it describes.
    /// </summary>
    [Collection("Projeny")]
    public class ProjenyReadmeExample
    {
        [Fact]
        public void TheReadmeExamplePrintsTheDependencyTreeOfItsFolder()
        {
            using var folder = new ProjenyFolder();
            var root = folder.Root;
            var lines = new List<string>();
            System.EventHandler<Logger.WriteLineEventArgs> capture = (sender, args) => lines.Add(args.Message);
            Logger.Shared.OnWriteLine += capture;
            var before = Directory.GetCurrentDirectory();
            try
            {
                // README.md, ProjenyLib example:
                Directory.SetCurrentDirectory(Path.Combine(root, "Src", "Projeny"));
                var console = new ConsoleLogWriter();
                Logger.Shared.OnWriteLine += console.Log_OnWriteLine;
                var projeny = new ProjenyContext(Path.Combine(root, "Projeny.yaml"));
                var project = new ProjectContext(projeny, "Demo", Platforms.Windows);
                project.PrintDependencyTree();

                Logger.Shared.OnWriteLine -= console.Log_OnWriteLine;
            }
            finally
            {
                Directory.SetCurrentDirectory(before);
                Logger.Shared.OnWriteLine -= capture;
            }

            var tree = lines.Find(x => x.Contains("Dependency Tree for 'Demo':"));
            Assert.NotNull(tree);
            Assert.Contains("\n    |-App\n    .    |-Core\n", tree.Replace("\r\n", "\n"));
        }
    }
}
