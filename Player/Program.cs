// The start. The engine host is not here, so this does the host's part and no more: it registers
// each scene that the code loads by name with its context's installers, gives the entry scene's
// serialized fields, installs the project-wide context, loads the entry scene and runs the player
// loop until Application.Quit or --frames N. Every other argument is the program's own.
using System;
using ModestTree.Common;
using ModestTree.Mellevo;
using ModestTree.Mellevo.Explorer;
using UnityEngine;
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

        public static int Main(string[] args)
        {
            int frames = -1;
            Application.productName = ProductName;
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "--frames")
                {
                    frames = int.Parse(args[i + 1]);
                }
                else if (args[i] == "--product")
                {
                    Application.productName = args[i + 1];
                }
            }

            Start();

            for (int frame = 0; frame != frames && !PlayerLoop.QuitRequested; frame++)
            {
                PlayerLoop.RunFrame();
            }
            return 0;
        }

        // Registers the scenes, installs the project-wide context and loads the entry scene.
        public static void Start()
        {
            ProjectContext.DefaultScriptableObjectInstallers.Add(
                ScriptableObject.CreateInstance<ExplorerPlayerProjectWideInstaller>());

            RegisterScene(EntryScene, typeof(ProductConfigurationInstaller), typeof(CommonConfigurationInstaller));
            RegisterScene("LoadingScene", typeof(LoadingSceneInstaller));

            SceneManager.LoadScene(EntryScene);
        }

        static void RegisterScene(string name, params Type[] installerTypes)
        {
            SceneManager.RegisterScene(name, () =>
            {
                var root = new GameObject("SceneContext");
                root.SetActive(false);
                var context = root.AddComponent<SceneContext>();
                foreach (var type in installerTypes)
                {
                    var installer = (MonoInstaller)root.AddComponent(type);
                    if (installer is ProductConfigurationInstaller entry)
                    {
                        entry.NextSceneToLoad = MainScene;
                        entry.FrontendScene = MainScene;
                        entry.Product = MelleVoProduct.XplorerPlayer;
                        entry.IsLicenseRequired = true;
                    }
                    context.Installers.Add(installer);
                }
                root.SetActive(true);
            });
        }
    }
}
