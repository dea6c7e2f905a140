using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using ModestTree.Common;
using ModestTree.Mellevo.Explorer;
using Xunit;

namespace Mellevo.Tests
{
    public class FrontendLibrariesTests
    {
        [Fact]
        public void TheLanguagesChoiceShowsARowPerLanguageOfTheProject()
        {
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            var project = servers.Data.FindProject("1");
            project["allLanguages"] = new JsonArray("en", "fr");
            var frontend = FrontendTests.StartFrontend(servers.ApiUrl);
            var before = UnityEngine.Object.FindObjectsOfType<DownloadLanguagesPanelView>(true);
            var settings = frontend.Resolve<ProductSceneSettings>();
            using var stop = new CancellationTokenSource();
            ExplorerPlayerFrontendViewFacade view = null;

            try
            {
                // As the frontend controller starts its view; the product lets the user choose the languages.
                // The runner's installer (035 ExplorerPlayerManagerInstaller) also installs the toasts the views take.
                ToastInstaller.InstallFromResource(frontend.ParentContainer);
                view = frontend.Resolve<ExplorerPlayerFrontendViewFacade.Factory>().Create();
                view.Initialize();
                settings.Project.ShowLanguageToggleButton = true;
                var model = FrontendDownloadTests.SignInAndFindTheProject(frontend, stop.Token);
                var languages = frontend.Resolve<ProjectDownloadController>().DisplayLanguages(model, stop.Token);
                DownloadLanguagesPanelView panel = null;
                // The view ticks each frame, as the frontend controller adds it to the tickables.
                FrontendSettingsTests.Until(() =>
                {
                    view.Tick();
                    panel = UnityEngine.Object.FindObjectsOfType<DownloadLanguagesPanelView>(true).Except(before).SingleOrDefault();
                    return panel != null && panel.LanguagesList.Rows.Count == 2;
                }, languages);

                Assert.True(panel.LanguagesList.gameObject.activeInHierarchy);
                Assert.Equal(new[] { "en", "fr" }, panel.LanguagesList.Rows.Select(row => row.Tags.GetTag<LanguageModel>().Code).OrderBy(code => code));
                Assert.Equal("Select Languages to Download", panel.Title.Text);
                // The user cancels the choice: nothing is downloaded.
                FrontendSettingsTests.Press(panel.CancelButton);
                FrontendTests.Frames(languages.ContinueWith(_ => true));
                Assert.True(languages.IsCompletedSuccessfully);
                Assert.Null(model.LocalPath);
            }
            finally
            {
                settings.Project.ShowLanguageToggleButton = false;
                ApiHelper.AccessToken = string.Empty;
                ApiHelper.UserId = string.Empty;
                stop.Cancel();
                view?.Dispose();
                view?.LateDispose();
                FrontendTests.Stop();
            }
        }
    }
}
