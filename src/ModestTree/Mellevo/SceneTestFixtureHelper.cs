/*
 * Helpers for scene tests. One points the product scene settings at a file-system project path.
 * The other is a coroutine that yields once per frame until the scene's AsyncProcessor reports no
 * blocking mode.
 */
using System.Collections;
using ModestTree.Util;
using ModestTree.Common;
using Zenject;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public static class SceneTestFixtureHelper
    {
        public static void SetFileSystemInstallerProjectPath(string projectPath)
        {
            ProductSceneSettings.GetSceneSettings().Project.FileSystemProjectPath = projectPath;
        }

        public static IEnumerator WaitForBlockingAsyncProcessesToComplete(DiContainer sceneContainer)
        {
            var asyncProcessor = sceneContainer.Resolve<AsyncProcessor>();

            // The processor is resolved once, then BlockMode is polled each frame; if it is
            // already None, the coroutine ends without yielding.
            while (asyncProcessor.BlockMode.Value != AsyncBlockModes.None)
            {
                yield return null;
            }
        }
    }
}
