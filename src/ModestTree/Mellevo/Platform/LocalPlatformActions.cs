/*
 * GoBack logs, then loads the FrontEnd scene by name through the injected ZenjectSceneLoader, so a
 * scene with exactly that name must be loadable in the build.
 */
using Zenject;

namespace ModestTree.Mellevo.Platform
{
    public class LocalPlatformActions : IPlatformActions
    {
        readonly ZenjectSceneLoader _sceneLoader;

        public LocalPlatformActions(
            ZenjectSceneLoader sceneLoader)
        {
            _sceneLoader = sceneLoader;
        }

        public void GoBack()
        {
            Log.Info("Returning to FrontEnd scene");
            _sceneLoader.LoadScene("FrontEnd");
        }
    }
}
