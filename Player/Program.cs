// The start. The engine host is not here, so this does the host's part and no more: it registers
// each scene that the code loads by name with its context's installers, gives the entry scene's
// serialized fields, installs the project-wide context, loads the entry scene and runs the player
// loop until Application.Quit or --frames N. Every other argument is the program's own.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ModestTree;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.Mellevo;
using ModestTree.Mellevo.Explorer;
using ModestTree.Util;
using UnityEngine;
using UnityEngine.UI;
using SceneManager = UnityEngine.SceneManagement.SceneManager;
using Zenject;

namespace Mellevo.Player
{
    public static class Program
    {
        public const string EntryScene = "EntryPoint";
        public const string MainScene = "ExplorerPlayer";
        // The product name the engine's build settings give the player.
        public const string ProductName = "Xplorer XR";
        public const string ClientTester = "Client Tester";
        public const string ClientTesterScene = "ClientTester";

        public static int Main(string[] args)
        {
            int frames = -1;
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "--frames")
                {
                    frames = int.Parse(args[i + 1]);
                }
            }

            SceneManager.sceneLoaded += (scene, mode) => Debug.Log($"Scene '{scene.name}' loaded");
            // The player's build ships its voice installer asset (ModestTree.VoipClient's VoipInstaller); the tests' runs have none.
            Resources.RegisterAsset("Installers/VoipInstaller", ScriptableObject.CreateInstance<ModestTree.VoipClient.VoipInstaller>());
            Start(args);

