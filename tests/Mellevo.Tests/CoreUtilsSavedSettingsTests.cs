/*
 * Covers SavedSettingsHelper, which loads a JSON settings file when built and writes it back on
 * SaveSettings. One test goes through the global installer twice, acting as two program starts
 * that share the resource-configured file. The other tests give the helper a temp path directly,
 * to check a full round trip and the fallback to defaults when the file can't be parsed.
 */
using System;
using System.IO;
using ModestTree.Common;
using ModestTree.Util;
using Xunit;
using Zenject;

namespace Mellevo.Tests
{
    public class CoreUtilsSavedSettingsTests
    {
        static SavedSettingsHelper StartGlobalContainer()
        {
            var container = new DiContainer();
            CommonGlobalInstaller.InstallFromResource(container);
            return container.Resolve<SavedSettingsHelper>();
        }

        [Fact]
        public void ServerChosenInOneRunIsThereInTheNext()
        {
            // A new path on every run means a value left by an earlier run can't make the
            // assertion pass.
            var apiUrl = "http://127.0.0.1:5000/" + Guid.NewGuid().ToString("N");
            var firstRun = StartGlobalContainer();
            firstRun.GetSettings().Login.ApiUrl = apiUrl;
            firstRun.SaveSettings();

            // A second container with its own helper reads the file from disk, as the next start
            // of the program would.
            var secondRun = StartGlobalContainer();

            Assert.True(secondRun.DoesSettingsFileExist);
            Assert.Equal(apiUrl, secondRun.GetSettings().Login.ApiUrl);
        }

        [Fact]
        public void SavedSettingsRoundTrip()
        {
            // Each test uses its own file under a shared temp folder, and this test never creates
            // that folder, so saving has to.
            var path = Path.Combine(Path.GetTempPath(), "CoreUtilsSavedSettings", Guid.NewGuid() + ".json");
            var helper = new SavedSettingsHelper(path);
            var settings = helper.GetSettings();
            settings.Login.Username = "ada";
            settings.LanguageInfo.UserPreferredLanguage = "de-DE";
            settings.ScreenCapture.ScreenshotFormat = SavedSettings.ScreenCaptureSettings.ScreenshotFormats.JPG;
            settings.DevicePermissions["Microphone"] = true;
            helper.SaveSettings();

            // A fresh helper on the same path reads the values from the file, not from the first
            // helper's objects.
            var reloaded = new SavedSettingsHelper(path).GetSettings();

            Assert.Equal("ada", reloaded.Login.Username);
            Assert.Equal("de-DE", reloaded.LanguageInfo.UserPreferredLanguage);
            Assert.Equal(SavedSettings.ScreenCaptureSettings.ScreenshotFormats.JPG, reloaded.ScreenCapture.ScreenshotFormat);
            Assert.True(reloaded.DevicePermissions["Microphone"]);
            // A value that was never set comes back null.
            Assert.Null(reloaded.Frontend.OfflineProjectList);
        }

        [Fact]
        public void UnreadableSettingsFileGivesTheDefaults()
        {
            var path = Path.Combine(Path.GetTempPath(), "CoreUtilsSavedSettings", Guid.NewGuid() + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The file holds broken JSON, and the helper is expected to give the defaults instead
            // of failing.
            File.WriteAllText(path, "{ not json");

            var settings = new SavedSettingsHelper(path).GetSettings();

            // These are the defaults: screen capture includes the UI, and no user name is set.
            Assert.True(settings.ScreenCapture.CaptureUi);
            Assert.Null(settings.Login.Username);
        }
    }
}
