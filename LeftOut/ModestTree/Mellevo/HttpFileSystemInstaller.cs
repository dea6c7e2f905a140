/*
 * Registers HttpFileIo as the only IFileIo and gives it a project location built from
 * Application.dataPath plus UnityEditorProjectPath. That string is bound by id for HttpFileIo
 * alone.
 */
using Zenject;
using ModestTree;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public class HttpFileSystemInstaller : Installer<HttpFileSystemInstaller>
    {
        public string UnityEditorProjectPath = "/../ProjectData/";

        [Inject]
        public HttpFileSystemInstaller()
        {
        }

        public override void InstallBindings()
        {
            // With the default field, a dataPath of /Game/Assets gives
            // /Game/Assets/../ProjectData/; plain concatenation keeps the parent segment in the
            // string.
            var projectPath = Application.dataPath + UnityEditorProjectPath;

            Container.Bind<IFileIo>().To<HttpFileIo>().AsSingle();

            Log.Info("Using projectPath = '{0}'", projectPath);
            Container.Bind<string>().WithId("httpProjectLocation").FromInstance(projectPath).WhenInjectedInto<HttpFileIo>();
        }
    }
}