            // Frames come at the display's rate (60 a second, as the engine's default vertical sync gives them).
            var clock = System.Diagnostics.Stopwatch.StartNew();
            for (int frame = 0; frame != frames && !PlayerLoop.QuitRequested; frame++)
            {
                PlayerLoop.RunFrame();
                System.Threading.Thread.Sleep(Math.Max(0, (int)((frame + 1) * 1000L / 60 - clock.ElapsedMilliseconds)));
            }
            // The engine draws the screens; this host draws nothing, so it names the layout screens that stand shown.
            var shown = Resources.FindObjectsOfTypeAll<Transform>().Where(t => t.gameObject.scene.IsValid() && t.gameObject.activeInHierarchy
                && System.Text.RegularExpressions.Regex.IsMatch(t.name, @"^[a-z]+\(\d+\)$")).Select(t => t.name);
            Debug.Log("Screens shown: " + string.Join(", ", shown));
            Debug.Log(PlayerLoop.QuitRequested ? "Quit" : $"Stopped after {frames} frames");
            return 0;
        }

        // Registers the scenes, installs the project-wide context and loads the entry scene.
        public static void Start(params string[] arguments)
        {
            var product = Array.IndexOf(arguments, "--product");
            Application.productName = product >= 0 && product + 1 < arguments.Length ? arguments[product + 1] : ProductName;
            GiveAssets();
            ProjectContext.DefaultScriptableObjectInstallers.Add(
                ScriptableObject.CreateInstance<ExplorerPlayerProjectWideInstaller>());
            // In the editor's play mode (this build) the parser reads the command line from a field
            // of the global installer asset when the entry scene first asks for it, once that scene
            // has set the product whose link protocol it checks. The host hands it the program's own
            // arguments (not its --frames and --product): one (a link is one) through that field,
            // more at once, as they are never a link.
            var own = arguments.Where((argument, i) => !IsHostOption(arguments, i) && (i == 0 || !IsHostOption(arguments, i - 1))).ToArray();
            if (ProjectContext.Instance.Container.Resolve<ICommandLineParser>() is EditorCommandLineParser parser)
            {
                ProjectContext.Instance.Container.Resolve<EditorCommandLineParser.Settings>().Arguments = own.Length == 1 ? own[0] : string.Empty;
                if (own.Length > 1)
                {
                    parser.ParseArguments(new[] { "" }.Concat(own).ToArray());
                }
            }

            RegisterScene(EntryScene, "ModestTree.Mellevo.ProductConfigurationInstaller", "ModestTree.Mellevo.CommonConfigurationInstaller");
            RegisterScene("LoadingScene", "ModestTree.Mellevo.LoadingSceneInstaller");
            RegisterScene(MainScene, "ModestTree.Mellevo.Explorer.ExplorerPlayerRunnerInstaller");
            RegisterScene("CriticalErrorScene", "ModestTree.Mellevo.CriticalErrorSceneInstaller");
            // The multiplayer load tester is another product's start: its own scene and installer.
            RegisterScene(ClientTesterScene, "ModestTree.Mellevo.Explorer.ExplorerClientTesterInstaller");

            SceneManager.LoadScene(Application.productName == ClientTester ? ClientTesterScene : EntryScene);
        }

        static bool IsHostOption(string[] arguments, int i) => arguments[i] == "--frames" || arguments[i] == "--product";

        // A serialized field of an installer asset, as its asset file gives it.
        static TField InstallerField<TInstaller, TField>(string field) where TInstaller : UnityEngine.Object
        {
            return (TField)typeof(TInstaller).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(Resources.Load<TInstaller>("Installers/" + typeof(TInstaller).Name));
        }

        // The asset parts that the code looks up by name, as the engine's asset files give them:
        // the blank canvas prefab's raycaster (the frontend's window and popup canvases, made from
        // it, are raycast through it), the lesson player's main camera prefab's raycaster and its
        // main panel prefab's (the player's screen canvas: the 3-D view and the player's menus are
        // raycast through them), the player camera's easing speeds, the hotspot prefab's canvas
        // (in world space, at the hotspot's place), the draw installer's reach of a stroke (three
        // times the camera's distance from the plane), the expander's reach (a fully expanded part
        // moves by its offset from where it expands from), the highlight manager's materials, the
        // input manager's key repeat (a held key repeats after half a second, twenty times a
        // second) and double click (a second click within 0.3 s of the first), the settings screen
        // prefab's language list row (its root button and its text) and content (focusable: a row
        // pressed keeps the list open) and the loading panel prefab's parts, listed on its UI mock.
        public static void GiveAssets()
        {
            Carry<MgCanvasRaycaster>(Resources.Load<GameObject>("StandardBlankCanvas"));
            Carry<MgCameraRaycaster>(InstallerField<ExplorerPlayerCameraInstaller, ExplorerPlayerCameraInstaller.Settings>("_settings").MainCameraPrefab.gameObject);
            Carry<MgCanvasRaycaster>(InstallerField<ExplorerPlayerInstaller, ExplorerPlayerInstaller.Settings>("_settings").MainPanelPrefab.gameObject);
            var speeds = Resources.Load<ExplorerPlayerSettingsInstaller>("Installers/" + nameof(ExplorerPlayerSettingsInstaller)).PlayerCamera.InterpolationSpeeds;
            speeds.Slow = 2;
            speeds.Fast = 5;
            speeds.Immediate = 60;
            InstallerField<HitPointInstaller, HitPointInstaller.Settings>("_settings").HitPointMock.GetComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            InstallerField<ExplorerDrawInstaller, ExplorerDrawInstaller.Settings>("_settings").MouseDrawSettings.proportionOfDrawingDistance = 3;
            var core = Resources.Load<ExplorerCoreSettingsInstaller>("Installers/" + nameof(ExplorerCoreSettingsInstaller));
            core.ModelExpanderController.MaxDistance = 1;
            core.HighlightManager.HighlightRenderMaterial ??= new Material(Shader.Find("Hidden/HighlightRender"));
            core.HighlightManager.HighlightBlitMaterial ??= new Material(Shader.Find("Hidden/HighlightBlit"));
            var keys = InstallerField<MguiInstaller, MguiInstaller.Settings>("_settings").MgInputPcSettings;
            keys.KeyPressDelay = 0.5f;
            keys.KeyRepeatDelay = 0.05f;
            keys.DoubleClickIntervalMin = 0.3f;
            var languages = Resources.Load<GameObject>("SettingsScreen").GetComponent<ModestTree.Frontend.SettingsScreenView>().LanguageDropdown.ListControl;
            languages.ContentPanel.IsFocusable = true;
            var row = (GameObject)typeof(MgList).GetField("_rowViewTemplate", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(languages);
            if (!row.TryGetComponent<MgButton>(out _))
            {
                row.AddComponent<MgButton>();
                var text = new GameObject("text", typeof(RectTransform)).AddComponent<MgText>();
                text.transform.SetParent(row.transform, false);
                text.rectTransform.FillToParent();
            }
            // The avatar installer's name tag prefab (its canvas and text) and, for the active render
            // pipeline (the built-in one: no pipeline asset is set), a blank model of each avatar type
            // the avatar screen offers, holding the parts the avatar handler looks up by name.
            var avatars = Resources.Load<AvatarInstaller>("Installers/" + nameof(AvatarInstaller)).AvatarSettings;
            if (!avatars.AvatarInfo.UsernamePrefab.TryGetComponent<MgCanvas>(out _))
            {
                avatars.AvatarInfo.UsernamePrefab.AddComponent<MgCanvas>();
                new GameObject("Text", typeof(RectTransform), typeof(MgText)).transform.SetParent(avatars.AvatarInfo.UsernamePrefab.transform, false);
            }
            foreach (var type in Enum.GetValues<PortalHelper.UserProfile.AvatarNames>().Distinct())
            {
                var model = Resources.Load<GameObject>("Avatars/" + type);
                if (model.transform.childCount > 0)
                {
                    continue;
                }
                foreach (var part in new[] { "Body", "HandLeft", "HandRight", "Username" })
                {
                    new GameObject(part).transform.SetParent(model.transform, false);
                }
                avatars.AvatarModelPool.AvatarPrefabs.Add(new AvatarModelPool.AvatarPrefab { Type = type.ToString(), RenderPipelineType = RenderPipelineType.BuiltIn, Prefab = model });
            }
            var panel = InstallerField<ExplorerPlayerLoadingPopupUiInstaller, GameObject>("LoadingPanel");
            if (panel.transform.childCount > 0)
            {
                return;
            }
            panel.AddComponent<RectTransform>();
            var parts = new List<UiMock.ComponentPair>();
            T Part<T>(string id, Transform parent) where T : Component
            {
                var part = new GameObject(id, typeof(RectTransform));
                part.transform.SetParent(parent, false);
                var component = part.GetComponent<T>() ?? part.AddComponent<T>();
                parts.Add(new UiMock.ComponentPair { Id = id, Component = component });
                return component;
            }
            foreach (var id in new[] { "BackgroundImage", "SplashScreenImage", "Logo" })
            {
                Part<Image>(id, panel.transform);
            }
            foreach (var id in new[] { "HintText", "HintTitle", "LoadingText" })
            {
                Part<Text>(id, panel.transform);
            }
            Part<RectTransform>("LoadingScreenElements", panel.transform);
            Part<RectTransform>("LogoAndSliderPanel", panel.transform);
            var bar = Part<Slider>("LoadingProgressBar", panel.transform);
            bar.fillRect = Part<Image>("Fill", bar.transform).rectTransform;
            panel.GetComponent<UiMock>().Components = parts.ToArray();
        }

        // A component the prefab carries.
        static void Carry<T>(GameObject prefab) where T : Component
        {
            if (!prefab.TryGetComponent<T>(out _))
            {
                prefab.AddComponent<T>();
            }
        }

        // The event system each scene carries for this UI: the input manager reads its selection,
        // and its input module (Mgui's) handles no input itself.
        public static GameObject GiveEventSystem() => new GameObject("EventSystem", typeof(UnityEngine.EventSystems.EventSystem), typeof(MgNullInputModule));

        // A scene's context names its installers; one whose class is not in the build is missing,
        // as the engine warns of a missing script.
        static void RegisterScene(string name, params string[] installerNames)
        {
            SceneManager.RegisterScene(name, () =>
            {
                GiveEventSystem();
                var root = new GameObject("SceneContext");
                root.SetActive(false);
                var context = root.AddComponent<SceneContext>();
                foreach (var installerName in installerNames)
                {
                    var type = typeof(ProductConfigurationInstaller).Assembly.GetType(installerName);
                    if (type == null)
                    {
                        Debug.LogWarning($"Scene '{name}': the referenced script {installerName} on SceneContext is missing (not in the build)");
                        continue;
                    }
                    var installer = (MonoInstaller)root.AddComponent(type);
                    if (installer is ProductConfigurationInstaller entry)
                    {
                        entry.NextSceneToLoad = MainScene;
                        entry.FrontendScene = MainScene;
                        entry.Product = MelleVoProduct.XplorerPlayer;
                        entry.IsLicenseRequired = true;
                        entry.PublishPlatform = "StandaloneWindows64";
                    }
                    context.Installers.Add(installer);
                }
                root.SetActive(true);
            });
        }
    }
}
