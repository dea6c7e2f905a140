using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using ModestTree.Util;
using ModestTree.Mellevo.Explorer;
using Xunit;
using Zenject;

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
                FrontendAccountTests.PressOnPopup(frontend, (UnityEngine.Component)panel.CancelButton);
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

        [Fact]
        public void AWindowOpensInTheDockPinsToItsEdgeAndClosesFromItsTab()
        {
            var container = new DiContainer();
            CommonGlobalInstaller.InstallFromResource(container);
            UnityUtilInstaller.InstallFromResource(container);
            MguiInstaller.InstallFromResource(container);
            UiImporterInstaller.Install(container, null);
            // As the workspace scene's UnityUtilCommonInstaller binds the cursor the tab drags set.
            container.BindInterfacesAndSelfTo<CursorManager>().AsSingle();
            container.BindInstance(new CursorManager.Settings());
            // A localizer with an empty table, which the pins take.
            var table = Path.Combine(UnityEngine.Application.dataPath, "StreamingAssets", "Dock" + Guid.NewGuid().ToString("N") + ".csv");
            Directory.CreateDirectory(Path.GetDirectoryName(table));
            File.WriteAllText(table, "KEY|en-CA\n");
            container.Bind<ILocalizationLoader>().FromInstance(new LocalizationReaderStreamingAssets(Path.GetFileName(table)));
            StandardLocalizerInstaller.Install(container, "en-CA");
            // The editor's settings asset: the pins', splitters' and windows' settings.
            ModestTree.Mellevo.MellevoCommonSettingsInstaller.InstallFromResource(container);
            UiImporterMguiInstaller.Install(container);
            DorriZaInstaller.Install(container);
            DockRootInstaller.Install(container);
            // The workspace's canvas and 009's own layout of the dock under the window menu.
            container.Bind<MgCanvas>().WithId("WindowCanvas").FromComponentInNewPrefabResource("StandardBlankCanvas").AsSingle();
            container.BindInterfacesTo<WindowLayoutInitializerDockRootAndMenu>().AsSingle();
            container.Resolve<InitializableManager>().Initialize();
            MouseInput.OverScreen(container, container.ResolveId<MgCanvas>("WindowCanvas"));
            var dock = container.Resolve<DockRoot>();
            var nodes = container.Resolve<DockNodeFactory>();
            var windows = container.Resolve<WindowManager>();
            var tabs = container.Resolve<TabButtonRegistry>();
            // The workspace's tickables run each frame: the window layout and the handlers' queued events.
            var ticks = container.Resolve<TickableManager>();
            var notes = nodes.CreatePlaceholderWindow("Notes");
            var map = nodes.CreatePlaceholderWindow("Map");

            try
            {
                dock.RootNode = nodes.CreateTabGroup(notes, map);
                ticks.Update();
                Assert.Equal(new[] { "Map", "Notes" }, tabs.AllTabs.Select(tab => tab.Label.Text).OrderBy(title => title));
                Assert.True(notes.MainPanel.gameObject.activeInHierarchy);

                // The map is docked as a pin on the left edge, out of its tab group.
                dock.DetachWindow(map);
                dock.AddLeftPin(map, 150);
                dock.OptimizeDockLayout();
                windows.InvalidateLayout();
                ticks.Update();
                Assert.Equal(new[] { "Notes" }, ((DockTabGroup)dock.RootNode).Windows.Select(window => window.Title));
                Assert.Equal(map, dock.LeftPins.Single().Window);
                Assert.Contains(tabs.AllTabs, tab => tab.Window == map && tab.Label.Text == "Map");

                // The user closes the notes with a mouse click on its tab's close button, on the image
                // the button's layout puts over it.
                var close = tabs.AllTabs.Single(tab => tab.Window == notes).CloseButton;
                var image = close.GetComponentsInChildren<MgImage>().Single(x => x.name == "img_CloseBackground");
                MouseInput.Click(image, () =>
                {
                    UnityEngine.PlayerLoop.RunFrame();
                    ticks.Update();
                });
                UnityEngine.PlayerLoop.RunFrame();
                Assert.Null(dock.FindNode(notes));
                Assert.True(notes.MainPanel == null);
            }
            finally
            {
                File.Delete(table);
                UnityEngine.Object.Destroy(dock.ContentPanel.gameObject);
                UnityEngine.Object.Destroy(container.ResolveId<MgCanvas>("WindowCanvas").gameObject);
            }
        }
    }
}
