/*
 * Binds the scene's file access from the project's scene settings: the serializers, FileSystemRx
 * and FileSystemHACK singletons, and an IFileIo chosen by file source. InstallBindings does
 * nothing when the settings disable it. It also leaves an IFileIo binding that already exists
 * untouched, so another installer or a parent container can supply its own. The Http source
 * resolves a project directory and hands it to HttpFileIo as a named string. The Pipeline source
 * throws unless a subclass overrides it, and anything else falls back to a mock. The virtual path
 * helpers let subclasses change how paths are resolved per platform.
 */
using System;
using ModestTree;
using ModestTree.Common;
using UnityEngine;
using ModestTree.Util;
using Zenject;
using System.IO;

namespace ModestTree.Mellevo
{
    public class FileSystemInstaller : Installer
    {
        /// <summary>
        /// Returns "Android" only on Android and "WebPlayer" for every other platform.
        /// </summary>
        public string PlatformId
        {
            get
            {
                if (UnityPlatformHelper.IsAndroid)
                {
                    return "Android";
                }

                return "WebPlayer";
            }
        }

        [Inject]
        public FileSystemInstaller()
        {
        }

        public override void InstallBindings()
        {
            var sceneSettings = ProductSceneSettings.GetSceneSettings();

            Log.Info("Installing filesystem with the following settings : \n{0}", sceneSettings);

            // Returns before any binding is made, including the serializers.
            if (sceneSettings.Project.DisableFileSystemInstaller)
            {
                return;
            }

            FileSystemSerializersInstaller.Install(Container);

            Container.Bind<FileSystemRx>().AsSingle();
            Container.Bind<FileSystemHACK>().AsSingle();

            // An IFileIo bound earlier wins, and none of the branches below run.
            if (!Container.HasBinding<IFileIo>())
            {
                Assert.That(!Container.HasBinding<IFileIo>());

                if (sceneSettings.Project.FileSource == FileSystemSource.Pipeline)
                {
                    InstallPipelineInputFileIo();
                }
                else if (sceneSettings.Project.FileSource == FileSystemSource.Http)
                {
                    InstallHttpFileIo();
                }
                else
                {
                    // With no recognised source the error is logged, but a mock is still bound so
                    // that anything depending on IFileIo can resolve.
                    Log.Error("Can't install fileSystem - No filesystem parameters found!");
                    InstallMockFileIo();
                }
            }
        }

        protected virtual void InstallMockFileIo()
        {
            Container.Bind<IFileIo>().To<MockFileIo>().AsSingle();
        }

        protected virtual void InstallHttpFileIo()
        {
            string projectDirPath;
            var sceneSettings = ProductSceneSettings.GetSceneSettings();

            // A configured path is used as-is, with no ".build" appended. The defaults below do
            // get ".build" appended.
            if (!string.IsNullOrEmpty(sceneSettings.Project.FileSystemProjectPath))
            {
                projectDirPath = sceneSettings.Project.FileSystemProjectPath;
            }
            else
            {
                // This branch is reached only when FileSystemProjectPath is empty, so
                // GetEditorProjectPath's own check of that setting takes its default branch here.
                if (Application.isEditor)
                {
                    projectDirPath = GetEditorProjectPath();
                }
                else if (UnityPlatformHelper.IsWebGL)
                {
                    projectDirPath = Path.Combine(Application.dataPath, "ProjectData");
                }
                else
                {
                    projectDirPath = Path.Combine(Application.dataPath, "../ProjectData");
                }

                projectDirPath = Path.Combine(projectDirPath, ".build");
            }

            if (!UnityPlatformHelper.IsWebPlayer && !UnityPlatformHelper.IsWebGL)
            {
                projectDirPath = "file://" + projectDirPath;
            }

            Log.Info("Installing HttpFileIo using path '{0}'", projectDirPath);

            Container.Bind<IFileIo>().To<HttpFileIo>().AsSingle();
            // The path is bound under the id "httpProjectLocation" and is visible only to
            // HttpFileIo.
            Container.Bind<string>().WithId("httpProjectLocation")
                .FromInstance(projectDirPath).WhenInjectedInto<HttpFileIo>();
        }

        /// <summary>
        /// By default this throws, so choosing the Pipeline source fails unless a subclass
        /// overrides this method.
        /// </summary>
        protected virtual void InstallPipelineInputFileIo()
        {
            throw new NotSupportedException("Pipeline FileIo only supported in editor builds");
        }

        /// <summary>
        /// An empty setting gives dataPath/../ProjectData, a rooted setting is returned unchanged,
        /// and a relative setting is combined with dataPath.
        /// </summary>
        protected virtual string GetEditorProjectPath()
        {
            var editorSceneProjectPath = ProductSceneSettings.GetSceneSettings().Project.FileSystemProjectPath;

            if (string.IsNullOrEmpty(editorSceneProjectPath))
            {
                return Path.Combine(Application.dataPath, "../ProjectData");
            }

            if (Path.IsPathRooted(editorSceneProjectPath))
            {
                return editorSceneProjectPath;
            }

            return Path.Combine(Application.dataPath, editorSceneProjectPath);
        }

        protected virtual string GetLocalProjectPath()
        {
            var sceneSettings = ProductSceneSettings.GetSceneSettings();
            var sceneProjectPath = sceneSettings.Project.FileSystemProjectPath;

            // Any non-null setting is used here, even an empty one. Combining dataPath with an
            // empty string gives dataPath itself.
            if (sceneProjectPath != null)
            {
                if (Path.IsPathRooted(sceneProjectPath))
                {
                    return sceneProjectPath;
                }

                return Path.Combine(Application.dataPath, sceneProjectPath);
            }

            // Platforms are checked in order. Standalone prefers the static rooted path if that
            // directory exists, otherwise it uses ../ProjectData, the same default as WSA. Android
            // uses a fixed folder, and any other platform throws.
            if (UnityPlatformHelper.IsStandalone)
            {
                if (Path.IsPathRooted(TorviVikStaticArguments.ProjectAbsolutePath) && Directory.Exists(TorviVikStaticArguments.ProjectAbsolutePath))
                {
                    return TorviVikStaticArguments.ProjectAbsolutePath;
                }

                return Path.Combine(Application.dataPath, "../ProjectData");
            }

            if (UnityPlatformHelper.IsWSA)
            {
                return Path.Combine(Application.dataPath, "../ProjectData");
            }

            if (UnityPlatformHelper.IsAndroid)
            {
                return "/sdcard/Mellevo/ExampleProjectFolder";
            }

            throw Assert.CreateException("Failed to install LocalFileIo. Platform '{0}' is not supported", Application.platform);
        }

        protected virtual string GetTempProjectPath()
        {
            // GetFullPath resolves the "../" segments of the local path, so the temp folder comes
            // back as a normalised absolute ".temp" directory.
            return Path.GetFullPath(Path.Combine(GetLocalProjectPath(), ".temp"));
        }
    }
}
