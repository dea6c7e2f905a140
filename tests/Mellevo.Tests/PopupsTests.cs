using System;
using System.Linq;
using System.Threading;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using ModestTree.Frontend;
using ModestTree.Mellevo;
using ModestTree.Util;
using UnityEngine;
using Xunit;
using Zenject;

namespace Mellevo.Tests
{
    public class PopupsTests
    {
        static T Part<T>(GameObject parent, string name) where T : Component
        {
            var part = new GameObject(name, typeof(RectTransform));
            part.transform.SetParent(parent.transform, false);
            return part.AddComponent<T>();
        }

        // The user clicks the button with the mouse once the popup is shown: the window manager
        // lays it out on its canvas in a frame. The frames tick the container (its input manager
        // and window manager).
        internal static void Press(DiContainer container, MgButton button)
        {
            var ticks = container.Resolve<TickableManager>();
            Action frame = () =>
            {
                PlayerLoop.RunFrame();
                ticks.Update();
            };
            frame();
            MouseInput.Front(button);
            MouseInput.Click(button, frame);
        }

        // As the frontend view gives the window manager its window stack and the popup canvas.
        internal static void PopupCanvas(DiContainer container)
        {
            var windows = container.Resolve<WindowManager>();
            windows.RootWindow = container.Resolve<WindowStack>();
            windows.Container = MouseInput.OnCanvas(container, "Popups");
        }

        // The click-blocking window frame of a popup's art.
        static PopupBaseView WindowPrefab()
        {
            var root = new GameObject("ClickBlockerWindow", typeof(RectTransform), typeof(MgMonoControl));
            Part<MgMonoControl>(root, "Window");
            Part<MgText>(root, "Title");
            Part<MgMonoControl>(root, "TitleBackground");
            Part<MgMonoControl>(root, "background");
            Part<MgMonoControl>(root, "Body");
            Part<MgMonoControl>(root, "Clickblocker");
            return root.AddComponent<PopupBaseView>();
        }

        // The UI services a popup draws with, as the player's global installers give them.
        static DiContainer InstallUi()
        {
            var container = new DiContainer();
            // As the player's global installer gives the UI builder its scheme.
            container.BindInstance(new ColorSchemeManager.Settings());
            container.BindInstance("").WithId("UiSchemeName").WhenInjectedInto<UiBuilderPrefab>();
            UnityUtilInstaller.InstallFromResource(container);
            MguiInstaller.InstallFromResource(container);
            UiImporterInstaller.Install(container, null);
            DorriZaInstaller.Install(container);
            return container;
        }

        // The privacy policy's art: the text list with its row template, the loading panel, the
        // close button and the sample line that measures characters; built inactive, as a prefab.
        static GameObject TextAssetPopupPrefab()
        {
            var root = new GameObject("TextAssetPopup", typeof(RectTransform));
            root.SetActive(false);
            root.AddComponent<MgViewport>();
            var list = Part<MgList>(root, "TextLineList");
            list.ContentPanel = Part<MgViewport>(list.gameObject, "Content");
            var row = Part<MgViewport>(root, "TextLine").gameObject;
            Part<MgText>(row, "Label");
            list.RowViewTemplate = row;
            Part<MgText>(root, "LoadingText");
            Part<MgViewport>(root, "LoadingPanel");
            Part<MgButton>(root, "CloseButton");
            Part<MgViewport>(root, "SampleTextPanel");
            Part<MgText>(root, "SampleTextLine");
            return root;
        }

        [Fact]
        public void ThePrivacyPolicyStaysOpenUntilItsCloseButtonIsPressed()
        {
            var container = InstallUi();
            var builder = container.Resolve<IUiBuilder>();
            var popupArt = TextAssetPopupPrefab();
            // The art under the ids that PrivacyPolicyInstaller binds by layout key.
            container.Bind<IUiFactory>().WithId("PopupWindow").FromInstance(new UiFactoryPrefab(builder, WindowPrefab().gameObject));
            container.Bind<IUiFactory>().WithId("PopupAppearance").FromInstance(new UiFactoryPrefab(builder, popupArt));
            container.Bind<IUiFactory>().WithId("InLineButtonFactory").FromInstance(new UiFactoryPrefab(builder, popupArt.transform.Find("TextLine").gameObject));
            container.Bind<PrivacyPolicyHelper>().AsSingle();
            container.BindFactory<PrivacyPolicyPopup, PrivacyPolicyPopup.Factory>();

            PopupCanvas(container);
            var earlier = UnityEngine.Object.FindObjectsOfType<MgButton>();
            var shown = container.Resolve<PrivacyPolicyHelper>().ShowPrivacyPolicy(new TextAsset("We keep your lesson progress.\nNothing else."));
            var close = UnityEngine.Object.FindObjectsOfType<MgButton>().Except(earlier).Single(x => x.name == "CloseButton");
            Assert.False(shown.IsCompleted);

            Press(container, close);
            // The frames run the program's awaits, which come back in the player loop.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!shown.IsCompleted && clock.Elapsed < TimeSpan.FromSeconds(10))
            {
                PlayerLoop.RunFrame();
                Thread.Sleep(1);
            }
            Assert.True(shown.IsCompletedSuccessfully);
        }
    }
}
