/*
 * Checks the localizer that StandardLocalizerInstaller builds over a pipe-separated table read
 * from StreamingAssets. Each test writes a fresh table, resolves the localizer with en-CA as the
 * starting culture, switches culture and reads tokens back through Localize.
 */
using System;
using System.IO;
using ModestTree.Util;
using UnityEngine;
using Xunit;
using Zenject;

namespace Mellevo.Tests
{
    public class CoreUtilsLocalizationTests
    {
        static ILocalizer InstallLocalizer()
        {
            // The GUID in "N" form gives every call its own table file, so one test's table never
            // replaces another's.
            var fileName = "CoreUtils" + Guid.NewGuid().ToString("N") + ".csv";
            var path = Path.Combine(Application.dataPath, "StreamingAssets", fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The QUIT row's fr-CA cell is left empty on purpose, because the missing-entry test
            // reads it.
            File.WriteAllText(path, "KEY|en-CA|fr-CA\nGREET|Hello {0}|Bonjour {0}\nQUIT|Quit|\n");

            var container = new DiContainer();
            container.Bind<ILocalizationLoader>().FromInstance(new LocalizationReaderStreamingAssets(fileName));
            container.BindInstance(new StandardLocalizer.Settings { LogUnlocalizedStrings = false });
            StandardLocalizerInstaller.Install(container, "en-CA");
            return container.Resolve<ILocalizer>();
        }

        [Fact]
        public void ChosenLanguageLocalizesTokens()
        {
            var localizer = InstallLocalizer();
            var changed = 0;
            localizer.ChangedCulture += () => changed++;

            localizer.ChangeCulture("fr-CA");

            Assert.Equal("fr-CA", localizer.currentCulture());
            Assert.Equal(1, changed);
            // The token names the key in lower case with one argument after the comma. A match
            // here shows that the lookup ignores case, that the argument fills {0}, and that the
            // "!" after the closing bar is kept.
            Assert.Equal("Bonjour Ann!", localizer.Localize("$|greet,Ann|!"));
        }

        [Fact]
        public void MissingOrEmptyEntryShowsItsKey()
        {
            var localizer = InstallLocalizer();
            localizer.ChangeCulture("fr-CA");

            Assert.Equal("NO_SUCH_KEY", localizer.Localize("$|NO_SUCH_KEY|"));
            // QUIT exists but its fr-CA cell is empty, and the expected answer is the key itself,
            // not the en-CA text.
            Assert.Equal("QUIT", localizer.Localize("$|QUIT|"));
        }
    }
}
