using System;
using System.IO;
using ModestTree.Util;
using ModestTree.Common;
using Zenject;
using UnityEngine;

namespace ModestTree.Mellevo
{
    // We add a callback here to allow custom DI in subcontainer (such as mocks for testing)
    public class HttpAssetManagerInstaller : Installer<Action<DiContainer>, HttpAssetManagerInstaller>
    {
        [Inject]
        Action<DiContainer> _installCallback;

        /// <summary>
        /// Static, so the subcontainer outlives one install and is reused while the project path
        /// stays the same.
        /// </summary>
        static string _localPath;
        static DiContainer _localContainer;

        static DiContainer CreateLocalContainer(string localPath, Action<DiContainer> installCallback)
        {
            Log.Info("Installing HttpAssetManager with path '{0}' into subcontainer", localPath);

            var localContainer = new DiContainer();

            // The subcontainer gets its own asset management bindings rather than inheriting from
            // the parent container.
            AssetManagmentInstaller.InstallFromResource(localContainer);

            // The project location string is bound only for HttpAssetManager so it does not
            // satisfy other string injections.
            localContainer.BindInstance(localPath).WithId("ProjectLocation")
                .WhenInjectedInto<HttpAssetManager>();

            localContainer.BindInterfacesAndSelfTo<HttpAssetManager>().AsSingle();

            if (installCallback != null)
            {
                // Runs after the default bindings, so the callback can add or override bindings
                // such as mocks before roots are resolved.
                installCallback(localContainer);
            }

            // Resolves the roots immediately, so binding errors show up here rather than on first
            // use.
            localContainer.ResolveRoots();

            return localContainer;
        }

        static void DisposeLocalContainer(DiContainer container)
        {
            // Call Dispose for any IDispose objects in this container
            foreach (var disposeable in container.ResolveAll<IDisposable>())
            {
                disposeable.Dispose();
            }
        }

        public override void InstallBindings()
        {
            var localPath = GetProjectPath();

            // If the path changes then reinitialize the container
            // One example where this happens is at editor time where we switch between mocks for the file system
            // So need to reconstruct it on each play in this case
            if (!StringExtensions.CaseInsensitiveEquals(localPath, _localPath))
            {
                // The old container is disposed before being replaced so its disposables release
                // what they hold.
                if (_localContainer != null)
                {
                    DisposeLocalContainer(_localContainer);
                }

                _localPath = localPath;
                _localContainer = CreateLocalContainer(localPath, _installCallback);
            }

            Log.Info("Installing HttpAssetManager from subcontainer");

            // The attach handler lives in the parent container, so the subcontainer's processor is
            // ticked by the parent's lifecycle.
            Container.BindInterfacesAndSelfTo<AsyncProcessorAttachHandler>().AsSingle();

            Container.Bind<AsyncProcessor>().WithId("Internal").FromSubContainerResolve()
                .ByInstance(_localContainer).WhenInjectedInto<AsyncProcessorAttachHandler>();

            // Parent consumers get IAssetManager from the shared subcontainer, so all installs
            // with the same path share one instance.
            Container.Bind<IAssetManager>().FromSubContainerResolve().ByInstance(_localContainer).AsSingle();
        }

        string GetProjectPath()
        {
            // This path will not work for web because we don't have direct access to the file system which
            // makes is tricky to place things outside the Assets folder
            // Instead we would need to use a http url here
            var sceneSettings = ProductSceneSettings.GetSceneSettings();

            string path;

            if (!string.IsNullOrEmpty(sceneSettings.Project.FileSystemProjectPath))
            {
                path = sceneSettings.Project.FileSystemProjectPath;
            }
            else
            {
                // Custom path not defined - fallback to using default
                if (Application.isEditor)
                {
                    // Rely on scene settings both to use player dir and to pass the correct project path
                    path = GetEditorProjectPath();
                }
                else if (UnityPlatformHelper.IsWebGL)
                {
                    // On WebGL the data is expected inside the data folder itself, because there
                    // is no file system access next to it.
                    path = Path.Combine(Application.dataPath, "ProjectData");
                }
                else
                {
                    path = Path.Combine(Application.dataPath, "../ProjectData");
                }

                // The full native project looks something like this:
                // MyProject/.build
                // MyProject/current/UnityProject
                // Therefore we can place the directory (and its contents) at MyProject/.build
                // This allows us to use it for web games
                path = Path.Combine(path, ".build");
            }

            if (!UnityPlatformHelper.IsWebPlayer && !UnityPlatformHelper.IsWebGL)
            {
                // Note that this format is required, otherwise unity will cause errors when we open it
                path = "file://" + path;
            }

            return path;
        }

        string GetEditorProjectPath()
        {
            var path = ProductSceneSettings.GetSceneSettings().Project.FileSystemProjectPath;

            if (string.IsNullOrEmpty(path))
            {
                // With no custom path the editor uses the project data folder beside Assets.
                return Path.Combine(Application.dataPath, "../ProjectData");
            }

            if (Path.IsPathRooted(path))
            {
                return path;
            }

            // A relative editor path is resolved against Application.dataPath.
            return Path.Combine(Application.dataPath, path);
        }
    }
}
