/*
 * Installs the localization bindings into a fresh container and checks that a table file written
 * one folder above the data path is the first table the loader returns.
 */
using System.IO;
using System.Linq;
using ModestTree.Mellevo;
using ModestTree.Util;
using Xunit;
using Zenject;

namespace Mellevo.Tests
{
    public class CommonOneLocalizationTests
    {
        [Fact]
        public void TheProjectsOwnLocalizationTableIsReadBeforeTheBuiltInOne()
        {
            var container = new DiContainer();
            TalsalioLocalizationInstaller.Install(container);
            var loader = container.Resolve<ILocalizationLoader>();

            var projectTable = Path.Combine(UnityEngine.Application.dataPath, "../LocalizationTable.csv");
            File.WriteAllText(projectTable, "Key|en-CA\nHello|Hello there");
            try
            {
                Assert.Equal("Key|en-CA\nHello|Hello there", loader.Load().First());
            }
            finally
            {
                // Deleted even when the assertion fails, so no later test reads this table first.
                File.Delete(projectTable);
            }
        }
    }
}
